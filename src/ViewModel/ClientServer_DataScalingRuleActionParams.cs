using Newtonsoft.Json;

namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// The action part of a data-scaling rule: the metrics it scales and the entities it covers.
    /// </summary>
    public class ClientServer_DataScalingRuleActionParams
    {
        [JsonProperty("metrics")]
        public List<string> Metrics { get; set; }

        [JsonProperty("entityType")]
        public string EntityType { get; set; }

        [JsonProperty("entityIds")]
        public List<string> EntityIds { get; set; }
    }
}
