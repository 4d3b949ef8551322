using Newtonsoft.Json;

namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// The Params JSON of a data-scaling rule. Condition, repeat and failure are kept as they are
    /// read, so a rule saved again keeps every part.
    /// </summary>
    public class ClientServer_DataScalingRuleParams
    {
        [JsonProperty("condition", NullValueHandling = NullValueHandling.Ignore)]
        public object Condition { get; set; }

        [JsonProperty("action")]
        public ClientServer_DataScalingRuleActionParams Action { get; set; }

        [JsonProperty("repeat", NullValueHandling = NullValueHandling.Ignore)]
        public object Repeat { get; set; }

        [JsonProperty("failure", NullValueHandling = NullValueHandling.Ignore)]
        public object Failure { get; set; }
    }
}
