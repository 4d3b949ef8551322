/*
 * Holds a queued company creation request. Its nineteen fields match CompanyCreationRequestVM one
 * for one in name and type, except Id, which is called CompanyRequestId there.
 */
namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// A queued company creation request, as it stands in a V9CompanyCreationSyncInfo row.
    /// </summary>
    public class CompanyCreationDetailsVM
    {
        /// <summary>
        /// The request's own id, separate from CompanyId.
        /// </summary>
        public long Id { get; set; }
        public string ServerGuid { get; set; }
        public string CompanyName { get; set; }
        public long CompanyId { get; set; }
        public string UserEmailAddress { get; set; }
        public long OdooPartnerId { get; set; }
        public long ResellerId { get; set; }
        public long AccountManagerId { get; set; }
        public string RequestFinancialEntityName { get; set; }
        /// <summary>
        /// Not nullable, so an absent value stays at DateTime.MinValue.
        /// </summary>
        public DateTime RequestBillingActivationDate { get; set; }
        public string RequestBillingPaymentTerm { get; set; }
        public string RequestBillingCycle { get; set; }
        public string SalesOrderId { get; set; }
        public int ProductType { get; set; }
        public int RequestType { get; set; }
        /// <summary>
        /// A single string, not a list.
        /// </summary>
        public string FileIds { get; set; }
        public int Industry { get; set; }
        public string Phone { get; set; }
        public long ProjectId { get; set; }
    }
}
