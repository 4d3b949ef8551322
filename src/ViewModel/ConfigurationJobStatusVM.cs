namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// One job's status as posted to the central server's UpdateJobStatus.
    /// </summary>
    public class ConfigurationJobStatusVM
    {
        public long Id { get; set; }
        public string Status { get; set; }
        public int? RetryCount { get; set; }
        public string LastError { get; set; }
    }
}
