/*
 * Takes the technician's name for a calibration check and appends the check's record to a shared
 * data file. FinishCalCheck reads set fields from the temporary cal-check text file named by the
 * CalFileLocation setting. It writes them, together with `asFound` and the signature, as one
 * comma-joined line at the end of CalibrationData.txt. It then opens the cal-check view and hands
 * values to CalCheckViewViewModel. Accept keeps the entered name, while Cancel writes "Not
 * Signed"; both end in the same FinishCalCheck path.
 */
using System.Windows.Input;
using DaltaNor.DependencyObjects;
using DaltaNor.HartEngine;
using DaltaNor.Views;
using Version.Plugin;
using Xamarin.Forms;
using Acr.Settings;
using DependencyService = Xamarin.Forms.DependencyService;
using System.IO;
using Acr.IO;

namespace DaltaNor.ViewModels
{
    public class SignatureViewModel : BaseMenuPageViewModel
    {
        #region Fields

        /// <summary>
        /// Static, so all instances share the last directory handle opened by FinishCalCheck.
        /// </summary>
        private static IDirectory _currentDir;

        //create pub variable to store as found as found info

        public string asFound;

        #endregion

        #region Constructor

        /// <summary>
        /// Overwritten by each new instance, so it always refers to the latest one.
        /// </summary>
        public static SignatureViewModel Instance;
        
        public string SignatureName { get; set; } = string.Empty;
        public string SignatureAgreement { get; set; } = string.Empty;

        public SignatureViewModel()
        {
            Instance = this;
            AcceptCommand = new Command(AcceptSignature);
            CancelCommand = new Command(CancelSignature);


            SignatureAgreement = "By entering your name and clicking the \"I Accept\" button, " +
                "you are signing this Calibration Report electronically. You agree your Electronic Signature " +
                "is the legal equivalent of your manual/handwritten signature on this Calibration Report. You " +
                "also agree that no certification authority or other third party verification is necessary to " +
                "validate your Electronic Signature, and that the lack of such certification or third party " +
                "verification will not in any way affect the enforceability of your Electronic Signature. ";
        }

        #endregion

