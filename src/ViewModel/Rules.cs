/*
 * Holds one Rules row.
 */
namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// A row of the RCCP Rules table.
    /// </summary>
    public class Rules
    {
        public long Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// The raw number that the RuleType enum names, such as 1253 for DataScalingRule.
        /// </summary>
        public int RuleType { get; set; }
        /// <summary>
        /// JSON text; for a data-scaling rule its shape is ClientServer_DataScalingRuleParams.
        /// </summary>
        public string Params { get; set; }
        public bool IsActive { get; set; }
        public long CompanyId { get; set; }
        public string MetaData { get; set; }
        public DateTime CreatedUtcDateTime { get; set; }
        public string CreatedByUserEmail { get; set; }
        public string Status { get; set; }
        public string Application { get; set; }
        public string EntityType { get; set; }
        public string EntityId { get; set; }
        /// <summary>
        /// These three timestamps may be NULL in the table, unlike CreatedUtcDateTime.
        /// </summary>
        public DateTime? StatusLastUpdatedUtcDateTime { get; set; }
        public string HealthCheckStatus { get; set; }
        public DateTime? HealthCheckStatusLastUpdatedUtcDateTime { get; set; }
        public DateTime? LastUpdatedUtcDateTime { get; set; }
        public string Version { get; set; }
    }
}
