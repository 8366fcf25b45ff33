/*
 * Edits one calibrator record, stored as a comma-joined line in CalibratorData.txt under the
 * ZenroTra folder of external storage. The detail page's EditIt fills the four fields, sets
 * bNewCalibrator and calls InitValues. The InitValues snapshot is both the change check in Return
 * and the exact line that SaveIt and DeleteIt look for. New records are appended. Existing ones
 * are changed or removed by copying the file line by line into CalibratorDataNew.txt and copying
 * that back. Every exit path switches HomePage to another page, and while the page is active a
 * MessagingCenter subscription sends the back button to Return.
 */
namespace DaltaNor.ViewModels
{
    using Acr.IO;
    using Acr.UserDialogs;
    using DaltaNor.DependencyObjects;
    using DaltaNor.TextResources;
    using DaltaNor.Views;
    using GalaSoft.MvvmLight;
    using GalaSoft.MvvmLight.Ioc;
    using System;
    using System.IO;
    using System.Windows.Input;
    using Xamarin.Forms;

    public class CalCheckCalibratorDetailEditViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Each construction overwrites the static Instance, so other view models reach whichever
        /// copy was built last.
        /// </summary>
        public CalCheckCalibratorDetailEditViewModel()
        {
            Instance = this;
            BackCommand = new Command(Return);
            DeleteCommand = new Command(DeleteIt);
            SaveCommand = new Command(SaveIt);
        }

        public override GridLength MainBodyHeight => new GridLength(0.8, GridUnitType.Star);

