namespace SuperbugV2.ViewModel
{
    /// <summary>
    /// The change key (LicenseType, CompanyAppPages or CompanyFile) and its value as JSON text.
    /// </summary>
    public class PageAccessDetailsVM
    {
        public string ChangeKey { get; set; }
        public string ChangedValue { get; set; }
    }
}
