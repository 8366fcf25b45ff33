/*
 * Shows one saved calibration check and lets the user open it or delete it. Its display fields are
 * plain settable properties that raise no change notifications of their own. ViewCal hands those
 * fields to the view page's shared instance. DeleteCal removes the check's text and PDF files and
 * rewrites the index file without the check's line. The back-button subscription made in Active is
 * dropped by Inactive, Return and ViewCal.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using GalaSoft.MvvmLight;
using Acr.UserDialogs;
using TextResource = DaltaNor.TextResources.TextResource;
using DaltaNor.Style;
using DaltaNor.Views;

namespace DaltaNor.ViewModels
{
    public class CalCheckDetailViewModel : BaseMenuPageViewModel
    {

        /// <summary>
        /// Holds the most recently constructed instance, so other code can reach it.
        /// </summary>
        public static CalCheckDetailViewModel Instance;

        public string Tag { get; set; } = string.Empty;
        public string LongTag { get; set; } = string.Empty;
        public string DeviceType { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        public string FileName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string CurrentCal { get; set; } = string.Empty;
        public string AsFoundLeft { get; set; } = string.Empty;
        public string Signature { get; set; } = string.Empty;
        /// <summary>
        /// Reads the app's connection state each time it is evaluated; Active raises a change for
        /// it so the binding reads it again.
        /// </summary>
        public bool ButtonEnabled { get { return App.ConnectionState; } }
        public Color ButtonTextColor { get { return ButtonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText; } }

        private bool _locate;

        public override GridLength MainBodyHeight
        {
            get { return new GridLength(0.8, GridUnitType.Star); }
        }
        /// <summary>
        /// Star fractions summing to 1.000 on each idiom: tablet 0.05+0.3+0.01+0.58+0.01+0.05,
        /// phone 0.03+0.27+0.0005+0.649+0.0005+0.03.
        /// </summary>
        public GridLength Width1
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.05, GridUnitType.Star);
                else
                    return new GridLength(0.03, GridUnitType.Star);
            }
        }
        public GridLength Width2
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.3, GridUnitType.Star);
                else
                    return new GridLength(0.27, GridUnitType.Star);
            }
        }
        public GridLength Width3
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.01, GridUnitType.Star);
                else
                    return new GridLength(0.0005, GridUnitType.Star);
            }
        }
        public GridLength Width4
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    //Width1 + Width2 + Width3 + Width4 + Width5 + Width6 = 1.000;
                    return new GridLength(0.58, GridUnitType.Star);
                else
                    return new GridLength(0.649, GridUnitType.Star);

            }
        }
        public GridLength Width5
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.01, GridUnitType.Star);
                else
                    return new GridLength(0.0005, GridUnitType.Star);
            }
        }
        public GridLength Width6
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.05, GridUnitType.Star);
                else
                    return new GridLength(0.03, GridUnitType.Star);
            }
        }

        public ICommand BackCommand { get; private set; }
        public ICommand ViewCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }

        public CalCheckDetailViewModel()
        {
            Instance = this;

            BackCommand = new Command(Return);
            ViewCommand = new Command(ViewCal);
            DeleteCommand = new Command(DeleteCal);
        }

        public override void Active()
        {
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Return());
            RaisePropertyChanged(() => ButtonEnabled);
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        private void Return()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckList);
        }

        /// <summary>
        /// Navigates first, then copies this check's file name, type label, signature and date onto
        /// the view page's shared instance. Update is called last, so it works from the new values.
        /// </summary>
        private void ViewCal()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckView);
            CalCheckViewViewModel.Instance.CalRecordFileName = FileName;
            CalCheckViewViewModel.Instance.AsFoundAsLeft = "Calibration Type: " + AsFoundLeft;
            CalCheckViewViewModel.Instance.bCreatePDF = false;
            CalCheckViewViewModel.Instance.Signature = Signature;
            CalCheckViewViewModel.Instance.SignatureDate = Date;
            CalCheckViewViewModel.Instance.Update();
        }

        private void DeleteCal()
        {
            string calDataFolder;
            // Taken before FileName gains its path prefix below, so index lines are matched
            // against the bare name.
            string filetodelete = FileName;

            DependencyObjects.IFileServices fileServices = DependencyService.Get<DependencyObjects.IFileServices>();
            string strBasePath = fileServices.ExternalStoragePath;
            calDataFolder = strBasePath + "/ZenroTra/";


            // Any leftover temporary index from an earlier run is removed before it is written
            // again below.
            var tempfile = Acr.IO.FileSystem.Current.Public.GetFile(calDataFolder + "CalibrationDataNew.txt");
            if (tempfile.Exists) tempfile.Delete();

            string locationstr = strBasePath + StringResources.DocumentDeviceDirectory;
            // Prefixes a bare name with the storage root and the device directory; this changes
            // the FileName property itself.
            if (!FileName.Contains(strBasePath)) FileName = locationstr + FileName;
            tempfile = Acr.IO.FileSystem.Current.Public.GetFile(FileName + ".txt");
            if (tempfile.Exists) tempfile.Delete();
            tempfile = Acr.IO.FileSystem.Current.Public.GetFile(FileName + ".pdf");
            if (tempfile.Exists) tempfile.Delete();

            //modify the calibration data file to remove the reference to the deleted file
            var f = Acr.IO.FileSystem.Current.AppData.GetFile(calDataFolder + "CalibrationData.txt");
            System.IO.StreamReader oldfile = new System.IO.StreamReader(f.OpenRead());

            var f2 = Acr.IO.FileSystem.Current.AppData.GetFile(calDataFolder + "CalibrationDataNew.txt");
            System.IO.StreamWriter newfile = new System.IO.StreamWriter(f2.OpenWrite(), System.Text.Encoding.UTF8);

            string line;
            int i = 0;
            // Set only when the very first line (i == 0) is the one removed. The next kept line
            // then loses its first character, so "Xabc" is written as "abc".
            bool firstline = false;

            while (!oldfile.EndOfStream)
            {
                line = oldfile.ReadLine();
                // Only the line whose file field is this name goes, not other checks whose names
                // contain it.
                if (!line.Contains("," + filetodelete + ","))
                {
                    if (firstline)
                    {
                        line = line.Substring(1);
                        firstline = false;
                    }
                    newfile.WriteLine(line);
                }
                else
                {
                    if (i == 0) firstline = true;
                }
                i++;
            }
            // Both streams are closed before the index files are deleted and copied below.
            oldfile.Dispose();
            oldfile = null;
            newfile.Dispose();
            newfile = null;

            var f3 = Acr.IO.FileSystem.Current.Public.GetFile(calDataFolder + "CalibrationData.txt");
            f3.Delete();

            Acr.IO.IFile tempFile1 = Acr.IO.FileSystem.Current.Public.GetFile(calDataFolder + "CalibrationDataNew.txt");
            // The new index replaces the old one only if it is longer than 3 bytes; otherwise no
            // index file is left at all.
            if (tempFile1.Length > 3) tempFile1.CopyTo(calDataFolder + "CalibrationData.txt");
            tempFile1.Delete();

            UserDialogs.Instance.Alert("Delete successful", "Calibration Management");

            // Returns to the list after the confirmation alert.
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckList);
        }
    }
}
