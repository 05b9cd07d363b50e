namespace MEC.Configuration.ConfigurationSchema
{
    /// <summary>Property names of a scanned message's item, as the scanning chain sets them.</summary>
    public static class ItemSchema
    {
        /// <summary>
        /// Each value spells its constant's name. Readers match on the string, so editing a value
        /// stops matches with items set under the old one.
        /// </summary>
        public const string PROPID_ItemId = "PROPID_ItemId";
        public const string PROPID_ItemMessageId = "PROPID_ItemMessageId";
        public const string PROPID_ItemUniqueEmailId = "PROPID_ItemUniqueEmailId";
        public const string PROPID_ItemScanDateTime = "PROPID_ItemScanDateTime";
        public const string PROPID_ItemDeliveryTime = "PROPID_ItemDeliveryTime";
        public const string PROPID_ItemSenderEmailAddress = "PROPID_ItemSenderEmailAddress";
        public const string PROPID_ItemSenderName = "PROPID_ItemSenderName";
        public const string PROPID_ItemSubject = "PROPID_ItemSubject";
        public const string PROPID_ItemAddrTo = "PROPID_ItemAddrTo";
        public const string PROPID_ItemAddrCc = "PROPID_ItemAddrCc";
        public const string PROPID_ItemScanDirection = "PROPID_ItemScanDirection";
        public const string PROPID_ItemThreatReport = "PROPID_ItemThreatReport";
        public const string PROPID_ItemPassThroughQuarantine = "PROPID_ItemPassThroughQuarantine";
        /// <summary>
        /// Values must stay unique, because two constants with one string would share a property.
        /// </summary>
        public const string PROPID_DashScanResult = "PROPID_DashScanResult";
        public const string PROPID_DashScanModule = "PROPID_DashScanModule";
        public const string PROPID_DashScanAction = "PROPID_DashScanAction";
    }
}
