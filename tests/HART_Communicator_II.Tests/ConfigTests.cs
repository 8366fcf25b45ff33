/*
 * Exercises the Configurations feature end to end on the phone: saving a device's configuration
 * through the Document page or by feeding ConfigureService the engine's messages directly, then
 * listing, opening, viewing, writing back, importing and deleting those saves. A save leaves three
 * files sharing one base path under Documents, a text report, a .dc restore file and a PDF, plus
 * one JSON line in the ConfigurationData.txt index, and the tests read each back, the PDF through
 * PdfPig. Tests that need a device call AttachDevice and reach its state through
 * HartLoop.Devices[0], so the write tests can change it and check what the restore put back.
 * Confirmations are queued on the dialog replacement before each command that asks, and native
 * requests such as opening the PDF viewer are read from NativeServices.Requests.
 */
using System;
using System.IO;
using System.Linq;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor.DependencyObjects;
using DaltaNor.Localize;
using DaltaNor.Services;
using DaltaNor.Style;
using DaltaNor.TextResources;
using DaltaNor.ViewModels;
using DaltaNor.Views.Pages;
using Host;
using Newtonsoft.Json.Linq;
using Rg.Plugins.Popup.Services;
using UglyToad.PdfPig;
using Xamarin.Forms;
using Xunit;

namespace HART_Communicator_II.Tests
{
    public class ConfigTests : AppTest
    {
        /// <summary>
        /// The device the attached tests save from and write back into; it is the first on the
        /// loop.
        /// </summary>
        private static FieldDevice Device => HartLoop.Devices[0];

        /// <summary>
        /// The document folder as placed under the tests' storage root; saves, imports and the
        /// index all resolve to it.
        /// </summary>
        private string Documents => Path.Combine(Storage, "external/ZenroTra");

        private string Index => Path.Combine(Documents, "ConfigurationData.txt");

        private static NativeServices Native => (NativeServices)DependencyService.Get<INativeServices>();

        /// <summary>
        /// ToList snapshots Shown before searching, since dialogs from work still running can be
        /// added while it is read; a null message matches any dialog with the title.
        /// </summary>
        private static bool WasShown(string title, string message = null) =>
            UserDialogs.Instance.Shown.ToList().Any(d => d.Title == title && (message == null || d.Message == message));

        /// <summary>
        /// Fills the Document page and saves, as the user would with a device attached; returns the
        /// saved files' path without extension once the save has ended
        /// </summary>
        private string Save(string name, string notes = "after bench check")
        {
            DeviceExplorerViewModel.Instance.Inactive();
            var document = (DocumentViewModel)new DocumentPage().BindingContext;
            document.Active();
            // FileLocation is the directory resource plus the bare name; the files land in
            // Documents under that name, which is the path returned.
            document.FileLocation = StringResources.DocumentDeviceDirectory + name;
            document.Tech = "J. Smith";
            document.Notes = notes;
            document.Header = "Plant 4 instruments";
            document.Footer = "Checked by QA";
            // Counts completion alerts before saving so the wait tells this save's alert from an
            // earlier one, which tests that save twice rely on.
            int saved = UserDialogs.Instance.Shown.ToList().Count(d => d.Message == TextResource.Configuration_SaveCompID);

            document.PDFCommand.Execute(null);

            WaitFor(() => UserDialogs.Instance.Shown.ToList().Count(d => d.Message == TextResource.Configuration_SaveCompID) > saved);
            return Path.Combine(Documents, name);
        }

        private (ConfigListPage page, ConfigListViewModel list) OpenList()
        {
            var page = new ConfigListPage();
            var list = (ConfigListViewModel)page.BindingContext;
            list.Active();
            return (page, list);
        }

        private ConfigDetailViewModel OpenDetail()
        {
            // The detail view model exists before the tap on the list's only row; then the list
            // goes inactive and the detail active, the order a move from list to detail takes.
            var detail = (ConfigDetailViewModel)new ConfigDetailPage().BindingContext;
            var (page, list) = OpenList();
            Tap(page, list.Items.Single());
            list.Inactive();
            detail.Active();
            return detail;
        }

