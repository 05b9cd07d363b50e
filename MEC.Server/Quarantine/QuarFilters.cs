using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using ContentSecurity.ML.Quar.Base;
using ContentSecurity.ML.QSS;

namespace MEC.Server.Quarantine
{
    /// <summary>
    /// Evaluates the pages' filters on quarantined items. A QuarSimpleFilter compares an
    /// <see cref="ItemSchema"/> property (also ItemDisplaySrcAddr: the sender, ItemDisplayDstAddr:
    /// each recipient's address and user id) with its value:
    /// equal: case-insensitive, "null" matching an item without the property;
    /// exactMatch: case-sensitive; beginsWith: case-insensitive prefix;
    /// greaterEqual / less: dates, numbers, else text.
    /// Date properties (ItemDeliveryTime, ItemDeliveryDatePart: the day) take a date
    /// (MM/dd/yyyy [HH:mm:ss]) or #today, #yesterday, #thisweekN (the first day of this week,
    /// weeks starting on weekday N, 1 = Sunday), #thismonth, #-n (n days ago).
    /// </summary>
    public static class QuarFilters
    {
        public const string DeliveryTime = ItemSchema.PROPNAME_ItemDeliveryTime;
        public const string DeliveryDay = ItemSchema.PROPNAME_ItemDeliveryDatePart;

        public static bool Matches(QuarFilterBase filter, QuarItem item)
        {
            var complex = filter as QuarComplexFilter;
            if (complex != null)
            {
                // A complex filter with no conditions matches every item.
                if (complex.Conditions.Count == 0)
                    return true;
                // Any operator other than or combines the conditions with and.
                return complex.Operator == EXPRESSIONOPERATORS.or
                    ? complex.Conditions.Any(c => Matches(c, item))
                    : complex.Conditions.All(c => Matches(c, item));
            }
            // Every filter that is not complex is taken as a simple one; any other type throws
            // InvalidCastException.
            var simple = (QuarSimpleFilter)filter;
            string value = simple.FilterPropValue ?? string.Empty;
            if (simple.FilterProp == DeliveryTime || simple.FilterProp == DeliveryDay)
            {
                // The day property drops the time, so equal to a bare date matches any delivery
                // that day, while the time property needs the exact instant.
                DateTime delivered = simple.FilterProp == DeliveryDay ? item.Delivered.Date : item.Delivered;
                // Every item has a delivery time, so "null" never matches a date property.
                if (value == "null")
                    return false;
                int order = delivered.CompareTo(ParseDate(value));
                switch (simple.FilterOperator)
                {
                    case FILTEROPERATORS.greaterEqual: return order >= 0;
                    case FILTEROPERATORS.less: return order < 0;
                    // On dates, exactMatch and beginsWith act as equal.
                    default: return order == 0;
                }
            }
            // equal "null" also matches when the property has no non-empty value: no sender, no
            // recipients, or a property Values does not list, which then matches every item.
            return Values(simple.FilterProp, item).Any(v => Compare(v, simple.FilterOperator, value))
                || (simple.FilterOperator == FILTEROPERATORS.equal && value == "null" && !Values(simple.FilterProp, item).Any(v => v.Length > 0));
        }

        private static bool Compare(string have, FILTEROPERATORS op, string value)
        {
            switch (op)
            {
                case FILTEROPERATORS.equal:
                    return string.Equals(have, value, StringComparison.OrdinalIgnoreCase);
                case FILTEROPERATORS.exactMatch:
                    return string.Equals(have, value, StringComparison.Ordinal);
                case FILTEROPERATORS.beginsWith:
                    return have.StartsWith(value, StringComparison.OrdinalIgnoreCase);
                default:
                    long a, b;
                    // Values compare as numbers only when both sides parse as long: "9" less "10"
                    // holds, though as text "9" sorts after "10".
                    int order = long.TryParse(have, out a) && long.TryParse(value, out b) ? a.CompareTo(b) : string.Compare(have, value, StringComparison.OrdinalIgnoreCase);
                    return op == FILTEROPERATORS.greaterEqual ? order >= 0 : order < 0;
            }
        }

