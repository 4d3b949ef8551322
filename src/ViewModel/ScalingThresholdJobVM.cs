namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// A configuration job from the central server. Payload holds its thresholds (or, for a
    /// PageAccess job, its changes) as JSON text; PayloadVm holds the thresholds once parsed.
    /// </summary>
    public class ScalingThresholdJobVM
    {
        public long Id { get; set; }
        public string Type { get; set; }
        public string Action { get; set; }
        public long CompanyId { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string Payload { get; set; }
        public List<ScalingThresholdVM> PayloadVm { get; set; }
        public int RetryCount { get; set; }
        public int MaxRetry { get; set; }
        public int IncludeInReporting { get; set; }
    }
}
