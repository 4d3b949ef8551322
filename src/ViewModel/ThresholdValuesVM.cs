namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// The default values of one threshold_registry row.
    /// </summary>
    public class ThresholdValuesVM
    {
        public string DefaultValue { get; set; }
        public string DefaultValue2 { get; set; }
        public DateTime LastUpdatedUtcDateTime { get; set; }
    }
}
