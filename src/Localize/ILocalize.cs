using System.Globalization;

namespace DaltaNor.Localize
{
    /// <summary>
    /// The platform's language
    /// </summary>
    public interface ILocalize
    {
        void SetLocale();
        CultureInfo GetCurrentCultureInfo();
    }
}
