namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// One threshold row posted to the central server's SyncClientConfiguration.
    /// </summary>
    public class PostSyncConfigurationJobPayload
    {
        public long CompanyId { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string ThresholdId { get; set; }
        public string Value { get; set; }
        public string Value2 { get; set; }
        public int IncludeInReporting { get; set; }
        public DateTime LastUpdatedUtcDateTime { get; set; }
    }
}
