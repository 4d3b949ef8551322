namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// A PageAccess job from the central server; Payload is a JSON array of changeKey and
    /// changedValue items.
    /// </summary>
    public class PageAccessJobVM
    {
        public long Id { get; set; }
        public string Type { get; set; }
        public string Action { get; set; }
        public long CompanyId { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public string Payload { get; set; }
        public int RetryCount { get; set; }
        public int MaxRetry { get; set; }
        public int IncludeInReporting { get; set; }
    }
}
