namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// One change of a PageAccess job, with the job's fields, as PageAccessSyncQueueHandler applies it.
    /// </summary>
    public class PageAccessInfoVM
    {
        public long JobId { get; set; }
        public string JobType { get; set; }
        public string Action { get; set; }
        public string ServerGuid { get; set; }
        public long CompanyId { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        public PageAccessDetailsVM Data { get; set; }
        public int RetryCount { get; set; }
        public int MaxRetry { get; set; }
        public int IncludeInReporting { get; set; }
    }
}
