namespace SuperbugV2.Enum
{
    /// <summary>
    /// The statuses a configuration job is reported in to the central server.
    /// </summary>
    public enum ConfigurationJobStatusEnum
    {
        Retrieved,
        Queued,
        Triggered,
        Completed,
        Failed,
        PermanentlyFailed
    }
}
