namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// One metric of a data-scaling rule, with the rule's entity ids as JSON array text and the
    /// registry threshold ids the metric maps to.
    /// </summary>
    public class RuleEntityIdsVM
    {
        public string Name { get; set; }
        public string EntityType { get; set; }
        public string EntityIds { get; set; }
        public long CompanyId { get; set; }
        public List<string> ThresholdList { get; set; }
    }
}
