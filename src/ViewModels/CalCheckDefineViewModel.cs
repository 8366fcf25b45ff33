/*
 * Prepares a new calibration check for the connected device. On activation it asks the device
 * engine for its calibration variables and blocks until another thread flags them ready or five
 * seconds pass. It then fills the form from saved settings and from the variable list. The
 * parallel label, unit and id arrays share one index, which the picker sets through SelectedPV and
 * which later picks the id passed as the storage path. CalDataRange parses a range string into URV
 * and LRV, and creating the check saves the form to settings, possibly after an overwrite prompt.
 * The back-button subscription made in Active is dropped by Inactive, Return and the two
 * calibrator commands.
 */
using System;
using System.Windows.Input;
using Xamarin.Forms;
using GalaSoft.MvvmLight;
using System.Threading.Tasks;
using Acr.UserDialogs;
using TextResource = DaltaNor.TextResources.TextResource;
using DaltaNor.Style;
using Xfinium.Pdf;
using System.Linq;
using Acr.Settings;
using Version.Plugin;
using Acr.DeviceInfo;
using DaltaNor.Views;

namespace DaltaNor.ViewModels
{
    public class CalCheckDefineViewModel : BaseMenuPageViewModel
    {

        /// <summary>
        /// Holds the most recently constructed instance, so other code can reach the live page
        /// model without a reference to it.
        /// </summary>
        public static CalCheckDefineViewModel Instance;
        /// <summary>
        /// Set by other code, on the engine's thread, once the device has supplied the calibration
        /// variables; Active waits on it, reading it afresh each time.
        /// </summary>
        public volatile bool CalVarsDone = false;

        /// <summary>
        /// Parallel arrays with room for 100 calibration variables: slot k of each holds the id,
        /// label and units from the same entry, and _pvIndex selects one slot across all three.
        /// </summary>
        private string[] _pvLabels;
        private string[] _pvUnits;
        private ulong[] _pvID;
        private byte _pvIndex;

