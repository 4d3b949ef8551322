namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// A row of the SuperbugVersion table.
    /// </summary>
    public class SuperbugVersionVM
    {
        public string Version { get; set; }
        public DateTime UpdatedUtcDateTime { get; set; }
    }
}