        [Fact]
        public void SaveWritesTheReportTheRestoreFileThePdfAndTheIndexLine()
        {
            AttachDevice();

            var file = Save("PT101_config");

            // The first eight lines are the header: LongTag padded to 32 characters, the DD as the
            // device's library folder plus the revision, and today's date; the ninth is skipped,
            // then technician, notes and the column heading follow.
            var txt = File.ReadAllLines(file + ".txt");
            Assert.Equal(new[]
            {
                "Device Configuration", "File: " + file, "Tag: PT-101", "LongTag/Msg: " + Device.LongTag.PadRight(32),
                "Model: Device 2571 rev 1", "Device ID: 3C0101", "DD: " + Device.LibraryFolder + "/0101",
                "Date: " + DateTime.Now.ToString("yyyy-MM-dd")
            }, txt.Take(8));
            Assert.Equal(new[] { "Technician: J. Smith", "Notes: after bench check", "Variable,Value,Units" }, txt.Skip(9).Take(3));
            Assert.Contains("PV,42.7,kPa", txt);
            Assert.Contains("Message,CALIBRATED AT BENCH 2,", txt);
            Assert.Contains("Upper range value,100,kPa", txt);
            // The .dc file starts with DD, device id and tag, then holds values as label and
            // value; the PV reading is not among them, and PV units is kept as a numeric code
            // rather than the unit text the report shows.
            var dc = File.ReadAllLines(file + ".dc");
            Assert.Equal(new[] { Device.LibraryFolder + "/0101", "3C0101", "PT-101" }, dc.Take(3));
            Assert.Contains("PV units,12", dc);
            Assert.Contains("Damping (s),0.5", dc);
            Assert.DoesNotContain(dc, l => l.StartsWith("PV,"));
            Assert.False(File.Exists(file + "pdfinput.txt"));

            // One save gives exactly one index line, whose filename is the full path without
            // extension.
            var record = JObject.Parse(Assert.Single(File.ReadAllLines(Index)));
            Assert.Equal("PT-101", (string)record["tag"]);
            Assert.Equal("Device 2571 rev 1", (string)record["model"]);
            Assert.Equal(file, (string)record["filename"]);
            Assert.Equal("after bench check", (string)record["notes"]);

            using (var pdf = PdfDocument.Open(file + ".pdf"))
            {
                Assert.Equal(1, pdf.NumberOfPages);
                var text = pdf.GetPage(1).Text;
                foreach (var shown in new[] { "Plant 4 instruments", "Device Configuration", "Tag: PT-101", "Technician: J. Smith",
                    "Upper range value", "42.7", "kPa", "CALIBRATED AT BENCH 2", "Checked by QA", "Page 1" })
                    Assert.Contains(shown, text);
            }
            // The save ends by asking the native layer to open the PDF, which NativeServices
            // records in Requests.
            Assert.Contains("LaunchPDFViewer " + file + ".pdf", Native.Requests);
        }

        [Fact]
        public void AReportOfMoreThanFortyRowsGoesOnToASecondPage()
        {
            // ConfigureService is called directly here, with the settings the Document page would
            // have set, instead of going through that page.
            Settings.Current.Set("FileLocation", StringResources.DocumentDeviceDirectory + "long");
            Settings.Current.Set("Footer", "Checked by QA");
            var file = Path.Combine(Documents, "long");

            ConfigureService.ConfigStart("", "007e25/2571/0101");
            foreach (var header in new[] { "Tag: PT-101", "LongTag/Msg: Long report", "Model: Device 2571 rev 1", "Device ID: 3C0101" })
                ConfigureService.ConfigHeader(header);
            ConfigureService.ConfigData("L>Variable,V>Value,U>Units");
            // Forty-five rows follow the column heading: page one holds rows 1 to 40 and page two
            // rows 41 to 45, repeating the title and heading and numbering itself Page 2.
            for (int row = 1; row <= 45; row++)
                ConfigureService.ConfigData($"L>Row {row},V>{row * 10},U>kPa");
            ConfigureService.ConfigEnd("xxxxx");

            using (var pdf = PdfDocument.Open(file + ".pdf"))
            {
                Assert.Equal(2, pdf.NumberOfPages);
                Assert.Equal(Enumerable.Range(1, 40).Select(n => n.ToString()), Rows(pdf.GetPage(1)));
                Assert.Equal(Enumerable.Range(41, 5).Select(n => n.ToString()), Rows(pdf.GetPage(2)));
                foreach (var shown in new[] { "Device Configuration", "Variable", "Checked by QA", "Page 2" })
                    Assert.Contains(shown, pdf.GetPage(2).Text);
                Assert.Contains("Page 1", pdf.GetPage(1).Text);
            }
        }

