/*
 * Drives the calibration-check screens end to end against the simulated loop. Each test builds
 * each page, calls Active and Inactive and executes commands in the order the app's navigation
 * would. The helpers chain together: Define fills the define page, Start opens the check page, Run
 * feeds readings through Device.PV and saves each point, and Sign accepts or declines. Check runs
 * all four. Results are read back from the record, index and calibrator files under the per-test
 * storage root, from Settings, from the dialogs UserDialogs recorded, and from the PDF text
 * through PdfPig. Confirm answers must be queued before the command that asks.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Acr.Settings;
using Acr.UserDialogs;
using DaltaNor;
using DaltaNor.Bluetooth;
using DaltaNor.DependencyObjects;
using DaltaNor.TextResources;
using DaltaNor.ViewModels;
using DaltaNor.Views.Pages;
using Host;
using UglyToad.PdfPig;
using Xamarin.Forms;
using Xunit;

namespace HART_Communicator_II.Tests
{
    /// <summary>
    /// The calibration check jobs. The refused licence keeps HomePage from switching pages, so each
    /// test builds the page the app would open next and calls its Active, as HomePage would.
    /// </summary>
    public class CalCheckTests : AppTest, IDisposable
    {
        /// <summary>
        /// The first simulated device on the loop; setting its PV is what changes the readings the
        /// check page shows.
        /// </summary>
        private static FieldDevice Device => HartLoop.Devices[0];

        /// <summary>
        /// Root that the settings' relative paths hang from; CalFileLocation begins with a slash,
        /// so Record joins the two with no separator.
        /// </summary>
        private string External => Path.Combine(Storage, "external");

        /// <summary>
        /// Index of checks, one comma-separated line each: tag, model, date, long tag, record path,
        /// notes, Found or Left, signer.
        /// </summary>
        private string IndexFile => Path.Combine(External, "ZenroTra", "CalibrationData.txt");

        /// <summary>
        /// Calibrator list, one comma-separated line per calibrator: manufacturer, model, serial
        /// number, due date.
        /// </summary>
        private string CalibratorFile => Path.Combine(External, "ZenroTra", "CalibratorData.txt");

        /// <summary>
        /// The record's path without its extension, as the index and the report name it
        /// </summary>
        private string Record => External + Settings.Current.Get<string>("CalFileLocation");

        /// <summary>
        /// Throws if the file does not exist, so an assert on a file nobody wrote fails loudly.
        /// </summary>
        private static string[] Lines(string path) => File.ReadAllLines(path);

        /// <summary>
        /// The list's New on the attached device, then the define page filled in
        /// </summary>
        private CalCheckDefineViewModel Define(string points)
        {
            // The list page is built, made active, told New and made inactive before the define
            // page exists, the same order a phone takes between the two pages.
            var list = (CalCheckListViewModel)new CalCheckListPage().BindingContext;
            list.Active();
            list.CalCommand.Execute(null);
            list.Inactive();
            // Active on the define page reads the range and units from the attached device, which
            // is why a device must be attached first.
            var define = (CalCheckDefineViewModel)new CalCheckDefinePage().BindingContext;
            define.Active();
            define.Tech = "J. Tech";
            define.Notes = "Bench 2";
            define.NumPoints = points;
            return define;
        }

        /// <summary>
        /// Start on the define page, then the check page it opens
        /// </summary>
        private CalCheckViewModel Start(CalCheckDefineViewModel define)
        {
            // CalCommand stores the define fields in Settings and creates the record; the check
            // page is built only afterwards so its Active sees them.
            define.CalCommand.Execute(null);
            define.Inactive();
            var check = (CalCheckViewModel)new CalCheckPage().BindingContext;
            check.Active();
            return check;
        }

        /// <summary>
        /// At each point the calibrator applies the value to the device; once the page shows it,
        /// Save. The last Save asks As Found or As Left (OK = As Left) and opens the signature page.
        /// </summary>
        private SignatureViewModel Run(CalCheckViewModel check, bool asLeft, params float[] applied)
        {
            // Stays null until the last point, so applied must hold at least one value or
            // signature.Active fails.
            SignatureViewModel signature = null;
            for (int k = 0; k < applied.Length; k++)
            {
                Device.PV = applied[k];
                // Formatted as the page shows it, three decimals and invariant culture: 49f gives
                // "PV = 49.000 kPa". Saving before the page shows it would record the earlier
                // reading.
                string shown = "PV = " + applied[k].ToString("0.000", CultureInfo.InvariantCulture) + " kPa";
                WaitFor(() => check.PVReading == shown, 15000, () => check.PVReading);
                if (k == applied.Length - 1)
                {
                    // The last Save opens the signature page and then sets its As Found or As Left
                    signature = (SignatureViewModel)new SignaturePage().BindingContext;
                    // The confirm answers the As Found or As Left question the last Save asks;
                    // true picks As Left.
                    UserDialogs.Instance.ConfirmAnswers.Enqueue(asLeft);
                }
                check.SaveCommand.Execute(null);
            }
            // The check page goes inactive before the signature page becomes active, as navigation
            // would do it.
            check.Inactive();
            signature.Active();
            return signature;
        }

        /// <summary>
        /// Accept (a name) or decline (null) on the signature page, which opens the report
        /// </summary>
        private CalCheckViewViewModel Sign(SignatureViewModel signature, string name)
        {
            // Built before Accept or Cancel because both of those open the report page.
            var report = (CalCheckViewViewModel)new CalCheckViewPage().BindingContext;
            if (name == null)
                signature.CancelCommand.Execute(null);
            else
            {
                signature.SignatureName = name;
                signature.AcceptCommand.Execute(null);
            }
            report.Active();
            return report;
        }

        /// <summary>
        /// A whole check of three points (0.5, 49 and 100 kPa read at 0, 50 and 100 kPa) signed
        /// As Left
        /// </summary>
        private CalCheckViewViewModel Check(string signer)
        {
            // Expected points for three points over 0 to 100 kPa are 0, 50 and 100. The readings
            // give errors of 0.5/100 = 0.50%, 1/100 = 1.00% and 0.00% of span. The AO reading at
            // 0.5 kPa is 4 + 16 × 0.005 = 4.080 mA.
            var check = Start(Define("3"));
            return Sign(Run(check, true, 0.5f, 49f, 100f), signer);
        }

        /// <summary>
        /// Words from every page are joined with single spaces, so a table row reads as its cells
        /// separated by spaces.
        /// </summary>
        private static string PdfText(string path)
        {
            using (var pdf = PdfDocument.Open(path))
                return string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
        }

        /// <summary>
        /// Cast to the concrete service so its Requests log, such as the PDF viewer launch, can be
        /// asserted.
        /// </summary>
        private static NativeServices Native => (NativeServices)DependencyService.Get<INativeServices>();

        /// <summary>
        /// The check page's view model stays in its static Instance and listens for the Bluetooth
        /// state, so the next test's disconnect would reach it
        /// </summary>
        void IDisposable.Dispose()
        {
            // Re-implementing IDisposable explicitly makes this the method xUnit calls; it removes
            // the check page's subscription, then runs AppTest's Dispose.
            if (CalCheckViewModel.Instance != null)
                MessagingCenter.Unsubscribe<IBluetoothService, string>(CalCheckViewModel.Instance, "BTStateChange");
            Dispose();
        }

        [Fact]
        public void DefineFillsTheRangeFromTheDeviceAndStartCreatesTheRecordAndOpensTheCheck()
        {
            AttachDevice();

            var define = Define("5");

            // The range comes from the simulated device (0 to 100 kPa, read as PV).
            Assert.Equal("100 kPa", define.URV);
            Assert.Equal("0 kPa", define.LRV);
            Assert.Equal("PV", define.SelectedPV);
            Assert.Equal("kPa", define.Units);
            // The suggested record path holds the tag, then an underscore and further text.
            Assert.StartsWith("/ZenroTra/PT-101_", define.FileLocation);

            var check = Start(define);

            // Start stores the six define fields under these setting keys.
            Assert.Equal(new[] { define.FileLocation, "J. Tech", "Bench 2", "100 kPa", "0 kPa", "5" },
                new[] { "CalFileLocation", "Tech", "Notes", "URV", "LRV", "NumPoints" }.Select(k => Settings.Current.Get<string>(k)));
            // The first point to apply is the LRV, 0.000 kPa; once the page shows it, the record
            // exists.
            WaitFor(() => check.Apply == TextResource.CalCheckPage_ApplyID + "0.000 kPa");
            Assert.True(File.Exists(Record + ".txt"));
            Assert.Equal("Point 1 of 5", check.Points);
            // Before any value is set, the device reads 42.7 kPa, and the AO is 4 + 16 × 0.427 =
            // 10.832 mA.
            Assert.Equal("PV = 42.700 kPa", check.PVReading);
            Assert.Equal("AO = 10.832 mA", check.AOReading);
            // Quit stops the readings so none run on into the next test.
            check.QuitCommand.Execute(null);
        }

        [Fact]
        public void RunningRecordsEachPointAndAsksAsFoundOrAsLeft()
        {
            AttachDevice();
            var check = Start(Define("3"));

            // The first point is saved by hand to check the point counter and the next Apply. Run
            // saves the other two and answers As Found.
            Device.PV = 0.5f;
            WaitFor(() => check.PVReading == "PV = 0.500 kPa");
            Assert.Equal("Apply 0.000 kPa", check.Apply);
            check.SaveCommand.Execute(null);
            Assert.Equal("Point 2 of 3", check.Points);
            // With three points the second one is the midpoint, 50.000 kPa.
            WaitFor(() => check.Apply == TextResource.CalCheckPage_ApplyID + "50.000 kPa");
            var signature = Run(check, false, 49f, 100f);

            // The header is checked through the date. The line after it is skipped, and then come
            // the define fields and one line per point.
            string[] lines = Lines(Record + ".txt");
            Assert.Equal(new[]
            {
                "Calibration Check File, Rev 1.0",
                "File: " + Record,
                "Tag: PT-101  ",
                "LongTag/Msg: PT-101 Inlet Pressure Line 1",
                "Model: Device 2571 rev 1",
                "Device ID: 3C0101",
                DateTime.Now.ToString("'Date: 'yyyy-MM-dd")
            }, lines.Take(7));
            // The Calibrator field is empty because none was chosen. Each point line holds PV and
            // AO; for example, 49 kPa gives 4 + 16 × 0.49 = 11.840 mA.
            Assert.Equal(new[]
            {
                "Technician: J. Tech", "Notes: Bench 2", "URV: 100 kPa", "LRV: 0 kPa", "Number of Points: 3", "Calibrator: ",
                "PV=0.500 kPa,AO=4.080 mA", "PV=49.000 kPa,AO=11.840 mA", "PV=100.000 kPa,AO=20.000 mA"
            }, lines.Skip(8));
            // The last dialog shown is the calibration-type question, and answering false gives As
            // Found on the signature page.
            var asked = UserDialogs.Instance.Shown.Last();
            Assert.Equal(TextResource.CalCheckPage_CalibrationTypeID, asked.Title);
            Assert.Equal(TextResource.CalCheckPage_FoundID, signature.asFound);
        }

        [Fact]
        public void TheNextCheckOnTheSamePageSavesNoReadingBeforeItsOwn()
        {
            AttachDevice();
            var check = Start(Define("2"));
            Run(check, true, 0f, 100f);

            // The phone keeps the check page and opens it again for the next check
            var define = Define("2");
            // Gives the second check a record path of its own, apart from the first.
            define.FileLocation = "/ZenroTra/PT-101_second";
            define.CalCommand.Execute(null);
            define.Inactive();
            // While this lock is held the check page can have no reading, so Save must be refused
            // and the counter must stay on point 1.
            lock (HartLoop.Devices) // the device has not answered yet
            {
                check.Active();
                check.SaveCommand.Execute(null);
            }

            Assert.Equal("Not ready to save", UserDialogs.Instance.Shown.Last().Message);
            Assert.Equal("Point 1 of 2", check.Points);
            // Its own first reading follows; Quit then stops the readings
            WaitFor(() => check.Apply == TextResource.CalCheckPage_ApplyID + "0.000 kPa");
            check.QuitCommand.Execute(null);
        }

        [Fact]
        public void ALostLinkShowsOnTheCheckPage()
        {
            AttachDevice();
            var check = Start(Define("3"));
            WaitFor(() => check.Apply == TextResource.CalCheckPage_ApplyID + "0.000 kPa");
            Assert.Equal(TextResource.ConnectedID, check.BTState);

            // Disconnect sends the state change that the check page listens for.
            DependencyService.Get<IBluetoothService>().Disconnect();

            WaitFor(() => check.BTState == TextResource.NotConnectedID, 15000, () => check.BTState);
            // The explorer has dropped its session with the link; letting the device go, as the
            // link pages do before a new connect, ends what is left of it
            DeviceExplorerViewModel.Instance.DetachFromDevice();
            // Detaching leaves the explorer no longer attached, so the next connect starts fresh.
            Assert.False(DeviceExplorerViewModel.Instance.AttachedToDevice);
        }

        [Fact]
        public void SigningWritesTheIndexLineAndTheReportWithEachPointsError()
        {
            AttachDevice();

            var report = Check("Jane Signer");

            string date = DateTime.Now.ToString("yyyy-MM-dd");
            // The tag keeps its two trailing spaces, and Left is written for As Left.
            Assert.Equal(new[] { $"PT-101  ,Device 2571 rev 1,{date},PT-101 Inlet Pressure Line 1,{Record},Bench 2,Left,Jane Signer" },
                Lines(IndexFile));
            // Each row is index, expected value, reading and error as a percent of span, checked
            // for PV in kPa and for AO in mA over 4 to 20.
            Assert.Equal(new[] { "1|0.000 kPa|0.500 kPa|0.50%", "2|50.000 kPa|49.000 kPa|1.00%", "3|100.000 kPa|100.000 kPa|0.00%" },
                report.ItemsPV.Select(r => r.Index + "|" + r.Expected + "|" + r.Read + "|" + r.Error));
            Assert.Equal(new[] { "1|4.000 mA|4.080 mA|0.50%", "2|12.000 mA|11.840 mA|1.00%", "3|20.000 mA|20.000 mA|0.00%" },
                report.ItemsAO.Select(r => r.Index + "|" + r.Expected + "|" + r.Read + "|" + r.Error));
            Assert.Equal("Calibration Type: As Left", report.AsFoundAsLeft);

            // Signing both writes the PDF and asks the native side to open it.
            Assert.Contains("LaunchPDFViewer " + Record + ".pdf", Native.Requests);
            string text = PdfText(Record + ".pdf");
            Assert.Contains("Device Calibration Check: Rev 1.0", text);
            Assert.Contains("Technician: J. Tech", text);
            // In the PDF, each point's PV and AO cells share one table row.
            Assert.Contains("1 0.000 kPa 0.500 kPa 0.50% 4.000 mA 4.080 mA 0.50%", text);
            Assert.Contains("2 50.000 kPa 49.000 kPa 1.00% 12.000 mA 11.840 mA 1.00%", text);
            Assert.Contains("Signed by: Jane Signer " + date, text);
        }

        [Fact]
        public void TheListShowsEachCheckAndItsDetailViewsItAgainOrDeletesIt()
        {
            AttachDevice();
            Check("Jane Signer");
            string first = Record;
            var define = Define("2");
            // The second check's name holds the first's whole: deleting the first keeps it
            define.FileLocation = first.Substring(External.Length) + "_second";
            Sign(Run(Start(define), false, 0f, 100f), "Joe Second");
            string date = DateTime.Now.ToString("yyyy-MM-dd");

            var listPage = new CalCheckListPage();
            var list = (CalCheckListViewModel)listPage.BindingContext;
            list.Active();
            // Rows follow the index file's order, oldest first.
            Assert.Equal(new[] { first + "|As Left|Jane Signer", Record + "|As Found|Joe Second" },
                list.Items.Select(r => r.FileName + "|" + r.AsFoundLeft + "|" + r.Signature));
            var detail = (CalCheckDetailViewModel)new CalCheckDetailPage().BindingContext;
            // Selecting the row is what opens the detail page for that check.
            Tap(listPage, list.Items[0]);
            list.Inactive();
            detail.Active();
            Assert.Equal(new[] { "PT-101  ", "PT-101 Inlet Pressure Line 1", "Device 2571 rev 1", date, "Bench 2", "As Left" },
                new[] { detail.Tag, detail.LongTag, detail.DeviceType, detail.Date, detail.Notes, detail.AsFoundLeft });

            // Its PDF is gone from the phone's storage: viewing it again offers to make it anew
            File.Delete(first + ".pdf");
            var view = (CalCheckViewViewModel)new CalCheckViewPage().BindingContext;
            detail.ViewCommand.Execute(null);
            detail.Inactive();
            view.Active();
            Assert.Equal(new[] { "0.50%", "1.00%", "0.00%" }, view.ItemsPV.Select(r => r.Error));
            Assert.Equal("Calibration Type: As Left", view.AsFoundAsLeft);
            // Viewing alone does not rebuild the PDF; only PDFCommand does, after a Yes.
            Assert.False(File.Exists(first + ".pdf"));
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            view.PDFCommand.Execute(null);
            Assert.Contains("Signed by: Jane Signer " + date, PdfText(first + ".pdf"));

            view.Inactive();
            detail.Active();
            // Delete removes the check's text file, its PDF and its index line.
            detail.DeleteCommand.Execute(null);

            Assert.False(File.Exists(first + ".txt"));
            Assert.False(File.Exists(first + ".pdf"));
            list.Active();
            // The second check survives even though its name holds the whole of the first's.
            Assert.Equal(new[] { "PT-101  |" + Record }, list.Items.Select(r => r.Tag + "|" + r.FileName));
        }

        [Fact]
        public void AListRowTakesACommaInTheLongTagButNotAShortFilePath()
        {
            // Two lines as a phone writes them (its storage root is short): a check filed as
            // /Cal/PT-101, and one whose long tag holds a comma
            Directory.CreateDirectory(Path.GetDirectoryName(IndexFile));
            // No device is attached; the list is built only from this file. The second line starts
            // with a byte order mark and has a comma inside its long tag.
            File.WriteAllText(IndexFile,
                "PT-101  ,Device 2571 rev 1,2024-01-03,Inlet Line 1,/storage/emulated/0/Cal/PT-101,Bench 2,Left,Jane Signer\r\n" +
                "\uFEFFPT-102  ,Device 2571 rev 1,2024-01-04,Pump 3, Inlet,/storage/emulated/0/ZenroTra/PT-102_20240104_101500,Bench 3,Found,Not Signed\r\n");

            var list = (CalCheckListViewModel)new CalCheckListPage().BindingContext;
            list.Active();

            // The mark is stripped and "Pump 3, Inlet" stays one field, while the short path of
            // the first line still parses.
            Assert.Equal(new[]
            {
                "Inlet Line 1|/storage/emulated/0/Cal/PT-101|Bench 2|As Left|Jane Signer",
                "Pump 3, Inlet|/storage/emulated/0/ZenroTra/PT-102_20240104_101500|Bench 3|As Found|Not Signed"
            }, list.Items.Select(r => r.LongTag + "|" + r.FileName + "|" + r.Notes + "|" + r.AsFoundLeft + "|" + r.Signature));
        }

        /// <summary>
        /// New on the calibrator list, the four fields, Save (which opens the calibrator's detail),
        /// then Back to the list
        /// </summary>
        private static void AddCalibrator(CalCheckCalibratorViewModel list, CalCheckCalibratorDetailEditViewModel edit,
            CalCheckCalibratorDetailViewModel detail, string manufacturer, string model, string serial, string due)
        {
            // New opens the edit page. Save there opens the detail page, and Back returns to the
            // list, whose Active reloads the file.
            list.NewCommand.Execute(null);
            list.Inactive();
            edit.Active();
            edit.Manufacturer = manufacturer;
            edit.Model = model;
            edit.SerialNum = serial;
            edit.ExpDate = due;
            edit.SaveCommand.Execute(null);
            edit.Inactive();
            detail.Active();
            detail.BackCommand.Execute(null);
            list.Active();
        }

        [Fact]
        public void CalibratorsAreAddedEditedAndDeletedAndTheOneInUseIsInTheNextRecord()
        {
            AttachDevice();
            var define = Define("2");
            // The define page's Calibrator command leads to the calibrator list.
            define.CalibratorCommand.Execute(null);
            var listPage = new CalCheckCalibratorPage();
            var list = (CalCheckCalibratorViewModel)listPage.BindingContext;
            var edit = (CalCheckCalibratorDetailEditViewModel)new CalCheckCalibratorEditDetailPage().BindingContext;
            var detail = (CalCheckCalibratorDetailViewModel)new CalCheckCalibratorDetailPage().BindingContext;
            list.Active();
            // The list starts empty, since no calibrator file exists yet.
            Assert.Empty(list.Items);

            AddCalibrator(list, edit, detail, "Fluke", "754", "1234567", "2027-01-31");
            AddCalibrator(list, edit, detail, "Beamex", "MC6", "77001", "2026-06-30");
            // A byte order mark may lead the first field, so it is trimmed before comparing.
            Assert.Equal(new[] { "Fluke|754|1234567|2027-01-31", "Beamex|MC6|77001|2026-06-30" },
                list.Items.Select(r => (r.Manufacturer + "|" + r.Model + "|" + r.SerialNum + "|" + r.ExpDate).TrimStart('\uFEFF')));

            Tap(listPage, list.Items[1]);
            detail.EditCommand.Execute(null);
            edit.ExpDate = "2027-06-30";
            // Save on the edit page writes the new due date.
            edit.SaveCommand.Execute(null);
            list.Active();
            // The first one edited, then Back and Yes to save it: changed in place, the next whole
            Tap(listPage, list.Items[0]);
            detail.EditCommand.Execute(null);
            edit.Model = "754B";
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            edit.BackCommand.Execute(null);
            list.Active();
            // Both edits rewrite their lines in place and keep the file's order.
            Assert.Equal(new[] { "Fluke,754B,1234567,2027-01-31", "Beamex,MC6,77001,2027-06-30" }, Lines(CalibratorFile));
            Tap(listPage, list.Items[0]);
            detail.EditCommand.Execute(null);
            // Delete removes only the calibrator that was being edited.
            edit.DeleteCommand.Execute(null);
            list.Active();
            Assert.Equal(new[] { "Beamex,MC6,77001,2027-06-30" }, Lines(CalibratorFile));
            Assert.Equal("MC6", list.Items.Single().Model);
            // A blank line in the file, as an editor leaves one, is passed over
            File.AppendAllText(CalibratorFile, Environment.NewLine);
            list.Active();
            Assert.Equal("MC6", list.Items.Single().Model);

            Tap(listPage, list.Items[0]);
            // Use makes this calibrator the current one for the define page.
            detail.UseCommand.Execute(null);
            define.Active();
            Assert.Equal("Beamex MC6, SN: 77001, Cal Due: 2027-06-30", define.CurrentCalibrator);
            // Back on the page, it shows the stored (or first) values again
            define.NumPoints = "2";
            Run(Start(define), true, 0f, 100f);
            // Index 13 is the Calibrator line: 7 header lines, 1 skipped line, then 5 define
            // fields.
            Assert.Equal("Calibrator: Beamex MC6, SN: 77001, Cal Due: 2027-06-30", Lines(Record + ".txt")[13]);
        }

        [Fact]
        public void TheCalibratorPageConnectsTheCalibratorInTheSettingAndShowsItsSerialNumber()
        {
            // No device is attached here; only App and the Calibrator setting, stored as
            // name|address, are needed.
            new App();
            Settings.Current.Set("Calibrator", Calibrator.Tegam.Name + "|" + Calibrator.Tegam.Address);

            var page = (CalibratorViewModel)new CalibratorPage().BindingContext;
            page.Active();
            page.BackCommand.Execute(null);
            // The calibrator's serial number arrives through App.Bluetooth.SNModem once its link
            // is up.
            WaitFor(() => App.Bluetooth.SNModem == Calibrator.Tegam.SerialNumber);
            page.BackCommand.Execute(null);

            Assert.Equal(Calibrator.Tegam.SerialNumber, page.SN);
        }

        [Fact]
        public void DecliningToSignIndexesAndReportsTheCheckAsNotSigned()
        {
            AttachDevice();

            // A null signer makes Sign decline with Cancel.
            Check(null);

            Assert.EndsWith(",Bench 2,Left,Not Signed", Lines(IndexFile).Single());
            Assert.Contains("Signed by: Not Signed", PdfText(Record + ".pdf"));
        }

        [Fact]
        public void StartOverAnExistingRecordAsksAndGoesOnOnlyAfterYes()
        {
            AttachDevice();
            var define = Define("3");
            string path = External + define.FileLocation + ".txt";
            // A record already stands at the path the define page will use.
            File.WriteAllText(path, "an earlier check\n");

            // With no answer queued, the question leaves both the file and the settings untouched.
            define.CalCommand.Execute(null);

            Assert.Equal(TextResource.FileOverwriteID, UserDialogs.Instance.Shown.Last().Title);
            Assert.Equal("an earlier check\n", File.ReadAllText(path));
            Assert.False(Settings.Current.Contains("CalFileLocation"));

            // Yes is queued before Start runs CalCommand again, so the record is overwritten.
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);
            var check = Start(define);
            WaitFor(() => check.Apply == TextResource.CalCheckPage_ApplyID + "0.000 kPa");
            Assert.Equal(define.FileLocation, Settings.Current.Get<string>("CalFileLocation"));
            // The length changes because the new header replaces the old text.
            Assert.NotEqual("an earlier check\n".Length, new FileInfo(path).Length);
            check.QuitCommand.Execute(null);
        }

        [Fact]
        public void APointCountThatIsNoNumberStopsTheCheckPage()
        {
            AttachDevice();
            // The point count is text that does not parse as a number.
            var define = Define("three");
            define.CalCommand.Execute(null);
            var check = (CalCheckViewModel)new CalCheckPage().BindingContext;

            // The check page's Active parses the count and throws FormatException.
            Assert.Throws<FormatException>(() => check.Active());

            // The engine has written the record's header all the same
            WaitFor(() => File.Exists(Record + ".txt") && new FileInfo(Record + ".txt").Length > 0);
        }

        [Fact]
        public void WhenTheDeviceDoesNotAnswerTheDefinePageSaysSoAndLeavesTheRangeEmpty()
        {
            AttachDevice();
            // Emptying the device list under its lock leaves the loop with no device to answer.
            lock (HartLoop.Devices)
                HartLoop.Devices.Clear();
            // OK on the explorer's communication error: no new attempt to attach
            UserDialogs.Instance.ConfirmAnswers.Enqueue(true);

            var define = Define("3");

            // The explorer reports the failed communication, and the define page shows its own
            // error.
            WaitFor(() => UserDialogs.Instance.Shown.Any(d => d.Title == TextResource.CommunicationErrorID));
            Assert.Contains(UserDialogs.Instance.Shown, d => d.Title == TextResource.CalCheckListPage_CalCheckErrorID
                && d.Message == TextResource.CalCheckDefine_ProbDevConnectID);
            // With no reply from the device, the range stays empty.
            Assert.Equal("", define.URV);
        }
    }
}
