namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// A requested version, with the Id of the MessageQueues row that asked for it.
    /// </summary>
    public class RequestVersionInfoVM : VersionRegistryVM
    {
        public int JobId { get; set; }
    }
}
