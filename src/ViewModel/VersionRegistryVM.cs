namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// One version entry in a SuperbugVersioningSyncInfo row's Details.
    /// </summary>
    public class VersionRegistryVM
    {
        public string Version { get; set; }
        public string Changelog { get; set; }
        public string ReleaseFile { get; set; }
        public string Stage { get; set; }
    }
}
