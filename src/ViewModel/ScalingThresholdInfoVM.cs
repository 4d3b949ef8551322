namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// One threshold of a job, with the job's fields, as JobConfigurationSyncQueueHandler applies it.
    /// </summary>
    public class ScalingThresholdInfoVM
    {
        public long JobId { get; set; }
        public string JobType { get; set; }
        public string Action { get; set; }
        public string ServerGuid { get; set; }
        public long CompanyId { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public ScalingThresholdVM Data { get; set; }
        public int RetryCount { get; set; }
        public int MaxRetry { get; set; }
        public int IncludeInReporting { get; set; }
    }
}
