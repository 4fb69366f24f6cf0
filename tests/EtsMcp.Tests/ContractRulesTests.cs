/*
 * Checks the rule helpers of the bridge contract by calling each one and asserting the result it
 * must give. Most validators return null when input is acceptable and an error text otherwise, so
 * tests assert Null, NotNull or a fragment of the message. The one stateful piece is line framing,
 * where a writer's output is fed back through a reader that receives only a few bytes per read.
 */
using System.Text;
using System.Text.Json;
using EtsMcp.BridgeContract;
using Xunit;

namespace EtsMcp.Tests;

public sealed class ContractRulesTests
{
    /// <summary>Hands out at most a few bytes per read, so lines and characters split across reads.</summary>
    private sealed class TrickleStream(byte[] data, int chunk) : MemoryStream(data)
    {
        /// <summary>
        /// Only the asynchronous array overload is capped. The reader is therefore expected to
        /// reach the stream through this overload, or the chunking would have no effect.
        /// </summary>
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            base.ReadAsync(buffer, offset, Math.Min(count, chunk), cancellationToken);
    }

    [Fact]
    public async Task LineFraming_ReadsWhatTheWriterWrites()
    {
        var written = new MemoryStream();
        // A request and a notice are written back to back into one buffer, so the reader must find
        // the boundary between two messages.
        await BridgeLineWriter.WriteMessageAsync(written, new BridgeRequest { Id = 3, Op = "hello" }, CancellationToken.None);
        // The message holds a raw newline and multi-byte characters. JSON escaping must keep the
        // newline from ending the frame early. With 3-byte reads, the 3-byte dash and 2-byte ü
        // land across read boundaries.
        await BridgeLineWriter.WriteMessageAsync(written, new InterimNoticeData { Message = "a\nb — ü" }, CancellationToken.None);
        // ToArray copies the bytes written so far, so the reader starts at position zero
        // regardless of the writer's final position.
        var reader = new BridgeLineReader(new TrickleStream(written.ToArray(), 3));
        Assert.Equal(3, BridgeJson.Deserialize<BridgeRequest>((await reader.ReadLineAsync(CancellationToken.None))!).Id);
        Assert.Equal("a\nb — ü", BridgeJson.Deserialize<InterimNoticeData>((await reader.ReadLineAsync(CancellationToken.None))!).Message);
        // A clean end of stream, right after a complete line, yields null rather than an
        // exception.
        Assert.Null(await reader.ReadLineAsync(CancellationToken.None));

        // Both CRLF and LF terminate a line, and the carriage return is not part of the returned
        // text.
        var several = new BridgeLineReader(new MemoryStream(Encoding.UTF8.GetBytes("one\r\ntwo\n")));
        Assert.Equal("one", await several.ReadLineAsync(CancellationToken.None));
        Assert.Equal("two", await several.ReadLineAsync(CancellationToken.None));
        await Assert.ThrowsAsync<IOException>(() => new BridgeLineReader(new MemoryStream("cut"u8.ToArray())).ReadLineAsync(CancellationToken.None));
        // The limit counts the line without its newline. Twenty x's exceed maxBytes 19 and raise
        // InvalidDataException, while nineteen x's plus a newline pass on the next line.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            new BridgeLineReader(new MemoryStream(Encoding.UTF8.GetBytes(new string('x', 20) + "\n"))).ReadLineAsync(CancellationToken.None, maxBytes: 19));
        Assert.Equal(new string('x', 19), await new BridgeLineReader(new MemoryStream(Encoding.UTF8.GetBytes(new string('x', 19) + "\n"))).ReadLineAsync(CancellationToken.None, maxBytes: 19));
    }

    [Fact]
    public void AddressAllocation_StartValueNeedsStartWith()
    {
        // A null mode with start value 0 passes unless a mode is required. A nonzero start value
        // needs the startWith mode. Append with a start value is rejected as unused, and 70000
        // draws the 16-bit range message.
        Assert.Null(AddressAllocationRules.Validate(null, 0));
        Assert.NotNull(AddressAllocationRules.Validate(null, 0, allocationRequired: true));
        Assert.NotNull(AddressAllocationRules.Validate(null, 5));
        Assert.Null(AddressAllocationRules.Validate("startWith", 5));
        Assert.Contains("not used", AddressAllocationRules.Validate("Append", 5));
        Assert.Contains("between 0 and 65535", AddressAllocationRules.Validate("Append", 70000));
        Assert.Contains("not supported", AddressAllocationRules.Validate("WithOffset", 0));
        Assert.Contains("Unknown", AddressAllocationRules.Validate("Middle", 0));
    }

