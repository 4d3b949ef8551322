namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// The body posted to the central server's SyncAllServerSuperbugVersion.
    /// </summary>
    public class PostSyncVersioniongPayload
    {
        public string ServerGuid { get; set; }
        public string CurrentVersionId { get; set; }
    }
}
