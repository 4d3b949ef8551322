namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// One threshold in a ScalingThreshold job's payload.
    /// </summary>
    public class ScalingThresholdVM
    {
        public string ThresholdId { get; set; }
        public string Value { get; set; }
        public string Value2 { get; set; }
        public string Metric { get; set; }
        public string Method { get; set; }
        public string Cron { get; set; }
    }
}