        [Theory]
        [InlineData(LanguageType.Russian, "Давление")]
        [InlineData(LanguageType.S_Chinese, "壓力")]
        public void AReportInRussianOrChineseIsDrawnWithItsOwnFont(LanguageType language, string label)
        {
            // With the DD language set, the label must come back from the PDF text unchanged,
            // which needs a font that covers those characters.
            Settings.Current.Set("DDLanguage", (byte)language);
            Settings.Current.Set("FileLocation", StringResources.DocumentDeviceDirectory + "translated");

            ConfigureService.ConfigStart("", "007e25/2571/0101");
            foreach (var header in new[] { "Tag: PT-101", "LongTag/Msg: Translated", "Model: Device 2571 rev 1", "Device ID: 3C0101" })
                ConfigureService.ConfigHeader(header);
            ConfigureService.ConfigData("L>Variable,V>Value,U>Units");
            ConfigureService.ConfigData($"L>{label},V>42.7,U>kPa");
            ConfigureService.ConfigEnd("xxxxx");

            using (var pdf = PdfDocument.Open(Path.Combine(Documents, "translated.pdf")))
                Assert.Contains(label, pdf.GetPage(1).Text);
        }

        [Fact]
        public void WithTheCloudOffASaveKeepsItsFilesThoughNoLocalCopyIsAsked()
        {
            // CopyLocal 0 asks for no local copy, yet with the cloud setting untouched the save
            // still writes all three files and the index line and opens the PDF.
            Settings.Current.Set("CopyLocal", (byte)0);
            Settings.Current.Set("FileLocation", StringResources.DocumentDeviceDirectory + "kept");
            var file = Path.Combine(Documents, "kept");

            ConfigureService.ConfigStart("", "007e25/2571/0101");
            foreach (var header in new[] { "Tag: PT-101", "LongTag/Msg: Kept", "Model: Device 2571 rev 1", "Device ID: 3C0101" })
                ConfigureService.ConfigHeader(header);
            ConfigureService.ConfigData("L>Variable,V>Value,U>Units");
            ConfigureService.ConfigEnd("xxxxx");

            Assert.True(File.Exists(file + ".pdf") && File.Exists(file + ".dc") && File.Exists(file + ".txt"));
            Assert.Equal(file, (string)JObject.Parse(Assert.Single(File.ReadAllLines(Index)))["filename"]);
            Assert.Contains("LaunchPDFViewer " + file + ".pdf", Native.Requests);
        }

        /// <summary>
        /// The numbers of the rows a page shows ("Row 1", "Row 2", …)
        /// </summary>
        private static string[] Rows(UglyToad.PdfPig.Content.Page page)
        {
            var words = page.GetWords().Select(w => w.Text).ToList();
            // A word counts as a row number when the word before it is Row, so the text Row 7
            // yields 7; the first word is skipped as it has no predecessor.
            return words.Where((w, i) => i > 0 && words[i - 1] == "Row").ToArray();
        }

