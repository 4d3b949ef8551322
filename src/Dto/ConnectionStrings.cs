namespace SuperbugV2.Dto
{
    /// <summary>
    /// The databases the service reaches: MariaDB holds the queue and the activity log,
    /// ClientMariaDB the thresholds, RccpDB is the RCCP SQL Server and DorisDB the Doris server.
    /// </summary>
    public class ConnectionStrings
    {
        public string MariaDB { get; set; }
        public string ClientMariaDB { get; set; }
        public string RccpDB { get; set; }
        public string DorisDB { get; set; }
    }
}