    [Fact]
    public void TargetsPlacementAndStrategy_AllowOneChoice()
    {
        // Empty strings count as absent, so only "3" is chosen here and the exclusivity check
        // passes.
        Assert.Null(TargetRules.ValidateExclusive(null, "", "3"));
        Assert.NotNull(TargetRules.ValidateExclusive("1", "2"));
        Assert.Null(TargetRules.ValidateDeviceAdd(null, "2", null, null, true));
        Assert.NotNull(TargetRules.ValidateDeviceAdd(null, null, "3", null, true));
        Assert.NotNull(TargetRules.ValidateDeviceAdd(null, null, null, null, true));
        Assert.Contains("exactly one", PlacementRules.Validate("1", "2"));
        Assert.Contains("Pass a target", PlacementRules.Validate(null, ""));
        Assert.Null(PlacementRules.Validate(null, "2"));
        // Both values set together are rejected, 65536 is beyond the 16-bit range, and a negative
        // second value alone is accepted.
        Assert.NotNull(GroupAddressStrategyRules.Validate(1, 1));
        Assert.NotNull(GroupAddressStrategyRules.Validate(65536, null));
        Assert.Null(GroupAddressStrategyRules.Validate(null, -4));
    }

    [Fact]
    public void GroupAddressRanges_AreJudgedOnTheRawAddress()
    {
        // The middle group 1/1 spans raw 2304..2559.
        Assert.Null(GroupAddressRangeRules.ValidateStartOffsetInRange(255, 2304, 2559));
        // The offset is bounded by the 256 addresses of a middle group, 0 through 255. It is
        // judged apart from the raw bounds.
        Assert.Contains("0–255", GroupAddressRangeRules.ValidateStartOffsetInRange(256, 2304, 2559));
        Assert.Contains("cannot be negative", GroupAddressRangeRules.ValidateStartOffsetInRange(-1, 2304, 2559));
        // With no start bound the offset check is skipped, so even 9999 passes.
        Assert.Null(GroupAddressRangeRules.ValidateStartOffsetInRange(9999, null, 2559));
        Assert.Null(GroupAddressRangeRules.ValidateInRange(2559, 2304, 2559));
        // Raw 2560 is 1·2048 + 2·256 + 0, which decodes as 1/2/0 and lies one past the end of 1/1.
        Assert.Contains("decodes to 1/2/0", GroupAddressRangeRules.ValidateInRange(2560, 2304, 2559));
        // In two-level style, raw 4129 is 2·2048 + 33, which renders as 2/33 and lies outside main
        // group 1 (2048..4095).
        Assert.Contains("decodes to 2/33", GroupAddressRangeRules.ValidateInRange(4129, 2048, 4095, GroupAddressStyleKind.TwoLevel));
        // Raw 100 falls below 2048, and the message names the parent range as main group 1.
        Assert.Contains("parent range 1 ", GroupAddressRangeRules.ValidateInRange(100, 2048, 4095));
    }

    [Fact]
    public void DatapointTypeIds_ParseAndRender()
    {
        // Surrounding spaces are trimmed. "5.001" yields main 5 and sub 1 with the clear flag
        // false.
        Assert.Null(DatapointTypeIdRules.ValidateForm(" 5.001 ", out var main, out var sub, out var clear));
        Assert.Equal((5u, (uint?)1u, false), (main, sub, clear));
        Assert.Null(DatapointTypeIdRules.ValidateForm("9", out main, out sub, out _));
        Assert.Equal((9u, (uint?)null), (main, sub));
        // An empty id is valid and means clear, not a parse error.
        Assert.Null(DatapointTypeIdRules.ValidateForm("", out _, out _, out clear));
        Assert.True(clear);
        // A dot needs digits on both sides, only one dot is allowed, and signs and letters are
        // rejected.
        Assert.All(new[] { "5.", ".1", "1.2.3", "+5", "x" }, bad => Assert.NotNull(DatapointTypeIdRules.ValidateForm(bad, out _, out _, out _)));
        // The sub number is padded to three digits, but four digits stay whole. A null sub renders
        // the main number alone.
        Assert.Equal(("5.001", "5.1234", "9"), (DatapointTypeIdRules.RenderId(5, 1), DatapointTypeIdRules.RenderId(5, 1234), DatapointTypeIdRules.RenderId(9, null)));
    }

    [Fact]
    public void ChannelSelection_NeedsASourceForAnIndex()
    {
        // Index and source must come together. A source without an index fails, an index without a
        // source fails, and the module source also needs an id.
        Assert.Null(ChannelSelectionRules.Validate(null, null!, null!));
        Assert.NotNull(ChannelSelectionRules.Validate(null, "all", null!));
        Assert.NotNull(ChannelSelectionRules.Validate(null, "device", "MD-1"));
        Assert.NotNull(ChannelSelectionRules.Validate(0, null!, null!));
        Assert.NotNull(ChannelSelectionRules.Validate(0, "module", null!));
        Assert.Null(ChannelSelectionRules.Validate(0, "module", "MD-1"));
        Assert.True(ChannelSelectionRules.Matches(true, 2, "", 2, "", "module"));
        Assert.False(ChannelSelectionRules.Matches(true, 2, "CH-1", null, "CH-1", "device"));
        Assert.True(ChannelSelectionRules.Matches(false, 0, "CH-1", null, "CH-1", "both"));
        // Same arguments as the line above except the id case, so id matching is case-sensitive.
        Assert.False(ChannelSelectionRules.Matches(false, 0, "CH-1", null, "ch-1", "both"));
    }