        #region Properties
        /// <summary>
        /// Same column layout as the setup wizard: tablet shares add up to 1.0 and phone shares to
        /// 0.98, split in proportion.
        /// </summary>
        public GridLength Width1 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);
        public GridLength Width2 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.3, GridUnitType.Star) : new GridLength(0.27, GridUnitType.Star);
        public GridLength Width3 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
        public GridLength Width4 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.58, GridUnitType.Star) : new GridLength(0.649, GridUnitType.Star);
        public GridLength Width5 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
        public GridLength Width6 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);
        #endregion

        public override GridLength MainBodyHeight => new GridLength(0.88, GridUnitType.Star);

        #region Commands

        public ICommand AcceptCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }

        #endregion

        #region Methods

        /// <summary>
        /// Re-raises the agreement text each time the page becomes active, so the bound label shows
        /// it even though the constructor set it before any binding existed.
        /// </summary>
        public override void Active()
        {
            RaisePropertyChanged(() => SignatureAgreement);
        }

        private void Return()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
        }

        /// <summary>
        /// Notifies bindings of SignatureName before finishing; the value written is whatever the
        /// entry holds at that moment.
        /// </summary>
        private void AcceptSignature()
        {
            RaisePropertyChanged(() => SignatureName);
            FinishCalCheck();
        }

        private void CancelSignature()
        {
            // This literal becomes the signature column of the appended record and the Signature
            // shown on the cal-check view.
            SignatureName = "Not Signed";
            FinishCalCheck();
        }

        /// <summary>
        /// Takes the value after the ": " separator of a record line
        /// </summary>
        private static string ValueOf(string line)
        {
            // Example: "Tag: PT-101" has its colon at index 3, so Substring(5) returns "PT-101". A
            // line with no colon gives -1, so only the first character is dropped. "Tag:" with
            // nothing after the colon asks for index 5 of a 4-character string and throws.
            int colonPos = line.IndexOf(':');
            return line.Substring(colonPos + 2); //skip the ": "
        }

        /// <summary>
        /// Reads the record file line by line at fixed positions, so the file must keep the
        /// expected layout. A missing line makes ReadLine return null, and ValueOf then throws.
        /// </summary>
        private void FinishCalCheck()
        {

            string folderPath = "/ZenroTra/";

            //strings to store calibration data
            string dataString;
            string line;
            string fileName, tag, longTag, model, date, notes;


            //get file 
            INativeServices NativeServices;
            NativeServices = DependencyService.Get<INativeServices>();

            IFileServices fileServices;
            fileServices = DependencyService.Get<IFileServices>();
            string ExternalStoragePath = fileServices.ExternalStoragePath;


            string fileToOpen = string.Empty;
            string name = string.Empty;
            // If the setting is absent, fileToOpen stays empty and the reader below opens the bare
            // path ".txt".
            if (Settings.Current.Contains("CalFileLocation"))
            {
                fileToOpen = ExternalStoragePath + Settings.Current.Get<string>("CalFileLocation");
                name = Settings.Current.Get<string>("CalFileLocation");
            }

            //Open the temp txt file that holds the cal check data
            StreamReader fc = new StreamReader(FileSystem.Current.AppData.GetFile(fileToOpen + ".txt").OpenRead());

            //first line is not used
            fc.ReadLine();

            line = fc.ReadLine();
            fileName = ValueOf(line);

            line = fc.ReadLine();
            tag = ValueOf(line);

            line = fc.ReadLine();
            longTag = ValueOf(line);

            line = fc.ReadLine();
            model = ValueOf(line);

            //line 6 is not used
            fc.ReadLine();

            line = fc.ReadLine();
            date = ValueOf(line);

            //lines 8 and 9 are not used
            fc.ReadLine();
            fc.ReadLine();

            line = fc.ReadLine();
            notes = ValueOf(line);

            //write the data to a new file with the signature
            // Make sure folder exists,will not overwrite if it does so this in safe
            _currentDir = FileSystem.Current.GetDirectory(ExternalStoragePath + folderPath);

            // Creates the output folder only when it is absent, so OpenWrite below does not fail
            // because the folder is missing.
            if (!_currentDir.Exists)
                _currentDir.Create();

            StreamWriter indexWriter;
            // This is an Append stream, e.g. data will be appended to the end of the existing file
            indexWriter = new StreamWriter(FileSystem.Current.AppData.GetFile(ExternalStoragePath + folderPath + "CalibrationData.txt").OpenWrite(), System.Text.Encoding.UTF8);

            // Opening for write starts at position 0. Seeking to the end first makes the new line
            // land after the existing records instead of overwriting them.
            indexWriter.BaseStream.Seek(0, SeekOrigin.End);
            
            // Field order in the output is tag, model, date, long tag, file name, notes, asFound,
            // signature. Values are not quoted, so a comma inside a value adds a column.
            dataString = tag + "," + model + "," + date + "," + longTag + "," + fileName + "," + notes + "," + asFound + "," + SignatureName;
            // WriteLine ends each record with a newline, so records stay one per line.
            indexWriter.WriteLine(dataString);
            // Disposing the writer flushes the line to the file. The reader is disposed after the
            // write.
            indexWriter.Dispose();
            indexWriter = null;
            fc.Dispose();
            fc = null;

            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckView);

            // Receives the path without ".txt", with the external storage root included.
            CalCheckViewViewModel.Instance.CalRecordFileName = fileToOpen;
            CalCheckViewViewModel.Instance.AsFoundAsLeft = "Calibration Type: As " + asFound;

            CalCheckViewViewModel.Instance.bCreatePDF = true;

            CalCheckViewViewModel.Instance.SignatureDate = date;
            CalCheckViewViewModel.Instance.Signature = SignatureName;

            // Update is called last, after every field it may read has been set.
            CalCheckViewViewModel.Instance.Update();
        }

        #endregion
    }
}
