// Stand-in for the phone's language service: the machine's culture.
using System.Globalization;
using DaltaNor.Localize;

namespace Host
{
    public class Localize : ILocalize
    {
        public void SetLocale() { }
        public CultureInfo GetCurrentCultureInfo() => CultureInfo.CurrentUICulture;
    }
}
