/*
 * Immutable positional record with value equality; Version defaults to null when omitted.
 */
using System;

namespace EtsMcp.Server.Dashboard;

public sealed record ClientObservation(
    string Id,
    string SourceKind,
    string Name,
    string MetadataSource,
    DateTimeOffset LastSeen,
    bool Attached,
    string? Version = null);
