namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// A row of threshold.entity_threshold, or a registry default standing in for a missing one.
    /// </summary>
    public class MariaEntityThresholdVM
    {
        public int Id { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string ThresholdId { get; set; }
        public string Value { get; set; }
        public string Value2 { get; set; }
        public DateTime LastUpdatedUtcDateTime { get; set; }
        public long CompanyId { get; set; }
        public int IncludeInReporting { get; set; }
    }
}
