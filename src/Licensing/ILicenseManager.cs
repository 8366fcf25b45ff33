namespace DaltaNor.Licensing
{
    /// <summary>
    /// The platform's licence manager
    /// </summary>
    public interface ILicenseManager
    {
        bool RequiresLicensing();
        bool Initialize(string licenseDirectory, string getPath);
        bool Refresh();
        /// <summary>
        /// "FullNonExpiring", "TimeLimited", "Unlicensed" or another status; detail gets free text
        /// </summary>
        string RefreshStatus(ref string detail);
        bool Activate(int licenseId, string password, string email);
        bool Register(int licenseId, string password, string deviceSN, string company, string email);
        bool Deactivate();
    }
}
