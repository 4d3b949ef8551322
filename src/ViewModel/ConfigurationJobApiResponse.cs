namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// Reply of the central server's job calls: a status in the body, the jobs for GetPendingJobs
    /// and an error when the call was refused.
    /// </summary>
    public class ConfigurationJobApiResponse
    {
        public int Status { get; set; }
        public ScalingThresholdJobVM[] Data { get; set; }
        public object Error { get; set; }
    }
}
