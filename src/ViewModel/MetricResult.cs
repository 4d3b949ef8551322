namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// The sites of one company under a metric, and the areas of those sites.
    /// </summary>
    public class MetricResult
    {
        public long CompanyId { get; set; }
        public HashSet<string> EntityIds { get; set; }
        public HashSet<string> AreaIds { get; set; }
    }
}