    [Fact]
    public void Base64AndSources_CheckTheirWireForms()
    {
        Assert.True(Base64Wire.TryDecode(Base64Wire.Encode([1, 2, 3]), out var bytes));
        Assert.Equal(new byte[] { 1, 2, 3 }, bytes);
        Assert.Equal(string.Empty, Base64Wire.Encode(null));
        // A failed decode still sets the output to an empty array, not null.
        Assert.False(Base64Wire.TryDecode("!!", out bytes));
        Assert.Empty(bytes);
        Assert.False(Base64Wire.TryDecode(null, out _));
        Assert.Null(CatalogSources.ValidateSource(null));
        // Source names match regardless of case. The spelled-out store name is refused, with a
        // message that names it.
        Assert.Null(CatalogSources.ValidateSource("UNIFIED"));
        Assert.Contains("global product store", CatalogSources.ValidateSource("globalProductStore"));
        Assert.Contains("Unknown source", CatalogSources.ValidateSource("web"));
    }

    [Fact]
    public void ParameterValues_ConvertOnlyTheirDocumentedForms()
    {
        // Clone gives an element that does not depend on the parsed document's buffers.
        JsonElement J(string json) => JsonDocument.Parse(json).RootElement.Clone();
        Assert.True(SdkReadWriteBoundaryRules.TryConvertRawParameter(J("[0,255,16]"), true, 3, out var raw, out _));
        Assert.Equal(new byte[] { 0, 255, 16 }, raw);
        // 256 does not fit in a byte, so the array form is refused.
        Assert.False(SdkReadWriteBoundaryRules.TryConvertRawParameter(J("[256]"), true, null, out _, out _));
        // The string form is refused with an error naming maxSize, and the raw output is reset to
        // null.
        Assert.False(SdkReadWriteBoundaryRules.TryConvertRawParameter(J("\"AAECAwQ=\""), true, 4, out raw, out var error));
        Assert.Null(raw);
        Assert.Contains("maxSize", error);
        // JSON integers convert to long and fractions to double. The exact CLR type is asserted
        // because callers may switch on it.
        Assert.True(SdkReadWriteBoundaryRules.TryConvertParameterValue(J("42"), false, null, out var value, out _));
        Assert.IsType<long>(value);
        Assert.True(SdkReadWriteBoundaryRules.TryConvertParameterValue(J("4.5"), false, null, out value, out _));
        Assert.IsType<double>(value);
        Assert.False(SdkReadWriteBoundaryRules.TryConvertParameterValue(J("{}"), false, null, out _, out _));
        // With the second argument true, a boolean is not an accepted value form.
        Assert.False(SdkReadWriteBoundaryRules.TryConvertParameterValue(J("true"), true, null, out _, out _));
        // An empty text with the flag true gives an empty blob. With the flag false, even invalid
        // text succeeds and yields null.
        Assert.True(SdkReadWriteBoundaryRules.TryConvertBlobAssignment(true, "", out var blob, out _));
        Assert.Empty(blob!);
        Assert.True(SdkReadWriteBoundaryRules.TryConvertBlobAssignment(false, "!!", out blob, out _));
        Assert.Null(blob);
    }