        /// <summary>
        /// The six column widths are star weights, so only their ratios count: on a tablet they add
        /// to 1.00, on other devices to 0.98, and the third and fifth columns are nearly zero
        /// there.
        /// </summary>
        public GridLength Width1 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);

        public GridLength Width2 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.30, GridUnitType.Star) : new GridLength(0.27, GridUnitType.Star);

        public GridLength Width3 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);

        public GridLength Width4 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.58, GridUnitType.Star) : new GridLength(0.649, GridUnitType.Star);

        public GridLength Width5 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);

        public GridLength Width6 => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);

        public ICommand BackCommand { get; private set; }

        public ICommand DeleteCommand { get; private set; }

        public ICommand SaveCommand { get; private set; }

        /// <summary>
        /// The constructor sets it, and CalCheckCalibratorDetailViewModel.EditIt reads it to load
        /// the record to edit.
        /// </summary>
        public static CalCheckCalibratorDetailEditViewModel Instance;

        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public string SerialNum { get; set; } = string.Empty;
        public string ExpDate { get; set; } = string.Empty;
        /// <summary>
        /// Chooses the save path: true appends a new line, false rewrites the file and replaces the
        /// line matching the snapshot. EditIt sets it to false.
        /// </summary>
        public bool bNewCalibrator;
        /// <summary>
        /// These stay null until InitValues first runs. Until then Return counts every field as
        /// changed, since null differs from the empty-string defaults.
        /// </summary>
        private string InitManufacturer;
        private string InitModel;
        private string InitSerialNum;
        private string InitExpDate;

        /// <summary>
        /// While the page is active, the app-wide BackPressed message goes to Return. Inactive,
        /// Return, CalSaveChoice and DeleteIt each remove the subscription.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<App>(
               this,
                "BackPressed",
                sender => Return(),
                null);
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        /// <summary>
        /// Must run after the four fields are filled, because these copies become the match key for
        /// SaveIt and DeleteIt and the baseline for Return.
        /// </summary>
        public void InitValues()
        {
            InitManufacturer = Manufacturer;
            InitModel = Model;
            InitSerialNum = SerialNum;
            InitExpDate = ExpDate;
        }

        /// <summary>
        /// Return to Form
        ///
        /// </summary>
        private void Return()
        {
            // Each field is compared by string value with the snapshot; one difference is enough
            // to ask about saving.
            bool bFormChanged = false;

            if (InitManufacturer != Manufacturer)
                bFormChanged = true;
            if (InitModel != Model)
                bFormChanged = true;
            if (InitSerialNum != SerialNum)
                bFormChanged = true;
            if (InitExpDate != ExpDate)
                bFormChanged = true;

            if (bFormChanged == true) //need to save
            {
                var confirmConfig = new ConfirmConfig
                {
                    Title = TextResource.CalCheckPage_CalibrationTypeID,
                    CancelText = "No",
                    OkText = "Yes",
                    Message = "Calibrator not saved, save it?",
                    OnAction = CalSaveChoice
                };
                // Showing the dialog does not hold up the code below: the page switches to the
                // list at once, and CalSaveChoice runs when the user answers.
                UserDialogs.Instance.Confirm(confirmConfig);
            }

            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckCalibrator);
        }

        private void CalSaveChoice(bool exit)
        {
            // Only "Yes" writes anything; "No" just goes back to the list. An edited calibrator is
            // saved in place, as the save button does; a new one is appended.
            if (exit == true && bNewCalibrator == false)
                SaveIt();
            else if (exit == true)
            {
                // Same location and line format that SaveIt uses for a new calibrator.
                String strMyPath = "/ZenroTra/";
                IFileServices SdCard = DependencyService.Get<IFileServices>();
                string strBasePath = SdCard.ExternalStoragePath;

                StreamWriter file = new StreamWriter(FileSystem.Current.AppData.GetFile(strBasePath + strMyPath + "CalibratorData.txt").OpenWrite(), new System.Text.UTF8Encoding(false));
                // Seeking to the end before writing makes this an append, leaving the existing
                // lines in place; the writer adds no byte order mark mid-file.
                file.BaseStream.Seek(0, SeekOrigin.End);
                // Fields are joined with commas in the order SaveIt and DeleteIt use to build
                // their match keys.
                string strData = Manufacturer + "," + Model + "," + SerialNum + "," + ExpDate;
                file.WriteLine(strData);
                file.Dispose();
                file = null;
            }

            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckCalibrator);
        }

        private void DeleteIt()
        {
            String strMyPath;

            IFileServices SdCard = DependencyService.Get<IFileServices>();
            string strBasePath = SdCard.ExternalStoragePath;
            strMyPath = strBasePath + "/ZenroTra/";

            IFile file = FileSystem.Current.Public.GetFile(strMyPath + "CalibratorDataNew.txt");
            if (file.Exists == true)
                file.Delete();

            // The key comes from the snapshot, not the current fields, so edits made on the page
            // before deleting still let the old line match. Every line equal to the key is
            // dropped, so duplicates go together.
            string strFindIt = InitManufacturer + "," + InitModel + "," + InitSerialNum + "," + InitExpDate;

            StreamReader reader = new StreamReader(FileSystem.Current.AppData.GetFile(strMyPath + "CalibratorData.txt").OpenRead());
            string strTemp;
            // Encoding.UTF8 writes a 3-byte preamble at the start of the temp file, which is why
            // the copy-back below tests for more than 3 bytes.
            StreamWriter fileTemp = new StreamWriter(FileSystem.Current.AppData.GetFile(strMyPath + "CalibratorDataNew.txt").OpenWrite(), System.Text.Encoding.UTF8);
            int count = 0;
            bool bFirstLine = false;

            while (reader.EndOfStream == false)
            {
                strTemp = reader.ReadLine();
                if (strTemp != strFindIt)
                {
                    if (bFirstLine == true)  //get rid of an appended byte order mark if the first line is deleted
                    {
                        // The line that follows a deleted first line loses a leading U+FEFF, if
                        // it has one, and nothing else.
                        strTemp = strTemp.TrimStart('\uFEFF');
                        bFirstLine = false;
                    }
                    fileTemp.WriteLine(strTemp);
                }
                else
                {
                    // count is the index of the line just read, so 0 means the first line matched.
                    if (count == 0)
                        bFirstLine = true;
                }
                count++;
            }
            reader.Dispose();
            reader = null;
            fileTemp.Dispose();
            fileTemp = null;

            // The original is removed first, so the copy below recreates it from the kept lines.
            file = FileSystem.Current.Public.GetFile(strMyPath + "CalibratorData.txt");
            file.Delete();

            file = FileSystem.Current.Public.GetFile(strMyPath + "CalibratorDataNew.txt");
            // Example: deleting the only record leaves the temp file holding just the 3-byte
            // preamble, so nothing is copied and CalibratorData.txt stays deleted.
            if (file.Length > 3)
                file.CopyTo(strMyPath + "CalibratorData.txt");
            file.Delete();

            UserDialogs.Instance.Alert("Delete successful", "Calibration Management");
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckCalibrator);
        }

        /// <summary>
        /// Writes the fields to the file, then shows the detail page with them.
        /// </summary>
        private void SaveIt()
        {
            String strMyPath = "/ZenroTra/";

            IFileServices SdCard = DependencyService.Get<IFileServices>();
            string strBasePath = SdCard.ExternalStoragePath;

            // Any temp file left from an earlier run is cleared before the rewrite starts.
            IFile file = FileSystem.Current.Public.GetFile(strBasePath + strMyPath + "CalibratorDataNew.txt");
            if (file.Exists == true)
                file.Delete();

            string strFindIt = InitManufacturer + "," + InitModel + "," + InitSerialNum + "," + InitExpDate;
            string strReplaceIt = Manufacturer + "," + Model + "," + SerialNum + "," + ExpDate;
            string strTemp;

            // A new record is appended with no byte order mark, as in CalSaveChoice.
            if (bNewCalibrator == true)
            {
                StreamWriter fileData = new StreamWriter(FileSystem.Current.AppData.GetFile(strBasePath + strMyPath + "CalibratorData.txt").OpenWrite(), new System.Text.UTF8Encoding(false));
                fileData.BaseStream.Seek(0, SeekOrigin.End);
                fileData.WriteLine(strReplaceIt);
                fileData.Dispose();
                fileData = null;
            }
            else
            {
                StreamWriter fileTemp = new StreamWriter(FileSystem.Current.AppData.GetFile(strBasePath + strMyPath + "CalibratorDataNew.txt").OpenWrite(), System.Text.Encoding.UTF8);
                StreamReader reader = new StreamReader(FileSystem.Current.AppData.GetFile(strBasePath + strMyPath + "CalibratorData.txt").OpenRead());
                int count = 0;
                bool bFirstLine = false;

                while (reader.EndOfStream == false)
                {
                    strTemp = reader.ReadLine();
                    // A matching line is replaced by strReplaceIt at the same position. If nothing
                    // matches, the file is rewritten unchanged.
                    if (strTemp != strFindIt)
                    {
                        if (bFirstLine == true)  //get rid of an appended byte order mark if the first line is replaced
                        {
                            strTemp = strTemp.TrimStart('\uFEFF');
                            bFirstLine = false;
                        }
                        fileTemp.WriteLine(strTemp);
                    }
                    else
                    {
                        if (count == 0)
                            bFirstLine = true;
                        fileTemp.WriteLine(strReplaceIt);
                    }
                    count++;
                }
                reader.Dispose();
                reader = null;
                fileTemp.Dispose();
                fileTemp = null;

                file = FileSystem.Current.Public.GetFile(strBasePath + strMyPath + "CalibratorData.txt");
                file.Delete();

                file = FileSystem.Current.Public.GetFile(strBasePath + strMyPath + "CalibratorDataNew.txt");
                // Same preamble test as in DeleteIt; once at least one line has been written, the
                // copy happens.
                if (file.Length > 3)
                    file.CopyTo(strBasePath + strMyPath + "CalibratorData.txt");
                file.Delete();
            }

            // When CalSaveChoice calls this method, its own switch to the list follows straight
            // after this detail-page switch.
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckCalibratorDetail);

            // The detail view model's properties raise no change event when set, so each one is
            // raised here for the detail page's bindings to show the new values.
            CalCheckCalibratorDetailViewModel.Instance.Manufacturer = Manufacturer;
            CalCheckCalibratorDetailViewModel.Instance.Model = Model;
            CalCheckCalibratorDetailViewModel.Instance.SerialNum = SerialNum;
            CalCheckCalibratorDetailViewModel.Instance.ExpDate = ExpDate;
            CalCheckCalibratorDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailViewModel.Instance.Manufacturer);
            CalCheckCalibratorDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailViewModel.Instance.Model);
            CalCheckCalibratorDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailViewModel.Instance.SerialNum);
            CalCheckCalibratorDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailViewModel.Instance.ExpDate);
        }
    }
}
