using SuperbugV2.Enum;

namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// The body posted to the rule API to create a rule; Params is written as the rule's JSON.
    /// </summary>
    public class CreateRuleVM
    {
        public string Name { get; set; }
        public long CompanyId { get; set; }
        public object Params { get; set; }
        public RuleType RuleType { get; set; }
        public bool IsActive { get; set; }
        public string CreatedByUserEmail { get; set; }
        public string Application { get; set; }
    }
}
