namespace SuperbugV2.Dto
{
    /// <summary>
    /// The interval in seconds of each scheduled job, named after the job's identity.
    /// </summary>
    public class QuartzTime
    {
        public int QueueDriverJob { get; set; }
        public int CompanySyncInfoDriverJob { get; set; }
        public int BranchSyncInfoDriverJob { get; set; }
        public int ConnectedSensorSyncInfoDriverJob { get; set; }
        public int DeviceActivationSyncInfoDriverJob { get; set; }
        public int JobConfigurationSyncInfoDriverJob { get; set; }
        public int CentralJobConfigurationSyncInfoDriverJob { get; set; }
        public int SuperbugVersioningSyncInfoDriverJob { get; set; }
    }
}