        [Fact]
        public void TheListShowsTheSavedConfigurationAndATapOpensItsDetail()
        {
            AttachDevice();
            Save("PT101_config");

            var detail = OpenDetail();

            Assert.Equal("PT-101", detail.Tag);
            Assert.Equal(Device.LongTag, detail.LongTag.TrimEnd());
            Assert.Equal("Device 2571 rev 1", detail.DeviceType);
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), detail.Date);
            Assert.Equal("PT101_config", detail.FileName);
            Assert.Equal("after bench check", detail.Notes);
            // CurrentConfig joins the resource label, 00, the tag and the date in parentheses.
            Assert.Equal(TextResource.ConfigListPage_ConfigID + " 00: PT-101 (" + detail.Date + ")", detail.CurrentConfig);
        }

        [Fact]
        public void ViewOpensTheConfigurationsPdf()
        {
            AttachDevice();
            var file = Save("PT101_config");
            var detail = OpenDetail();
            // Requests is cleared after the save's own viewer request, so exactly one request is
            // left to check.
            Native.Requests.Clear();

            detail.ViewCommand.Execute(null);

            Assert.Equal("LaunchPDFViewer " + file + ".pdf", Assert.Single(Native.Requests));
        }

        [Fact]
        public void WriteRestoresTheSavedValuesIntoTheDevice()
        {
            AttachDevice();
            Save("PT101_config");
            // changed in the field since: units to bar with the range at 200 kPa, and more
            Device.Tag = "PT-999";
            Device.Message = "CHANGED IN THE FIELD";
            Device.PVUnits = UnitCodes.Bar;
            Device.RangeUnits = UnitCodes.Bar;
            Device.UpperRange = 2f;
            Device.Damping = 2f;
            Device.BitEnumVariable = 0x20;
            var detail = OpenDetail();
            // Two confirmations are queued because Write asks twice before it starts.
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);

            detail.WriteCommand.Execute(null);

            WaitFor(() => WasShown(TextResource.Message_DownloadTitleID));
            Assert.True(WasShown(TextResource.Message_DownloadTitleID, TextResource.Message_DownloadSuccessID));
            // The restart the message asks for: the explorer lets the device go, to read it anew.
            WaitFor(() => !DeviceExplorerViewModel.Instance.AttachedToDevice, 5000);
            Assert.Equal("PT-101", Device.Tag.Trim());
            Assert.Equal("CALIBRATED AT BENCH 2", Device.Message.Trim());
            Assert.Equal(UnitCodes.KPa, Device.PVUnits);
            Assert.Equal(UnitCodes.KPa, Device.RangeUnits);
            Assert.Equal(100f, Device.UpperRange, 3);
            Assert.Equal(0.5f, Device.Damping, 3);
            // The restore undoes every field change, units included, which come back as their
            // codes.
            Assert.Equal(0x05, Device.BitEnumVariable);
        }

        [Fact]
        public void WritingAFileThatAlreadyMatchesWritesNothing()
        {
            AttachDevice();
            Save("PT101_config");
            // When the stored values already match, the device's change counter stays the same,
            // showing nothing was written to it.
            var counter = Device.ConfigChangeCounter;
            var detail = OpenDetail();
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);

            detail.WriteCommand.Execute(null);

            WaitFor(() => WasShown(TextResource.Message_DownloadTitleID));
            Assert.True(WasShown(TextResource.Message_DownloadTitleID, TextResource.Message_DownloadNoChangeID));
            Assert.Equal(counter, Device.ConfigChangeCounter);
        }

        [Fact]
        public void WriteIsRefusedForAnotherDDOrDeviceAndDoesNothingWithoutADevice()
        {
            var explorer = AttachDevice();
            var file = Save("PT101_config");
            Device.Tag = "PT-999";
            var detail = OpenDetail();
            var dc = File.ReadAllLines(file + ".dc");

            // The DD line is changed so it no longer names the attached device's DD, and the
            // refusal is shown at once.
            File.WriteAllLines(file + ".dc", new[] { "000000/0000/0101" }.Concat(dc.Skip(1)));
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            detail.WriteCommand.Execute(null);
            Assert.True(WasShown(TextResource.ConfigDetailPage_WriteConfigID, TextResource.ConfigDetailPage_DDMatchID));

            // The DD line is put back and the second line, the device id, is changed to another id
            // instead.
            File.WriteAllLines(file + ".dc", dc.Take(1).Concat(new[] { "3C0102" }).Concat(dc.Skip(2)));
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            detail.WriteCommand.Execute(null);
            Assert.True(WasShown(TextResource.ConfigDetailPage_WriteConfigID, TextResource.ConfigDetailPage_DeviceIDMatchID));

            // With no device attached Write shows no dialog at all, so the confirm answer queued
            // for it is cleared afterwards to keep it from answering a later dialog.
            explorer.DetachFromDevice();
            int shown = UserDialogs.Instance.Shown.Count;
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            detail.WriteCommand.Execute(null);
            Assert.Equal(shown, UserDialogs.Instance.Shown.Count);
            UserDialogs.Instance.ConfirmAnswers.Clear();

            // None of the three attempts started a download, and the tag changed earlier is still
            // in the device.
            Assert.False(WasShown("Downloading Configuration"));
            Assert.Equal("PT-999", Device.Tag.Trim());
        }

        [Fact]
        public void AFileWhoseDDIsWrittenWithBackslashesIsWritten()
        {
            AttachDevice();
            var file = Save("PT101_config");
            Device.Tag = "PT-999";
            var detail = OpenDetail();
            var dc = File.ReadAllLines(file + ".dc");
            // A DD line written with backslashes still matches the attached device, so the
            // separator style alone causes no DD mismatch.
            File.WriteAllLines(file + ".dc", new[] { dc[0].Replace('/', '\\') }.Concat(dc.Skip(1)));
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);

            detail.WriteCommand.Execute(null);

            Assert.False(WasShown(TextResource.ConfigDetailPage_WriteConfigID, TextResource.ConfigDetailPage_DDMatchID));
            WaitFor(() => WasShown(TextResource.Message_DownloadTitleID));
            Assert.True(WasShown(TextResource.Message_DownloadTitleID, TextResource.Message_DownloadSuccessID));
            Assert.Equal("PT-101", Device.Tag.Trim());
        }

        /// <summary>
        /// A saved configuration's three files, moved to a folder under Download as if brought
        /// from another phone
        /// </summary>
        private string MoveToDownload(string file, params string[] extensions)
        {
            // The folder BrowseTo later walks into, under the external storage root.
            var folder = Directory.CreateDirectory(Path.Combine(Storage, "external/Download/Plant4")).FullName;
            foreach (var extension in extensions)
                File.Move(file + extension, Path.Combine(folder, Path.GetFileName(file) + extension));
            return folder;
        }

        private BrowseFileSelectViewModel BrowseTo(string fileName)
        {
            var (_, list) = OpenList();
            // Button2 on the list leads to file browsing; the browse page is made active after the
            // list goes inactive, and tapping the folder and then the file selects it for
            // AddFileCommand.
            list.Button2Command.Execute(null);
            list.Inactive();
            var page = new BrowseFileSelectPage();
            var browse = (BrowseFileSelectViewModel)page.BindingContext;
            browse.Active();
            Tap(page, browse.Items.Single(i => i.Name == "Plant4"));
            Tap(page, browse.Items.Single(i => i.Name == fileName));
            return browse;
        }

        [Fact]
        public void ImportCopiesAPdfWithItsCompanionsAndAddsTheIndexLine()
        {
            AttachDevice();
            var file = Save("PT101_config");
            MoveToDownload(file, ".pdf", ".dc", ".txt");
            // Deleting the index shows that the import writes the line itself, from the report
            // beside the PDF.
            File.Delete(Index);
            var browse = BrowseTo("PT101_config.pdf");

            browse.AddFileCommand.Execute(null);

            Assert.True(WasShown(TextResource.BrowseFilePage_TitleID, TextResource.BrowseFilePage_SuccessID));
            Assert.True(File.Exists(file + ".pdf") && File.Exists(file + ".dc") && File.Exists(file + ".txt"));
            var record = JObject.Parse(Assert.Single(File.ReadAllLines(Index)));
            Assert.Equal("PT-101", (string)record["tag"]);
            Assert.Equal(Device.LongTag, ((string)record["longtag"]).TrimEnd());
            Assert.Equal("Device 2571 rev 1", (string)record["model"]);
            Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), (string)record["date"]);
            Assert.Equal("after bench check", (string)record["notes"]);
            // GetFullPath normalises the stored filename before it is compared with the document
            // path.
            Assert.Equal(file, Path.GetFullPath((string)record["filename"]));
        }

        [Fact]
        public void APdfWithoutItsCompanionsIsRefusedAndCanBeImportedOnceTheyAreThere()
        {
            AttachDevice();
            var file = Save("PT101_config");
            // The report is moved out of both folders, so the PDF in the download folder has only
            // its .dc beside it.
            var folder = MoveToDownload(file, ".pdf", ".dc");
            var txt = Path.Combine(Storage, "PT101_config.txt");
            File.Move(file + ".txt", txt);
            File.Delete(Index);

            BrowseTo("PT101_config.pdf").AddFileCommand.Execute(null);

            Assert.True(WasShown(TextResource.BrowseFilePage_TitleID, TextResource.BrowseFilePage_FilesMissingID));
            // The refused import copies nothing into the document folder.
            Assert.Empty(Directory.GetFiles(Documents));

            // Once the report is beside the PDF again, the same import succeeds.
            File.Move(txt, Path.Combine(folder, "PT101_config.txt"));
            BrowseTo("PT101_config.pdf").AddFileCommand.Execute(null);

            Assert.True(WasShown(TextResource.BrowseFilePage_TitleID, TextResource.BrowseFilePage_SuccessID));
            Assert.Equal(file, Path.GetFullPath((string)JObject.Parse(Assert.Single(File.ReadAllLines(Index)))["filename"]));
        }

        [Fact]
        public void DeleteInManageModeRemovesTheFilesAndTheIndexLine()
        {
            AttachDevice();
            var first = Save("PT101_a");
            // The second name begins with the first, so the delete must match the whole file name
            // and not a prefix of it.
            var second = Save("PT101_a_site", "second save");
            var (_, list) = OpenList();
            // Button1 enters manage mode, where DeleteCommand removes a row's three files and its
            // index line after one confirmation.
            list.Button1Command.Execute(null);
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);

            list.DeleteCommand.Execute(list.Items.Single(i => i.FileName == "PT101_a"));

            Assert.False(File.Exists(first + ".pdf") || File.Exists(first + ".dc") || File.Exists(first + ".txt"));
            Assert.True(File.Exists(second + ".pdf") && File.Exists(second + ".dc") && File.Exists(second + ".txt"));
            Assert.Equal(second, (string)JObject.Parse(Assert.Single(File.ReadAllLines(Index)))["filename"]);
            Assert.Equal("PT101_a_site", Assert.Single(list.Items).FileName);
        }

        [Fact]
        public void OfflineDeleteAllLocalOnlyDeletesTheLocalFiles()
        {
            AttachDevice();
            Settings.Current.Set("Cloud", (byte)1);
            // Cloud is on but the native layer reports offline; Online is set back in the finally
            // block so later tests see the phone online.
            Native.Online = false;
            try
            {
                var file = Save("PT101_config");
                var (_, list) = OpenList();
                list.Button1Command.Execute(null);

                // Button2 in manage mode opens a picker; choosing Delete All opens a second picker
                // on top of it, which is why Last is read each time.
                list.Button2Command.Execute(null);
                ((PickerPopupViewModel)PopupNavigation.Instance.PopupStack.Last().BindingContext).Item = "Delete All";
                ((PickerPopupViewModel)PopupNavigation.Instance.PopupStack.Last().BindingContext).Item = "Local Only";

                WaitFor(() => WasShown("Configuration Management"));
                Assert.True(WasShown("Configuration Management", "Deletes successful"));
                Assert.False(File.Exists(file + ".pdf") || File.Exists(file + ".dc") || File.Exists(file + ".txt"));
                // Deleting everything removes the index file itself, not just its lines.
                Assert.False(File.Exists(Index));
            }
            finally
            {
                Native.Online = true;
            }
        }

        [Fact]
        public void DeleteOnTheDetailPageRemovesTheConfigurationShown()
        {
            AttachDevice();
            var file = Save("PT101_config");
            var detail = OpenDetail();
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);

            detail.DeleteCommand.Execute(null);

            Assert.False(File.Exists(file + ".pdf") || File.Exists(file + ".dc") || File.Exists(file + ".txt"));
            // Deleting the only configuration shown removes the index file as well.
            Assert.False(File.Exists(Index));
        }
    }
}