        /// <summary>
        /// Path without an extension, built in Active from the device directory, tag, date and
        /// time; CreateCal prefixes the storage root and appends ".txt".
        /// </summary>
        public string FileLocation { get; set; } = string.Empty;
        /// <summary>
        /// Tablets get the long label, and every other idiom gets the short one.
        /// </summary>
        public string PointsText
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return TextResource.CalCheckDefine_NumPointsID;
                else
                    return TextResource.CalCheckDefine_NumPointsShortID;
            }
        }

        public string Tech { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string URV { get; set; } = string.Empty;
        public string LRV { get; set; } = string.Empty;
        public string NumPoints { get; set; } = string.Empty;

        /// <summary>
        /// Maps between the label shown in the picker and _pvIndex. The setter ignores null, and a
        /// label must be one already loaded, because the index is found by value; with duplicate
        /// labels the first match wins.
        /// </summary>
        public string SelectedPV
        {
            get
            {
                return _pvLabels[_pvIndex];
            }
            set
            {
                if (value == null) return;
                _pvIndex = (byte)_pvLabels.ToList().IndexOf(value);
                RaisePropertyChanged(() => SelectedPV);
            }
        }
        public string CurrentCalibrator { get; set; } = string.Empty;
        public string Units { get; set; } = string.Empty;
        public override GridLength MainBodyHeight
        {
            get { return new GridLength(0.8, GridUnitType.Star); }
        }
        /// <summary>
        /// The six column widths are star fractions summing to 1.000 on each idiom: tablet
        /// 0.05+0.3+0.01+0.58+0.01+0.05, phone 0.03+0.35+0.0005+0.589+0.0005+0.03, so changing one
        /// needs a matching change in another to keep the total.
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
                    return new GridLength(0.35, GridUnitType.Star);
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
                    return new GridLength(0.589, GridUnitType.Star);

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

        public ICommand CalCommand { get; private set; }
        public ICommand PVCommand { get; private set; }
        public ICommand CalSetupCommand { get; private set; }
        public ICommand CalibratorCommand { get; private set; }
        public ICommand BackCommand { get; private set; }

        /// <summary>
        /// Registers this object as Instance and sizes the variable arrays before any command or
        /// activation can use them.
        /// </summary>
        public CalCheckDefineViewModel()
        {
            Instance = this;

            _pvLabels = new string[100];
            _pvUnits = new string[100];
            _pvID = new ulong[100];
            _pvIndex = 0;

            CalCommand = new Command(CreateCal);
            CalSetupCommand = new Command(CalibratorSetup);
            CalibratorCommand = new Command(CalCheckCalibrator);
            BackCommand = new Command(Return);
        }

        public override void Active()
        {
            // Cleared before the request, so a flag left true from an earlier visit cannot end the
            // wait at once.
            CalVarsDone = false;
            // Sends the request on a worker thread, so the wait loop below runs while the request
            // is in progress.
            Task.Run(() => DeviceExplorerViewModel.MenuControl.Command(18));
            int i = 0;
            // This waits on the calling thread for up to five seconds, checking every 10 ms.
            while (!CalVarsDone)
            {
                i++;
                // After 500 passes of 10 ms each the wait gives up. i reaches 500 only through
                // this break, so the test below separates a timeout from success.
                if (i == 500)
                {
                    break;
                }
                System.Threading.Thread.Sleep(10);
            }
            if (i == 500)
            {
                // On timeout the user is warned and sent back to the check list, and nothing in
                // the form is filled or subscribed.
                UserDialogs.Instance.Alert(TextResource.CalCheckDefine_ProbDevConnectID, TextResource.CalCheckListPage_CalCheckErrorID);
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckList);
            }
            else
            {
                DateTime now = DateTime.Now;

                // Zero-padded year-month-day and hour-minute-second; for example 9:05:07 gives
                // "090507", so FileLocation ends in "_" + date + "_090507" and names sort by time.
                string strDate = string.Format("{0:0000}{1:00}{2:00}", now.Year, now.Month, now.Day);
                string strTime = string.Format("{0:00}{1:00}{2:00}", now.Hour, now.Minute, now.Second);
                // Saved values replace the fields only when present. A missing NumPoints falls
                // back to "3", while a missing Tech, Notes or calibrator keeps the current value.
                if (Settings.Current.Contains("Tech")) Tech = Settings.Current.Get<string>("Tech");
                if (Settings.Current.Contains("Notes")) Notes = Settings.Current.Get<string>("Notes");
                if (Settings.Current.Contains("NumPoints")) NumPoints = Settings.Current.Get<string>("NumPoints");
                else NumPoints = "3";
                if (Settings.Current.Contains("CurrentCalibrator")) CurrentCalibrator = Settings.Current.Get<string>("CurrentCalibrator");

                FileLocation = StringResources.DocumentDeviceDirectory + App.Hart.Tag + "_" + strDate + "_" + strTime;
                RaisePropertyChanged(() => FileLocation);

                // Each entry is "id,label,units".
                for (int k = 0; k < App.Hart._strCalVarEntry.Count; k++)
                {
                    // The arrays hold 100 slots, so the entry list must not be longer; with fewer
                    // entries the remaining slots keep whatever they held before.
                    string[] entry = App.Hart._strCalVarEntry[k].Split(',');
                    _pvID[k] = Convert.ToUInt64(entry[0]);
                    _pvLabels[k] = entry[1];
                    _pvUnits[k] = entry[2];
                }
                // _pvIndex is not reset here, so the selection from a previous visit carries over
                // and picks the matching units.
                Units = _pvUnits[_pvIndex];

                // Subscribed only on the success path, so a timed-out activation leaves no
                // back-button handler behind.
                MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Return());

                RaisePropertyChanged(() => SelectedPV);
                RaisePropertyChanged(() => Units);

                RaisePropertyChanged(() => Tech);
                RaisePropertyChanged(() => Notes);
                RaisePropertyChanged(() => NumPoints);
                RaisePropertyChanged(() => CurrentCalibrator);
            }
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        /// <summary>
        /// Expects a four-character prefix before the upper value and ",LRV&gt;" before the lower
        /// one. For "URV&gt;100.0,LRV&gt;0.0" the marker sits at index 9, so URV is the 5
        /// characters from index 4, "100.0", and LRV is everything from index 14, "0.0". Without
        /// the marker IndexOf returns -1 and Substring throws.
        /// </summary>
        public void CalDataRange(string str)
        {
            int commaindex = str.IndexOf(",LRV>");
            URV = str.Substring(4, commaindex - 4);
            URV = URV.Trim();

            LRV = str.Substring(commaindex + 5);
            LRV = LRV.Trim();

            RaisePropertyChanged(() => URV);
            RaisePropertyChanged(() => LRV);
        }

        /// <summary>
        /// Unsubscribes before navigating, so this page no longer reacts to back presses once it
        /// has been left.
        /// </summary>
        private void Return()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckList);
        }

        /// <summary>
        /// Looks for an existing text file at the full path and, if one is found, asks before
        /// overwriting. ExitConfirm decides in both cases and receives true straight away when
        /// there is no file.
        /// </summary>
        private void CreateCal()
        {
            DependencyObjects.IFileServices fileServices = DependencyService.Get<DependencyObjects.IFileServices>();
            string strBasePath = fileServices.ExternalStoragePath;
            string locationstr = strBasePath + FileLocation + ".txt";

            if (Acr.IO.FileSystem.Current.AppData.FileExists(locationstr))
            {
                ConfirmConfig confirmConfig = new ConfirmConfig
                {
                    Title = TextResource.FileOverwriteID,
                    CancelText = TextResource.NoID,
                    OkText = TextResource.YesID,
                    Message = TextResource.FileExistID,
                    OnAction = (exit) =>
                    {
                        ExitConfirm(exit);
                    }
                };
                UserDialogs.Instance.Confirm(confirmConfig);
            }
            else
            {
                ExitConfirm(true);
            }
        }

        /// <summary>
        /// Persists the form so Active can restore it on the next visit; CurrentCalibrator is not
        /// written here.
        /// </summary>
        private void SaveCalInfo()
        {
            Settings.Current.Set<string>("CalFileLocation", FileLocation);
            Settings.Current.Set<string>("Tech", Tech);
            Settings.Current.Set<string>("Notes", Notes);
            Settings.Current.Set<string>("URV", URV);
            Settings.Current.Set<string>("LRV", LRV);
            Settings.Current.Set<string>("NumPoints", NumPoints);
        }

        /// <summary>
        /// Does nothing when the user declines. Otherwise it saves the form, passes the selected
        /// variable's id with a "#" prefix as the storage path (id 42 gives "#42"), and opens the
        /// check page.
        /// </summary>
        private void ExitConfirm(bool exit)
        {
            if (exit)
            {
                SaveCalInfo();
                App.Hart.Service.SetStoragePath("#" + _pvID[_pvIndex].ToString());
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheck);
            }
        }

        /// <summary>
        /// Both calibrator commands drop the back-button subscription before leaving for their
        /// pages.
        /// </summary>
        private void CalibratorSetup()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Calibrator);
        }

        private void CalCheckCalibrator()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckCalibrator);
        }
    }
}