    [Fact]
    public void CatalogPaging_BuildsPagesThatItsCheckAccepts()
    {
        var acme = new CatalogManufacturerInfo { Name = "Acme", Source = "project" };
        var other = new CatalogManufacturerInfo { Name = "Other", Source = "unified" };
        var populated = new List<string>();
        // Ids run id-4 down to id-0, so any ordering must come from the rule itself. Each populate
        // callback logs its id and adds an item, which shows which records were expanded.
        var records = Enumerable.Range(0, 5).Select(i => new CatalogPagingRules.Record(acme, $"id-{4 - i}", "", () =>
        {
            populated.Add($"id-{4 - i}");
            acme.CatalogItems.Add(new CatalogDeviceInfo());
            return true;
        })).Append(new CatalogPagingRules.Record(other, "x", "", () => true));
        var args = new ListCatalogDevicesArgs { Offset = 1, Limit = 2 };

        var page = CatalogPagingRules.Build(args, records);
        Assert.Equal((5, 2, true, (int?)3), (page.Total, page.ReturnedCount, page.HasMore, page.NextOffset));
        // Records are ordered by id. Offset 1 skips id-0 and limit 2 takes id-1 and id-2, and only
        // those page entries have their callbacks run. NextOffset is 1 + 2 = 3, and HasMore holds
        // because 3 < 5.
        Assert.Equal(["id-1", "id-2"], populated);
        Assert.True(CatalogPagingRules.IsValidPage(args, page));
        page.HasMore = false;
        // IsValidPage re-derives the paging fields, so a HasMore that disagrees with the totals
        // fails the check.
        Assert.False(CatalogPagingRules.IsValidPage(args, page));
        Assert.NotNull(CatalogPagingRules.Validate(new ListCatalogDevicesArgs { Limit = 1001 }));
        Assert.NotNull(CatalogPagingRules.Validate(new ListCatalogDevicesArgs { Source = "web" }));
        // Validate returns a message, but Build throws ArgumentException on a negative offset.
        Assert.Throws<ArgumentException>(() => CatalogPagingRules.Build(new ListCatalogDevicesArgs { Offset = -1 }, []));
    }

    [Fact]
    public void SmallRules_BackoffBudgetFiltersAndBounds()
    {
        // The first argument selects the attempt and the second is a suggested wait. An attempt of
        // 9 with 5 seconds yields that 5 seconds, while attempt 1 with 45 seconds yields no retry.
        Assert.Equal(TimeSpan.FromSeconds(5), BackoffRules.NextDelay(9, TimeSpan.FromSeconds(5)));
        Assert.Null(BackoffRules.NextDelay(1, TimeSpan.FromSeconds(45)));
        Assert.Equal(BackoffRules.AttemptTwoWait, BackoffRules.NextDelay(2, TimeSpan.Zero));
        Assert.Null(BackoffRules.NextDelay(4, null));
        Assert.Equal(TokenThreshold.Refuse, TokenBudgetRules.ThresholdDecision(210000, 200000));
        Assert.Equal(TokenThreshold.Warn, TokenBudgetRules.ThresholdDecision(170000, 200000));
        // A zero limit never refuses, even at ten million tokens, and stops at Warn.
        Assert.Equal(TokenThreshold.Warn, TokenBudgetRules.ThresholdDecision(10_000_000, 0));
        Assert.Equal(TokenThreshold.Ok, TokenBudgetRules.ThresholdDecision(149999, null));
        // Name filtering ignores case. Id filtering on the next line does not.
        Assert.True(ReadFilterRules.NameContainsMatches("LIGHT", null!, "kitchen light"));
        Assert.False(ReadFilterRules.IdMatches("CH-1", "ch-1"));
        // A null active-only filter lets inactive entries through, while true excludes them.
        Assert.True(ReadFilterRules.ActiveOnlyMatches(null, false));
        Assert.False(ReadFilterRules.ActiveOnlyMatches(true, false));
        Assert.True(ManagementBoundaryRules.IsNamedEnumValue<DayOfWeek>("monday", out var day));
        Assert.Equal(DayOfWeek.Monday, day);
        // Only names are accepted, so a numeric string fails even though enum parsing would
        // normally take it.
        Assert.False(ManagementBoundaryRules.IsNamedEnumValue<DayOfWeek>("1", out _));
        Assert.Null(ExportPathRules.UnsupportedExtensionReason("c:/out/model.JSONLD"));
        // The dot in "a.b" is in the directory, not the file name, so the file has no extension.
        Assert.Contains("no file extension", ExportPathRules.UnsupportedExtensionReason("a.b/file"));
        Assert.Contains("'.xml'", ExportPathRules.UnsupportedExtensionReason("model.xml"));
        Assert.Null(HostFileReadRules.ValidateMaxLengthReason(HostFileReadRules.MaxMaxLength));
        Assert.NotNull(HostFileReadRules.ValidateMaxLengthReason(0));
        Assert.Null(RfFastAckRules.ValidateRfMode("slow"));
        Assert.NotNull(RfFastAckRules.ValidateRfMode("Ready"));
        // 4294967296 is 2^32, one past the largest 32-bit unsigned value.
        Assert.False(TryChangeAuthorizationKeyRules.IsInSdkRange(4294967296));
        // Firmware update and host file reads count as both bus and file operations, while listing
        // devices is neither.
        Assert.True(BridgeOps.IsBusOp(BridgeOps.StartFirmwareUpdate) && BridgeOps.IsFileOp(BridgeOps.StartFirmwareUpdate));
        Assert.True(BridgeOps.IsBusOp(BridgeOps.ReadHostFile) && BridgeOps.IsFileOp(BridgeOps.ReadHostFile));
        Assert.False(BridgeOps.IsBusOp(BridgeOps.ListDevices) || BridgeOps.IsFileOp(BridgeOps.ListDevices));
    }
}
