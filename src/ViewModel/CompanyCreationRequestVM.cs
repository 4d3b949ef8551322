/*
 * The posted body for a company creation. Apart from CompanyRequestId, each field has the same
 * name and type as in CompanyCreationDetailsVM.
 */
namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// The body posted to the company portal's StartV9CompanyV2.
    /// </summary>
    public class CompanyCreationRequestVM
    {
        /// <summary>
        /// Corresponds to CompanyCreationDetailsVM.Id.
        /// </summary>
        public long CompanyRequestId { get; set; }
        public string ServerGuid { get; set; }
        public string CompanyName { get; set; }
        public long CompanyId { get; set; }
        public string UserEmailAddress { get; set; }
        public long OdooPartnerId { get; set; }
        public long ResellerId { get; set; }
        public long AccountManagerId { get; set; }
        public string RequestFinancialEntityName { get; set; }
        /// <summary>
        /// Not nullable, so it is always sent with a date, even DateTime.MinValue when unset.
        /// </summary>
        public DateTime RequestBillingActivationDate { get; set; }
        public string RequestBillingPaymentTerm { get; set; }
        public string RequestBillingCycle { get; set; }
        public string SalesOrderId { get; set; }
        public int ProductType { get; set; }
        public int RequestType { get; set; }
        public string FileIds { get; set; }
        public int Industry { get; set; }
        public string Phone { get; set; }
        public long ProjectId { get; set; }
    }
}
