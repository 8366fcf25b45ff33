/*
 * Drives the app from a fresh start through the licensing and EULA screens. It checks which detail
 * page HomePage shows, what the settings store keeps, and what the dialog and native-service fakes
 * record. Each test constructs a new App, which picks the start page on its own. The Shown helper
 * reads the view model bound to the current page, so getting a different instance after a command
 * means the page was rebuilt.
 */
using System.IO;
using System.Linq;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor;
using DaltaNor.DependencyObjects;
using DaltaNor.TextResources;
using DaltaNor.ViewModels;
using DaltaNor.Views;
using Xamarin.Forms;
using Xunit;

namespace HART_Communicator_II.Tests
{
    public class StartTests : AppTest
    {
        /// <summary>
        /// Casts the current page's binding context to the expected view model; if another page is
        /// showing, the cast throws and the test fails at that point.
        /// </summary>
        private static T Shown<T>() => (T)HomePage.Instance.CurrentPage.BindingContext;

        [Fact]
        public void TheStartCreatesTheLibraryFoldersAndOpensLicensing()
        {
            new App();

            Assert.Equal(HomePage.MenuPages.Licensing, HomePage.Instance.SelectedPage);
            // Constructing the app must already have created this nested library folder tree under
            // the test storage root.
            Assert.True(Directory.Exists(Path.Combine(Storage, "external/ZenroTra/DDLibrary/0000f9/0083")));
        }

        [Fact]
        public void OnlineActivationIsRefusedAndThePageSaysSo()
        {
            new App();
            var licensing = Shown<LicensingViewModel>();
            licensing.LicenseId = "12345";
            licensing.Password = "secret";
            licensing.TabletSN = "tech@example.com";

            // Button1 submits the entered credentials for online activation.
            licensing.Button1Command.Execute(null);

            var shown = Shown<LicensingViewModel>();
            // A new instance means the licensing page was reloaded after the refusal. The entered
            // ID is still saved to settings, and the reloaded page offers a single button.
            Assert.NotSame(licensing, shown);
            Assert.Equal(HomePage.MenuPages.Licensing, HomePage.Instance.SelectedPage);
            Assert.Contains("Unlicensed", shown.Status);
            Assert.Equal("12345", Settings.Current.Get<string>("LicenseID"));
            Assert.False(shown.TwoButtons);
        }

        [Fact]
        public void AnEmptyLicenceIdIsCaught()
        {
            new App();
            var licensing = Shown<LicensingViewModel>();
            licensing.LicenseId = "";

            licensing.Button1Command.Execute(null);

            // The same instance means the empty ID was rejected before any navigation. The last
            // dialog carries the enter-valid-ID text, and no LicenseID setting is written.
            Assert.Same(licensing, Shown<LicensingViewModel>());
            Assert.Equal(TextResource.LicensePage_EnterValidDataID, UserDialogs.Instance.Shown.Last().Message);
            Assert.False(Settings.Current.Contains("LicenseID"));
        }

        [Fact]
        public void PrivacyOrderAndEulaOpenTheirPagesAndBackReturns()
        {
            new App();
            var licensing = Shown<LicensingViewModel>();

            licensing.PrivacyCommand.Execute(null);
            Assert.Equal(HomePage.MenuPages.WebView, HomePage.Instance.SelectedPage);
            Assert.Contains("privacy", Shown<WebViewViewModel>().Address.Url);
            // Back from the web view must return to licensing; after the order page the back
            // command runs but its destination is not asserted.
            Shown<WebViewViewModel>().BackCommand.Execute(null);
            Assert.Equal(HomePage.MenuPages.Licensing, HomePage.Instance.SelectedPage);

            licensing.OrderCommand.Execute(null);
            Assert.Contains("store", Shown<WebViewViewModel>().Address.Url);
            Shown<WebViewViewModel>().BackCommand.Execute(null);

            licensing.EULACommand.Execute(null);
            Assert.Equal(HomePage.MenuPages.Eula, HomePage.Instance.SelectedPage);
            Assert.False(string.IsNullOrWhiteSpace(Shown<EulaViewModel>().EulaText));

            // The device EULA opens its own page with non-empty text, and its OK command returns
            // to licensing.
            licensing.EULADeviceCommand.Execute(null);
            Assert.False(string.IsNullOrWhiteSpace(Shown<EulaSamsungViewModel>().EulaSamsungText));
            Shown<EulaSamsungViewModel>().OkCommand.Execute(null);
            Assert.Equal(HomePage.MenuPages.Licensing, HomePage.Instance.SelectedPage);
        }

        [Fact]
        public void AcceptingTheEulaStoresYesAndTheRefusedLicenceLeadsToLicensing()
        {
            new App();
            // Jumps straight to the EULA page instead of reaching it through the start flow.
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Eula);

            Shown<EulaViewModel>().AcceptCommand.Execute(null);

            Assert.Equal("Yes", Settings.Current.Get<string>("EULA"));
            Assert.Equal(HomePage.MenuPages.Licensing, HomePage.Instance.SelectedPage);
        }

        [Fact]
        public void DecliningTheEulaStoresNoAndShutsDown()
        {
            new App();
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Eula);
            // Casts to the fake so its recorded requests can be read; clearing them drops anything
            // recorded during start-up, leaving only what declining causes.
            var native = (Host.NativeServices)DependencyService.Get<INativeServices>();
            native.Requests.Clear();

            Shown<EulaViewModel>().DeclineCommand.Execute(null);

            Assert.Equal("No", Settings.Current.Get<string>("EULA"));
            // Declining must produce exactly one request, Shutdown, and nothing else.
            Assert.Equal(new[] { "Shutdown" }, native.Requests);
        }
    }
}
