using SuperbugV2.Dto;

namespace SuperbugV2
{
    /// <summary>
    /// The service's settings, read from appsettings.json. The three URLs end with a slash, since
    /// the callers append their paths directly.
    /// </summary>
    public class AppSettings
    {
        public ConnectionStrings ConnectionStrings { get; set; }
        public int BatchSize { get; set; }
        public string CentralServerURL { get; set; }
        public string DatamanURL { get; set; }
        public string V9PortalURL { get; set; }
        public string ServerGuid { get; set; }
        public QuartzTime QuartzTime { get; set; }
    }
}
