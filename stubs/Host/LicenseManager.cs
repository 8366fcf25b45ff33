// Stand-in for the licence server and the platform's licence manager. There is no licence server
// here, so it always refuses: every call fails and the status is "Unlicensed".
using DaltaNor.Licensing;

namespace Host
{
    public class LicenseManager : ILicenseManager
    {
        public bool RequiresLicensing() => true;
        public bool Initialize(string licenseDirectory, string getPath) => false;
        public bool Refresh() => false;
        public string RefreshStatus(ref string detail)
        {
            detail = "Unlicensed: the licence server refused";
            return "Unlicensed";
        }
        public bool Activate(int licenseId, string password, string email) => false;
        public bool Register(int licenseId, string password, string deviceSN, string company, string email) => false;
        public bool Deactivate() => false;
    }
}
