/*
 * Filters, sorts and pages catalog device records for a list request, then checks that a finished
 * page agrees with its request. Validate vets the arguments. Build applies them to cheap Record
 * metadata and fills in detail only for records inside the requested window. IsValidPage derives
 * the paging fields again from the request and the reported total. Both Build and IsValidPage
 * default a missing source to "project", a missing offset to 0 and a missing limit to
 * DefaultLimit, so a page Build produces passes IsValidPage's checks on the values it echoes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EtsMcp.BridgeContract
{
    public static class CatalogPagingRules
    {
        public const int DefaultLimit = 100;
        public const int MaxLimit = 1000;

        /// <summary>
        /// Holds the sort and filter keys of one candidate device plus a deferred callback. Build
        /// invokes the callback only for records in the returned window, and a false result drops
        /// the record from the page.
        /// </summary>
        public sealed class Record
        {
            private readonly Func<bool> _populate;
            public Record(CatalogManufacturerInfo manufacturer, string id, string orderNumber,
                Func<bool> populate)
            {
                Manufacturer = manufacturer;
                Id = id;
                OrderNumber = orderNumber;
                _populate = populate;
            }
            public CatalogManufacturerInfo Manufacturer { get; }
            public string Id { get; }
            public string OrderNumber { get; }
            internal bool Populate()
            {
                return _populate();
            }
        }

        /// <summary>
        /// Returns an error message, or null when the arguments are acceptable. A null Offset or
        /// Limit passes because lifted comparisons with null are false; Build then substitutes 0
        /// and DefaultLimit.
        /// </summary>
        public static string Validate(ListCatalogDevicesArgs args)
        {
            var source = args.Source ?? "project";
            if (source != "project" && source != "unified" && source != "globalProductStore")
                return "source must be project, unified, or globalProductStore.";
            if (args.Offset < 0) return "offset must be non-negative.";
            if (args.Limit < 1 || args.Limit > MaxLimit)
                return "limit must be between 1 and 1000.";
            return null;
        }

        /// <summary>
        /// Filter, sort and window by metadata. Every candidate metadata record has already been
        /// projected when this is called; populate only the returned window's expensive accessors.
        /// </summary>
        public static CatalogDeviceListData Build(ListCatalogDevicesArgs args, IEnumerable<Record> records)
        {
            var validation = Validate(args);
            if (validation != null) throw new ArgumentException(validation);
            var source = args.Source ?? "project";
            var offset = args.Offset ?? 0;
            var limit = args.Limit ?? DefaultLimit;
            // Ordinal ordering on four keys gives a culture-independent order, so successive
            // offsets page through the same sequence without gaps or repeats while the record set
            // is unchanged.
            var ordered = records
                .Where(r => r.Manufacturer.Source == source &&
                    ReadFilterRules.ManufacturerMatches(args.Manufacturer, r.Manufacturer.Name))
                .OrderBy(r => r.Manufacturer.Name, StringComparer.Ordinal)
                .ThenBy(r => r.Manufacturer.KnxManufacturerId, StringComparer.Ordinal)
                .ThenBy(r => r.Id, StringComparer.Ordinal)
                .ThenBy(r => r.OrderNumber, StringComparer.Ordinal)
                .ToList();
            var window = ordered.Skip(offset).Take(limit).ToList();
            // Held as long so that offset plus window size cannot overflow int. Example: 250
            // matches, offset 200 and limit 100 give a 50-record window, nextOffset 250, HasMore
            // false and NextOffset null. Offset 0 gives nextOffset 100 and HasMore true.
            var nextOffset = (long)offset + window.Count;
            var data = new CatalogDeviceListData
            {
                PaginationApplied = true,
                Source = source,
                Offset = offset,
                Limit = limit,
                Total = ordered.Count,
                HasMore = nextOffset < ordered.Count,
                NextOffset = nextOffset >= ordered.Count ? (int?)null : (int)nextOffset
            };
            foreach (var record in window)
            {
                // A record whose population fails is skipped without being counted. ReturnedCount
                // can therefore fall below the window size, while Total and NextOffset still
                // advance by the whole window.
                if (!record.Populate()) continue;
                data.ReturnedCount++;
                // Records that share a manufacturer object add it only once, which is why
                // IsValidPage allows fewer manufacturers than returned records.
                if (!data.Manufacturers.Contains(record.Manufacturer))
                    data.Manufacturers.Add(record.Manufacturer);
            }
            return data;
        }

        public static bool IsValidPage(ListCatalogDevicesArgs args, CatalogDeviceListData data)
        {
            if (!data.PaginationApplied || data.Source != (args.Source ?? "project") ||
                data.Offset != (args.Offset ?? 0) || data.Limit != (args.Limit ?? DefaultLimit) ||
                data.Total < 0 || data.ReturnedCount < 0 || data.ReturnedCount > data.Limit ||
                data.Manufacturers == null || data.Manufacturers.Count > data.ReturnedCount)
                return false;
            long material = 0;
            foreach (var manufacturer in data.Manufacturers)
            {
                if (manufacturer == null || manufacturer.CatalogItems == null ||
                    manufacturer.Hardware == null || manufacturer.Source != data.Source ||
                    !ReadFilterRules.ManufacturerMatches(args.Manufacturer, manufacturer.Name))
                    return false;
                // Global product store pages carry items only in Hardware, and other sources only
                // in CatalogItems. Each manufacturer must contribute at least one non-null item,
                // and the item counts summed over all manufacturers must equal ReturnedCount.
                if (data.Source == "globalProductStore")
                {
                    if (manufacturer.CatalogItems.Count != 0 || manufacturer.Hardware.Count == 0 ||
                        manufacturer.Hardware.Any(record => record == null)) return false;
                    material += manufacturer.Hardware.Count;
                }
                else
                {
                    if (manufacturer.Hardware.Count != 0 || manufacturer.CatalogItems.Count == 0 ||
                        manufacturer.CatalogItems.Any(record => record == null)) return false;
                    material += manufacturer.CatalogItems.Count;
                }
            }
            // The expected window size is min(limit, total − offset), floored at 0. Example: total
            // 10, offset 20 and limit 100 give expected 0 and nextOffset 20, so HasMore is false
            // and NextOffset null, the same values Build gives an empty window.
            var expected = Math.Min(data.Limit, Math.Max(0, (long)data.Total - data.Offset));
            var nextOffset = data.Offset + expected;
            return material == data.ReturnedCount && material <= expected &&
                data.HasMore == nextOffset < data.Total &&
                data.NextOffset == (nextOffset >= data.Total ? (int?)null : (int)nextOffset);
        }
    }
}