        private static IEnumerable<string> Values(string prop, QuarItem item)
        {
            switch (prop)
            {
                case "ItemDisplaySrcAddr": return new[] { item.Sender ?? string.Empty };
                case "ItemDisplayDstAddr": return item.Recipients.SelectMany(r => new[] { r.Address, r.UserId });
                case ItemSchema.PROPNAME_ItemSubject: return new[] { item.Subject ?? string.Empty };
                case ItemSchema.PROPNAME_ItemServerName: return new[] { item.ServerName ?? string.Empty };
                case ItemSchema.PROPNAME_ThreatDetail: return new[] { item.Reason ?? string.Empty };
                case ItemSchema.PROPNAME_ThreatPlugInId: return new[] { item.PlugInId.ToString() };
                case ItemSchema.PROPNAME_ThreatParentPlugInId: return new[] { item.ParentPlugInId.ToString() };
                case ItemSchema.PROPNAME_ItemSourceClassId: return new[] { item.SourceClassId.ToString() };
                case ItemSchema.PROPNAME_ItemScanDirection: return new[] { item.ScanDirection.ToString() };
                default: return new string[0];
            }
        }

        /// <summary>A date value of a filter: a date or one of the relative values.</summary>
        public static DateTime ParseDate(string value)
        {
            DateTime today = DateTime.Today;
            switch (value.ToLowerInvariant())
            {
                case "#today": return today;
                case "#yesterday": return today.AddDays(-1);
                case "#thismonth": return new DateTime(today.Year, today.Month, 1);
            }
            int n;
            if (value.StartsWith("#thisweek", StringComparison.OrdinalIgnoreCase) && int.TryParse(value.Substring(9), out n))
                return today.AddDays(-(((int)today.DayOfWeek - (n - 1)) % 7 + 7) % 7);
            // The sign is kept: "#-3" is three days ago and "#3" three days ahead.
            if (value.StartsWith("#") && int.TryParse(value.Substring(1), out n))
                return today.AddDays(n);
            // Invariant culture reads the month first. Text that fits no form throws
            // FormatException.
            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The spam search: date range, recipients (address or user id), sender, subject ('*'
        /// matches any text), server and spam filter index ("0" or empty: any).
        /// </summary>
        public static bool Matches(FilterDefinitionXML filter, QuarItem item)
        {
            // Both ends of the custom range are inclusive.
            if (filter.UseCustomDateRange && (item.Delivered < filter.StartDate || item.Delivered > filter.EndDate))
                return false;
            // The sign of CustomDateRange is ignored and 0 sets no limit. With 7, items delivered
            // since midnight seven days ago pass.
            if (!filter.UseCustomDateRange && filter.CustomDateRange != 0 && item.Delivered < DateTime.Today.AddDays(-Math.Abs(filter.CustomDateRange)))
                return false;
            // An item passes when any pattern matches any recipient's address or user id.
            if (filter.Recipients != null && filter.Recipients.Count > 0
                && !filter.Recipients.Any(p => item.Recipients.Any(r => Like(r.Address, p) || Like(r.UserId, p))))
                return false;
            if (!string.IsNullOrEmpty(filter.Plugin) && filter.Plugin != "0" && filter.Plugin != item.PlugInId.ToString())
                return false;
            return (string.IsNullOrEmpty(filter.Sender) || Like(item.Sender, filter.Sender))
                && (string.IsNullOrEmpty(filter.Subject) || Like(item.Subject, filter.Subject))
                && (string.IsNullOrEmpty(filter.ServerName) || string.Equals(item.ServerName, filter.ServerName, StringComparison.OrdinalIgnoreCase));
        }

        private static bool Like(string text, string pattern)
        {
            // Only '*' is a wildcard; '?', '.' and other characters match themselves, case aside.
            // The pattern must cover the whole text, Singleline lets '*' span line breaks, and a
            // null text counts as empty.
            return Regex.IsMatch(text ?? string.Empty, "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        }
    }
}
