namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// One page of a CompanyAppPages change.
    /// </summary>
    public class AppPageVM
    {
        public string Id { get; set; }
        public bool IsDefaultPage { get; set; }
    }
}
