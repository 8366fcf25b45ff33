/*
 * Exercises the library, settings, home menu, about, update and licence pages by writing files
 * under the base class's Storage folder and the vendor folder of NativeServices, creating a fresh
 * App, and driving each page's view model through Active and its commands. PublishLibrary builds
 * the vendor's zip and version file that the install downloads, while WriteRevision and Revision
 * write and read the revision line the pages display. Online functions sit behind a licence check
 * the host refuses, so tests either expect the Licensing page or pass the check with
 * OfferInstallBehindTheLicenceCheck. Dialogs, confirm answers, native requests and sent mails are
 * read back from what the host's plugins record.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor;
using DaltaNor.DependencyObjects;
using DaltaNor.TextResources;
using DaltaNor.ViewModels;
using DaltaNor.Views;
using DaltaNor.Views.Pages;
using Host;
using ICSharpCode.SharpZipLib.Zip;
using Plugin.Messaging;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xunit;

namespace HART_Communicator_II.Tests
{
    public class LibraryAndSettingsTests : AppTest
    {
        /// <summary>
        /// First line of every revision file; the revision itself is the second line, which
        /// Revision reads back.
        /// </summary>
        private const string RevHeader = "ZenroTra, Ltd - DD Library Revsion\r\n";

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test.
        /// </summary>
        public LibraryAndSettingsTests()
        {
            // A phone starts with no engine session; the last test's would point at its storage.
            DeviceExplorerViewModel.MenuControl = null;
        }

        /// <summary>
        /// The internal library path under Storage; tests write their files here before new App()
        /// so the app finds them.
        /// </summary>
        private string Library => Path.Combine(Storage, "external/ZenroTra/DDLibrary");

        /// <summary>
        /// The host's native services, which record requests such as the idle timer and shutdown as
        /// text in Requests.
        /// </summary>
        private static NativeServices Native => (NativeServices)DependencyService.Get<INativeServices>();

        /// <summary>
        /// The engine behind App.Hart, read for the library path and the user DD file the pages
        /// set.
        /// </summary>
        private static Host.HartEngine Engine => (Host.HartEngine)App.Hart.Service;

        /// <summary>
        /// The page HomePage has selected, used to see where a command navigated.
        /// </summary>
        private static HomePage.MenuPages Selected => HomePage.Instance.SelectedPage;

        /// <summary>
        /// A library revision file in folder (made if missing)
        /// </summary>
        private static void WriteRevision(string folder, string revision)
        {
            // Creates the folder and any parents first, so a fresh library path works.
            Directory.CreateDirectory(folder);
            // For revision "5.1" the file holds the header line, then "5.1", each ended with CRLF;
            // Revision returns line index 1, "5.1".
            File.WriteAllText(Path.Combine(folder, "DD Library Rev.dvm"), RevHeader + revision + "\r\n");
        }

        private static string Revision(string folder) =>
            File.ReadAllLines(Path.Combine(folder, "DD Library Rev.dvm"))[1];

        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// The vendor's library zip: entries under the documents folder, each folder before its
        /// files, stored as they are so the download is as long as the files
        /// </summary>
        private static void PublishLibrary(string revision, params (string name, string text)[] files)
        {
            // The version file holds only the revision text, without the header.
            Directory.CreateDirectory(NativeServices.VendorFolder);
            File.WriteAllText(Path.Combine(NativeServices.VendorFolder, "DDLibraryVersion.txt"), revision);
            using (var zip = new ZipOutputStream(File.Create(Path.Combine(NativeServices.VendorFolder, "DDLibrary.zip"))))
            {
                // Level 0 stores entries uncompressed, so the zip's length follows the file
                // lengths and a cut-off zip breaks inside file data.
                zip.SetLevel(0);
                // The revision file is always the first entry, ahead of the caller's files.
                var entries = new[] { ("DDLibrary/DD Library Rev.dvm", RevHeader + revision + "\r\n") }.Concat(files);
                foreach (var (name, text) in entries)
                {
                    string folder = "";
                    // For "DDLibrary/007e25/e0a1/0201.fm8" this adds the entries "DDLibrary/",
                    // "DDLibrary/007e25/" and "DDLibrary/007e25/e0a1/" before the file; a folder
                    // shared by two files is added again for each.
                    foreach (string part in name.Split('/').SkipLast(1))
                    {
                        folder += part + "/";
                        zip.PutNextEntry(new ZipEntry(folder));
                    }
                    zip.PutNextEntry(new ZipEntry(name));
                    // ASCII writes one byte per character, so 2000 'D's make a 2000-byte entry.
                    byte[] bytes = System.Text.Encoding.ASCII.GetBytes(text);
                    zip.Write(bytes, 0, bytes.Length);
                }
            }
        }

        /// <summary>
        /// The refused licence keeps the page's online part shut; a test of what lies behind it
        /// begins there, with the install button the check would have offered
        /// </summary>
        private static void OfferInstallBehindTheLicenceCheck(BaseMenuPageViewModel page)
        {
            // Looked up on the concrete view model type, so the private field must be declared
            // there; GetField gives null otherwise and SetValue then throws.
            FieldInfo function = page.GetType().GetField("BtnFunction", BindingFlags.NonPublic | BindingFlags.Instance);
            // The enum member is found by name, so the field's enum must have a member called
            // Install.
            function.SetValue(page, System.Enum.Parse(function.FieldType, "Install"));
        }

        private static T Open<T>(Page page) where T : BaseMenuPageViewModel
        {
            // Activates the view model as HomePage does when a page is shown; the page itself
            // serves only for its binding context.
            var model = (T)page.BindingContext;
            model.Active();
            return model;
        }

        private static void Pick(System.Windows.Input.ICommand command, string choice)
        {
            // Executing the command pushes a picker popup; the choice is set on the top one.
            command.Execute(null);
            var picker = (PickerPopupViewModel)PopupNavigation.Instance.PopupStack.Last().BindingContext;
            picker.Item = choice;
        }

        [Fact]
        public void TheLibraryPageShowsItsRevisionAndSwitchesToTheSdCardAndBack()
        {
            // Two libraries with different revisions, internal and on the SD card, so the revision
            // shown tells which one is in use.
            WriteRevision(Library, "5.1");
            string sdLibrary = Path.Combine(Storage, "sdcard/ZenroTra/DDLibrary");
            WriteRevision(sdLibrary, "4.0");
            new App();
            var library = Open<DDLibraryViewModel>(new DDLibraryPage());

            Assert.Equal(string.Format(TextResource.AboutPage_DDRevisionID, "5.1"), library.DDVersion);
            Assert.Equal(Library, library.DDLibraryLocation);
            Assert.True(library.SDCardVisible);
            Assert.Equal(TextResource.DDLibraryPage_SetToSDCardID, library.SDCardText);
            // The refused licence keeps the online part hidden.
            Assert.False(library.InstallVisible);
            Assert.False(library.StatusVisible);

            // The first change moves to the SD card: engine path, location and revision follow it,
            // and adding DD files is turned off there.
            library.LibChangeCommand.Execute(null);
            Assert.Equal(sdLibrary, Engine.LibraryPath);
            Assert.Equal(sdLibrary, library.DDLibraryLocation);
            Assert.Equal(string.Format(TextResource.AboutPage_DDRevisionID, "4.0"), library.DDVersion);
            Assert.Equal(TextResource.DDLibraryPage_MoveOKID, UserDialogs.Instance.Shown.Last().Message);
            Assert.False(library.AddButtonEnabled);

            // The second change returns to the internal library and turns adding back on.
            library.LibChangeCommand.Execute(null);
            Assert.Equal(Library, Engine.LibraryPath);
            Assert.Equal(Library, library.DDLibraryLocation);
            Assert.Equal(string.Format(TextResource.AboutPage_DDRevisionID, "5.1"), library.DDVersion);
            Assert.True(library.AddButtonEnabled);
        }

        [Fact]
        public void TheInstallStreamsTheVendorsZipIntoTheLibraryKeepingItsDDFiles()
        {
            WriteRevision(Library, "5.1");
            // An installed DD file whose text differs from the vendor's copy at the same path.
            WriteFile(Path.Combine(Library, "0000f9/0083/0101.fm8"), "installed");
            PublishLibrary("5.2",
                ("DDLibrary/0000f9/0083/0101.fm8", "from the vendor"),
                ("DDLibrary/007e25/e0a1/0201.fm8", new string('D', 2000)));
            new App();
            var library = Open<DDLibraryViewModel>(new DDLibraryPage());
            OfferInstallBehindTheLicenceCheck(library);
            // The answer is queued before the command so the overwrite question gets yes.
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            // Cleared so only this install's requests are compared.
            Native.Requests.Clear();

            library.LibraryInstallCommand.Execute(null);

            // The idle timer comes back on last.
            WaitFor(() => Native.Requests.Contains("DisableIdleTimer False"));
            Assert.Equal(TextResource.DDLibraryPage_InstallCompleteID, library.Status);
            Assert.False(library.ProgressVisible);
            // The overwrite question's message begins with the installed revision.
            Assert.Contains(UserDialogs.Instance.Shown, d => d.Title == TextResource.DDLibraryPage_LibraryOverwriteID && d.Message.StartsWith("5.1"));
            Assert.Equal("5.2", Revision(Library));
            // The existing DD file keeps its installed text, while the new file arrives at its
            // full 2000 bytes and the revision becomes the vendor's.
            Assert.Equal("installed", File.ReadAllText(Path.Combine(Library, "0000f9/0083/0101.fm8")));
            Assert.Equal(2000, new FileInfo(Path.Combine(Library, "007e25/e0a1/0201.fm8")).Length);
            Assert.Equal(string.Format(TextResource.AboutPage_DDRevisionID, "5.2"), library.DDVersion);
            // The idle timer is turned off for the download and on again at the end, with nothing
            // else requested.
            Assert.Equal(new[] { "DisableIdleTimer True", "DisableIdleTimer False" }, Native.Requests);
        }

        [Fact]
        public void ADeclinedOverwriteOrAMissingOrCutOffZipLeavesTheLibraryAsItWas()
        {
            WriteRevision(Library, "5.1");
            PublishLibrary("5.2");
            new App();
            var library = Open<DDLibraryViewModel>(new DDLibraryPage());
            OfferInstallBehindTheLicenceCheck(library);
            // The declined overwrite: the wait ends once the queued answer is used, and the
            // revision stays as it was.
            UserDialogs.Instance.ConfirmAnswers.Enqueue(false);

            library.LibraryInstallCommand.Execute(null);
            WaitFor(() => UserDialogs.Instance.ConfirmAnswers.Count == 0);
            Assert.Equal("5.1", Revision(Library));

            // With the zip gone the install shows the stream error and leaves status, progress and
            // revision as asserted.
            File.Delete(Path.Combine(NativeServices.VendorFolder, "DDLibrary.zip"));
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            library.LibraryInstallCommand.Execute(null);
            WaitFor(() => UserDialogs.Instance.Shown.Any(d => d.Message == TextResource.DDLibraryPage_StreamErrorID));
            Assert.Equal(TextResource.DDLibraryPage_ErrorContactID, library.Status);
            Assert.False(library.ProgressVisible);
            Assert.Equal("5.1", Revision(Library));

            // A zip cut off part-way ends the install with the error, and the idle timer comes back on
            PublishLibrary("5.2", ("DDLibrary/007e25/e0a1/0201.fm8", new string('D', 4000)));
            string zip = Path.Combine(NativeServices.VendorFolder, "DDLibrary.zip");
            // Keeping the first 2000 bytes of a zip whose stored entry alone is 4000 bytes cuts it
            // inside that entry's data.
            File.WriteAllBytes(zip, File.ReadAllBytes(zip).Take(2000).ToArray());
            // Dialogs and requests are cleared so only this attempt's are checked.
            UserDialogs.Instance.Shown.Clear();
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            Native.Requests.Clear();
            library.LibraryInstallCommand.Execute(null);
            WaitFor(() => UserDialogs.Instance.Shown.Any(d => d.Message.StartsWith(TextResource.DDLibraryPage_StreamErrorID)));
            Assert.Equal(TextResource.DDLibraryPage_ErrorContactID, library.Status);
            Assert.False(library.ProgressVisible);
            Assert.Equal(new[] { "DisableIdleTimer True", "DisableIdleTimer False" }, Native.Requests);
        }

        [Fact]
        public void ShowLibraryListsManufacturersThenTheirDevicesAndBackGoesUp()
        {
            WriteRevision(Library, "5.1");
            // Four DD files under three manufacturer folders; the engine counts the one under
            // "000000", but the page lists only the other two manufacturers.
            WriteFile(Path.Combine(Library, "0000f9/0083/0101.fm8"), "");
            WriteFile(Path.Combine(Library, "0000f9/0084/0302.fm6"), "");
            WriteFile(Path.Combine(Library, "007e25/e0a1/0201.fm8"), "");
            WriteFile(Path.Combine(Library, "000000/0063/0101.fm8"), "");
            new App();
            var library = Open<DDLibraryViewModel>(new DDLibraryPage());

            library.ShowLibraryCommand.Execute(null);

            // The engine's list holds one entry per DD file.
            Assert.Equal(4, App.Hart._strDDLibraryEntry.Count);
            // The list page opens on DDListDone, which the refused licence keeps shut.
            Assert.Equal(HomePage.MenuPages.Licensing, Selected);
            var page = new DDLibraryShowPage();
            var show = Open<DDLibraryShowViewModel>(page);
            Assert.Equal(new[] { "Manufacturer, 0000f9", "Manufacturer, 007e25" }, show.Items.Select(i => i.Name));

            // Tapping a manufacturer lists its device folders; for "0302.fm6" Name2 shows revision
            // 03 and DD 02, the file name's two digit pairs.
            Tap(page, show.Items[0]);
            Assert.Equal(new[] { "Device 0083", "Device 0084" }, show.Items.Select(i => i.Name));
            Assert.Equal("  Rev: 03, DD: 02", show.Items[1].Name2);

            // Back returns to the two manufacturers.
            show.BackCommand.Execute(null);
            Assert.Equal(2, show.Items.Count);
        }

        [Fact]
        public void AnAddedDDFileIsCopiedToItsDevicesLibraryFolder()
        {
            WriteRevision(Library, "5.1");
            // A DD file and a text file sit in the download folder; only the .fm8 file is listed
            // once its device folder is opened.
            string download = Path.Combine(Storage, "external/Download");
            string file = Path.Combine(download, "007e25/e0a1/0301.fm8");
            WriteFile(file, "new DD");
            WriteFile(Path.Combine(download, "007e25/e0a1/readme.txt"), "");
            new App();
            var page = new DDFileSelectPage();
            var select = Open<DDFileSelectViewModel>(page);

            Tap(page, select.Items.Single(i => i.Name == "007e25"));
            Tap(page, select.Items.Single(i => i.Name == "e0a1"));
            Assert.Equal(new[] { "0301.fm8" }, select.Items.Select(i => i.Name));
            // Selecting an item enables Add; tapping nothing clears the selection and disables it,
            // so the file is selected again before adding.
            Tap(page, select.Items[0]);
            Tap(page, null);
            Assert.False(select.ButtonEnabled);
            Tap(page, select.Items[0]);
            select.AddFileCommand.Execute(null);

            // The engine keeps the chosen file's full path, and the copy lands under the same
            // manufacturer and device folders in the library.
            Assert.Equal(file, Engine.UserDDFile);
            Assert.Equal("new DD", File.ReadAllText(Path.Combine(Library, "007e25/e0a1/0301.fm8")));
            Assert.Equal(TextResource.HART_DD_FileAddSuccessID, UserDialogs.Instance.Shown.Last().Message);

            // Back goes up one folder.
            select.BackCommand.Execute(null);
            Assert.Contains(select.Items, i => i.Name == "e0a1");
        }

        [Fact]
        public void AddingADDFileAgainReplacesTheOneInTheLibrary()
        {
            WriteRevision(Library, "5.1");
            // The library copy is longer than the new file, so reading back exactly the new text
            // shows it was replaced with no old bytes left behind.
            WriteFile(Path.Combine(Library, "007e25/e0a1/0301.fm8"), "an older, longer DD file");
            WriteFile(Path.Combine(Storage, "external/Download/007e25/e0a1/0301.fm8"), "new DD");
            new App();
            var page = new DDFileSelectPage();
            var select = Open<DDFileSelectViewModel>(page);
            Tap(page, select.Items.Single(i => i.Name == "007e25"));
            Tap(page, select.Items.Single(i => i.Name == "e0a1"));
            Tap(page, select.Items[0]);

            select.AddFileCommand.Execute(null);

            Assert.Equal("new DD", File.ReadAllText(Path.Combine(Library, "007e25/e0a1/0301.fm8")));
        }

        [Fact]
        public void TheSettingsPickersAreStoredOnSave()
        {
            // A classic modem is the stored default and HARTMaster starts at "0", so each change
            // is visible after the save.
            Settings.Current.Set("ModemType", (byte)0);
            Settings.Current.Set("DefaultModem", SimulatedModem.Classic.Name + "|" + SimulatedModem.Classic.Address);
            Settings.Current.Set("HARTMaster", "0");
            new App();
            var settings = Open<SettingsViewModel>(new SettingsPage());
            Assert.Equal(SimulatedModem.Classic.Name, settings.Modem);
            Assert.Equal(SimulatedModem.Classic.Address, settings.Mac);

            // Each Pick sets its picker's item; nothing is stored until Save.
            Pick(settings.AddressCommand, settings.Addresses[16]);
            Pick(settings.LanguageCommand, "German");
            Pick(settings.MasterCommand, "Secondary");
            Pick(settings.MultiDropCommand, "Yes");
            Pick(settings.StartUpCommand, "No");
            Pick(settings.ModemTypeCommand, "TCP/IP");
            Pick(settings.CloudCommand, "Enabled");
            settings.SaveCommand.Execute(null);

            // Address index 16 is stored as poll address 16, German as language 2, Secondary as
            // master "1" also passed to the Bluetooth service, Yes as 1, No as "0", and TCP/IP as
            // modem type 2 with HART-IP on.
            Assert.Equal((byte)16, Settings.Current.Get<byte>("PollAddress"));
            Assert.Equal((byte)2, Settings.Current.Get<byte>("DDLanguage"));
            Assert.Equal("1", Settings.Current.Get<string>("HARTMaster"));
            Assert.Equal(1, App.Bluetooth.Service.HartMaster);
            Assert.Equal((byte)1, Settings.Current.Get<byte>("MultiDrop"));
            Assert.Equal("0", Settings.Current.Get<string>("StartUp"));
            Assert.Equal((byte)2, Settings.Current.Get<byte>("ModemType"));
            Assert.True(Settings.Current.Get<bool>("HARTIPEnabled"));
            Assert.True(App.Hart.bTCPIP);
            // A new modem type drops the old modem; the cloud is a licensed function.
            Assert.False(Settings.Current.Contains("DefaultModem"));
            Assert.False(Settings.Current.Contains("Cloud"));
            Assert.Contains(UserDialogs.Instance.Shown, d => d.Message == "DaltaNor not licensed.  Cloud functions disabled");
            Assert.Equal(TextResource.SettingsPage_SettingsSavedID, UserDialogs.Instance.Shown.Last().Message);

            // A second settings page reads the stored values back.
            var again = Open<SettingsViewModel>(new SettingsPage());
            Assert.Equal(TextResource.SettingsPage_PollingAddressID + " 63", again.SelectedAddress);
            Assert.Equal("German", again.SelectedLanguage);
            Assert.Equal("Secondary", again.SelectedMaster);
            Assert.Equal("Yes", again.SelectedMultiDrop);
            Assert.Equal("No", again.SelectedStartUp);
            Assert.Equal("TCP/IP", again.SelectedModemType);
            // The old default modem was removed, so none is shown.
            Assert.Equal(TextResource.SettingsPage_NoneID, again.Modem);
        }

        [Fact]
        public void SettingsRefuseBleWithoutBleAndOpenIpSetupOnlyForTcpIp()
        {
            Settings.Current.Set("ModemType", (byte)0);
            Settings.Current.Set("DefaultModem", SimulatedModem.Classic.Name + "|" + SimulatedModem.Classic.Address);
            new App();
            var settings = Open<SettingsViewModel>(new SettingsPage());
            // BLE support is turned off only for the save and restored in finally, so a failure
            // here cannot leave it off for the assertions after it.
            var radio = (BluetoothService)App.Bluetooth.Service;
            radio.IsBleSupported = false;
            try
            {
                Pick(settings.ModemTypeCommand, "Bluetooth LE");
                settings.SaveCommand.Execute(null);
            }
            finally
            {
                radio.IsBleSupported = true;
            }
            // Bluetooth LE without support shows a warning, puts the picker back to Bluetooth and
            // keeps type 0 stored.
            Assert.Equal(TextResource.SettingsPage_BleNotSupportedID, UserDialogs.Instance.Shown.Last().Message);
            Assert.Equal("Bluetooth", settings.SelectedModemType);
            Assert.Equal((byte)0, Settings.Current.Get<byte>("ModemType"));
            Assert.False(App.Bluetooth.Service.IsBle);

            // IP setup leaves the stored type alone while Bluetooth is picked; after TCP/IP is
            // picked it stores type 2 and enables HART-IP itself.
            settings.IPSetupCommand.Execute(null);
            Assert.Equal((byte)0, Settings.Current.Get<byte>("ModemType"));
            Pick(settings.ModemTypeCommand, "TCP/IP");
            settings.IPSetupCommand.Execute(null);
            Assert.Equal((byte)2, Settings.Current.Get<byte>("ModemType"));
            Assert.True(Settings.Current.Get<bool>("HARTIPEnabled"));
            // Back from IP setup, Save still switches the link over.
            settings.Active();
            settings.SaveCommand.Execute(null);
            Assert.True(App.Hart.bTCPIP);
            Assert.False(Settings.Current.Contains("DefaultModem"));

            // User settings are a cloud function, so the unlicensed message shows and the app goes
            // to Licensing.
            settings.UserCommand.Execute(null);
            Assert.Equal("DaltaNor not licensed.  Cloud functions disabled", UserDialogs.Instance.Shown.Last().Message);
            Assert.Equal(HomePage.MenuPages.Licensing, Selected);

            // Reset leaves DefaultModem as an empty string rather than removing it.
            settings.ResetCommand.Execute(null);
            Assert.Equal("", Settings.Current.Get<string>("DefaultModem"));
            Assert.Equal(TextResource.SettingsPage_NoneID, settings.Modem);
        }

        [Fact]
        public void TheHomeMenuOpensOnlyLicensingAndExitAsksBeforeShuttingDown()
        {
            new App();
            // Starting on Purchase shows that each refused command leaves the selection where it
            // was.
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Purchase);
            var menu = HomeMenuViewModel.Instance;

            // Every menu entry except Licensing stays on Purchase under the refused licence.
            foreach (var command in new[] { menu.BluetoothDevicesCommand, menu.DeviceExplorerCommand, menu.DDLibraryCommand,
                menu.SettingsCommand, menu.DocumentCommand, menu.DownloadCommand, menu.CalCheckCommand, menu.AboutCommand })
            {
                command.Execute(null);
                Assert.Equal(HomePage.MenuPages.Purchase, Selected);
            }
            menu.LicensingCommand.Execute(null);
            Assert.Equal(HomePage.MenuPages.Licensing, Selected);

            Native.Requests.Clear();
            // With no answer queued, the first Exit sends no native request.
            menu.ExitCommand.Execute(null);
            Assert.Empty(Native.Requests);
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            // With yes queued, the exit question titled with the app's name is shown and a single
            // Shutdown is requested.
            menu.ExitCommand.Execute(null);
            Assert.Equal(string.Format(TextResource.ExitAppID, DaltaNor.Style.StringResources.Name), UserDialogs.Instance.Shown.Last().Title);
            Assert.Equal(new[] { "Shutdown" }, Native.Requests);
        }

        [Fact]
        public void NewDeviceDetachesAndTheNextExplorerAttachesEvenWithStartUpConnectOff()
        {
            var explorer = AttachDevice();
            // StartUp "0" turns connecting at start-up off; the next explorer is still expected to
            // attach, with bFromNew set by NewDevice.
            Settings.Current.Set("StartUp", "0");

            HomeMenuViewModel.Instance.NewDeviceCommand.Execute(null);

            Assert.Equal(TextResource.ConnectNewDeviceID, UserDialogs.Instance.Shown.Last().Message);
            Assert.False(explorer.AttachedToDevice);
            Assert.True(App.Hart.bFromNew);
            // HomePage would build the explorer afresh; the refused licence keeps it shut.
            explorer.Inactive();
            // The new explorer reads the device until its status says it is fully read.
            var next = Open<DeviceExplorerViewModel>(new DeviceExplorerPage());
            WaitFor(() => next.StatusText == "Device Fully Read");
            Assert.True(next.AttachedToDevice);
        }

        [Fact]
        public void TheAboutPageShowsVersionsAndContactsAndSendsSupportMail()
        {
            WriteRevision(Library, "5.1");
            new App();
            var about = Open<AboutViewModel>(new AboutPage());
            // The messenger records every mail sent; cleared so Single sees only this test's mail.
            var mail = CrossMessaging.Current.EmailMessenger;
            mail.Sent.Clear();

            // The program revision text carries the App assembly's version.
            Assert.Equal(string.Format(TextResource.AboutPage_ProgramRevisionID, typeof(App).Assembly.GetName().Version), about.Version);
            Assert.Equal(string.Format(TextResource.AboutPage_DDRevisionID, "5.1"), about.DDVersion);
            Assert.Equal(TextResource.AboutPage_PhoneID, about.PhoneNumber);
            Assert.Equal(TextResource.AboutPage_WebID, about.WebPage);

            about.EmailCommand.Execute(null);
            Assert.Equal(TextResource.AboutPage_EmailAddressID, mail.Sent.Single().To.Single());
            // With the email client off, the command shows a message and sends nothing;
            // CanSendEmail is restored in finally.
            mail.CanSendEmail = false;
            try
            {
                about.EmailCommand.Execute(null);
            }
            finally
            {
                mail.CanSendEmail = true;
            }
            Assert.Single(mail.Sent);
            Assert.Equal("Email client not available", UserDialogs.Instance.Shown.Last().Message);

            // Program update is behind the licence check.
            about.UpdatesCommand.Execute(null);
            Assert.Equal(HomePage.MenuPages.Licensing, Selected);
        }

        [Fact]
        public void TheProgramDownloadWritesTheVendorsPackageWhereTheCodeWritesIt()
        {
            Directory.CreateDirectory(NativeServices.VendorFolder);
            // The vendor offers a 5000-byte package whose bytes run 0 to 255 and repeat, so a
            // wrong or partial copy differs byte for byte.
            File.WriteAllText(Path.Combine(NativeServices.VendorFolder, "AppVersion.txt"), "9.0.0.0");
            byte[] package = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(Path.Combine(NativeServices.VendorFolder, "App.apk"), package);
            new App();
            string target = Path.Combine(Storage, "external/ZenroTra/com.zenrotra.daltanor.apk");
            // An 8000-byte file already at the target, longer than the package, so an exact match
            // shows it was replaced entirely.
            File.WriteAllBytes(target, new byte[8000]);
            var update = Open<ProgramUpdateViewModel>(new ProgramUpdatePage());
            Assert.False(update.InstallVisible);
            Assert.False(update.StatusVisible);
            OfferInstallBehindTheLicenceCheck(update);

            update.LibraryInstallCommand.Execute(null);

            WaitFor(() => UserDialogs.Instance.Shown.Any(d => d.Message == TextResource.UpdatePage_DownloadCompleteID));
            Assert.Equal(package, File.ReadAllBytes(target));
            Assert.False(update.ProgressVisible);
        }

        [Fact]
        public void PurchaseOpensAndTheDDLicenceLocateAndViewerPagesGoWhereTheCodeSays()
        {
            new App();
            // Purchase opens its own page; DocViewer is refused and leaves Purchase selected.
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Purchase);
            Assert.IsType<PurchasePage>(HomePage.Instance.CurrentPage);
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DocViewer);
            Assert.Equal(HomePage.MenuPages.Purchase, Selected);

            var locate = Open<LocateViewModel>(new LocatePage());
            // Back from the locate page leaves the selection on Purchase.
            locate.BackCommand.Execute(null);
            Assert.Equal(HomePage.MenuPages.Purchase, Selected);

            var licence = Open<DDLicenseViewModel>(new DDLicensePage());
            Assert.False(string.IsNullOrWhiteSpace(licence.EulaText));
            // Accepting the licence stores "Yes" under EULA and moves on to Licensing.
            licence.AcceptCommand.Execute(null);
            Assert.Equal("Yes", Settings.Current.Get<string>("EULA"));
            Assert.Equal(HomePage.MenuPages.Licensing, Selected);
        }
    }
}
