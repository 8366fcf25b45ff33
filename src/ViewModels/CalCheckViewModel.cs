/*
 * Drives a multi-point calibration check: each visit to the page spreads evenly spaced target
 * values from the stored lower to upper range value, shows the one the user should apply, and asks
 * the device for a PV/AO reading. CalData parses each reading into the PV and AO lines and the
 * formatted target, and the save command appends the raw reading to a shared stream and moves to
 * the next point. After the last point the stream is closed and an As Found / As Left choice leads
 * to the signature page. Bluetooth state and network-activity messages update the connection text
 * and the activity icon.
 */
using System;
using System.Windows.Input;
using Acr.UserDialogs;
using GalaSoft.MvvmLight;
using Xamarin.Forms;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Acr.Settings;
using System.IO;
using DaltaNor.TextResources;
using DaltaNor.Services;
using DaltaNor.Views;
using DaltaNor.Style;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// Active must run before CalData or a save, because it sets the point count, the start value
    /// and the step that both depend on.
    /// </summary>
    public class CalCheckViewModel : BaseMenuPageViewModel
    {
        int _networkActivityImageIndex;
        /// <summary>
        /// Starts out showing the connected text; only BtStateChange changes it, and only to not
        /// connected.
        /// </summary>
        string _connectionStatus = TextResources.TextResource.ConnectedID;
        string _pvReading = string.Empty;
        string _aoReading = string.Empty;
        string _pvaoData = string.Empty;

        public bool bTCPIP = false;
        public bool bUSB = false;
        private static StreamWriter dbFileStream;
        private static Acr.IO.IDirectory _currentDir;
        /// <summary>
        /// _curPoint is 1-based and runs up to _maxPoints; _curValue is the target for the current
        /// point, and strDecPt and units are taken from the latest reading so the target is shown
        /// at the same precision.
        /// </summary>
        int _maxPoints = 0;
        int _curPoint = 0;
        float _step;
        float _curValue;
        string strDecPt;
        string units;
        static string databasePath;
        /// <summary>
        /// Holds the most recently constructed instance, since the constructor overwrites it.
        /// </summary>
        public static CalCheckViewModel Instance;

        public CalCheckViewModel()
        {
            Instance = this;

            this.SaveCommand = new Command(CalPointSave);
            this.QuitCommand = new Command(CalQuit);

            // This subscription lives from construction until a non-connected state arrives, not
            // just while the page is active.
            MessagingCenter.Subscribe<Bluetooth.IBluetoothService, string>(this, "BTStateChange",
                (sender, state) => BtStateChange(state));
        }
        public string Points { get; set; }
        public string Apply { get; set; }

        public string PVReading
        {
            get { return _pvReading; }
        }
        public string AOReading
        {
            get { return _aoReading; }
        }
        public override GridLength MainBodyHeight
        {
            get { return new GridLength(0.88, GridUnitType.Star); }
        }

        public string DeviceName
        {
            get { return string.Format(TextResource.DeviceModelID, App.Hart.DeviceName); }
        }
        public string DD
        {
            get { return string.Format(TextResources.TextResource.DDID, App.Hart.DD); }
        }
        public string Tag
        {
            get { return string.Format(TextResources.TextResource.TagID, App.Hart.Tag); }
        }
        public string BTState
        {
            get { return _connectionStatus; }
        }

        /// <summary>
        /// The frame index cycles 0 to 2 through NetworkActivity, so each image array needs at
        /// least three entries. TCP/IP is checked before USB, and Bluetooth images are used when
        /// neither flag is set.
        /// </summary>
        public ImageSource ActivityImage
        {
            get
            {
				if (bTCPIP)
				{
					return ImageSource.FromFile(ImageResources.TCPIPActivityImage[_networkActivityImageIndex]);
				}
				else if (bUSB)
				{
					return ImageSource.FromFile(ImageResources.USBActivityImage[_networkActivityImageIndex]);
				}
				else return ImageSource.FromFile(ImageResources.ActivityImage[_networkActivityImageIndex]);
			}
        }

        public ICommand SaveCommand { get; private set; }

        public ICommand QuitCommand { get; private set; }

        public override void Active()
        {
            Apply = string.Empty;
            _pvReading = string.Empty;
            _aoReading = string.Empty;
            _pvaoData = string.Empty;
            Points = string.Empty;

            // The fields behind PVReading and AOReading are cleared directly, so the bindings only
            // refresh when these notifications are raised.
            this.RaisePropertyChanged(() => this.Apply);
            this.RaisePropertyChanged(() => this.PVReading);
            this.RaisePropertyChanged(() => this.AOReading);
            this.RaisePropertyChanged(() => this.Points);

			// The USB modem type selects the USB activity images.
			byte bModem = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
			if (bModem == (byte)ModemTypes.USB)bUSB = true;
			else bUSB = false;

			string strP = Settings.Current.Get<string>("NumPoints", null);
            _maxPoints = Convert.ToInt32(strP);
            _curPoint = 1;
            Points = TextResource.CalCheckPage_PointID + _curPoint.ToString() + TextResource.CalCheckPage_OfID + strP;
            this.RaisePropertyChanged(() => this.Points);

            // Only the text before the first space of LRV and URV is used, parsed with en-US so
            // the decimal separator is a period. For example, LRV "0 mA", URV "100 mA" and 5
            // points give a start of 0 and a step of 25, which yields targets 0, 25, 50, 75 and
            // 100.
            string strLRV = Settings.Current.Get<string>("LRV", null);
            string strURV = Settings.Current.Get<string>("URV", null);
            int n;
            n = strLRV.IndexOf(' ');
            strLRV = strLRV.Substring(0, n);
            n = strURV.IndexOf(' ');
            strURV = strURV.Substring(0, n);
            var nci = new System.Globalization.CultureInfo("en-US");
            _curValue = Convert.ToSingle(strLRV, nci);
            _step = (Convert.ToSingle(strURV, nci) - _curValue) / (_maxPoints - 1);

            this.RaisePropertyChanged(() => this.BTState);

            MessagingCenter.Subscribe<Hart>(this, "NetworkActivity", (sender) => NetworkActivity());

            // The PV/AO read is started on a background task so Active returns without waiting for
            // the device.
            Task.Run(() => DeviceExplorerViewModel.MenuControl.Command(HartCmds.Read_PVAO));
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            MessagingCenter.Unsubscribe<Hart>(this, "NetworkActivity");
        }

        /// <summary>
        /// Parses one reading. PV is the text from index 3 up to two characters before "AO", and AO
        /// is the text from three characters after "AO" to the end. Units run from the first space
        /// to just before "AO", so the first space is assumed to follow the PV number.
        /// </summary>
        public void CalData(string str)
        {
            _pvaoData = str;
            
            string substr;
            int nUnitIndex, nDecIndex;
            

            int i = str.IndexOf("AO");
            _pvReading = "PV = " + str.Substring(3, i - 4);
            _aoReading = "AO = " + str.Substring(i + 3);

            nUnitIndex = str.IndexOf(' ');
            units = str.Substring(nUnitIndex, i - nUnitIndex - 1);
            nDecIndex = str.IndexOf('.');
            // A period that appears only after "AO" belongs to the AO value, so the PV is treated
            // as having no decimals.
            if (nDecIndex > i) nDecIndex = -1;
            if (nDecIndex == -1)
                strDecPt = "0";
            else
            {
                // This counts the digits between the period and the first space. For example,
                // ".345" gives a length of 3 and the format "0.000"; more than six digits is
                // capped at six.
                substr = str.Substring(nDecIndex, nUnitIndex - nDecIndex);
                int len = substr.Length - 1;
                switch (len)
                {
                    case 0:
                        strDecPt = "0";
                        break;
                    case 1:
                        strDecPt = "0.0";
                        break;
                    case 2:
                        strDecPt = "0.00";
                        break;
                    case 3:
                        strDecPt = "0.000";
                        break;
                    case 4:
                        strDecPt = "0.0000";
                        break;
                    case 5:
                        strDecPt = "0.00000";
                        break;
                    case 6:
                        strDecPt = "0.000000";
                        break;
                    default:
                        strDecPt = "0.000000";
                        break;
                }
            }
            // The target is shown at the PV's precision; a step of 25 with format "0.000" displays
            // as "25.000".
            Apply = TextResource.CalCheckPage_ApplyID + _curValue.ToString(strDecPt) + units;
            this.RaisePropertyChanged(() => this.Apply);
            this.RaisePropertyChanged(() => this.PVReading);
            this.RaisePropertyChanged(() => this.AOReading);
        }

        void CalQuit()
        {
            DeviceExplorerViewModel.MenuControl.Command(HartCmds.Read_Dynamic);
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckList);
        }

        /// <summary>
        /// A save is refused until a reading has arrived. Each save writes the raw reading as one
        /// line and flushes it, so saved points are not lost if the check is abandoned part-way.
        /// </summary>
        void CalPointSave()
        {
            dbFileStream = ConfigureService.dbFileStream;
            if (_pvaoData == "")
            {
                UserDialogs.Instance.Alert("Not ready to save", "CalCheck");
                return;
            }
            dbFileStream.WriteLine(_pvaoData);
            dbFileStream.Flush();
            _curPoint++;
            if (_curPoint > _maxPoints)  // All points done. Exit.
            {
                DeviceExplorerViewModel.MenuControl.Command(HartCmds.Read_Dynamic);
                dbFileStream.Dispose();
                // OK maps to As Left and Cancel to As Found, and CalChoice receives true for OK.
                UserDialogs.Instance.Confirm(new ConfirmConfig()
                {
                    Title = TextResources.TextResource.CalCheckPage_CalibrationTypeID,
                    CancelText = TextResources.TextResource.CalCheckPage_AsFoundID,
                    OkText = TextResources.TextResource.CalCheckPage_AsLeftID,
                    Message = string.Format(TextResource.CalCheckPage_WhatTypeID, TextResource.CalCheckPage_CalCheckID),
                    OnAction = CalChoice
                });
            }
            else
            {
                // The target only advances after a point is saved, so the next displayed Apply
                // value is the next evenly spaced step.
                _curValue = _curValue + _step;
                Points = TextResource.CalCheckPage_PointID + _curPoint.ToString() + TextResource.CalCheckPage_OfID + _maxPoints;
                this.RaisePropertyChanged(() => this.Points);
            }
        }
        void CalChoice(bool exit)
        {
            string txt;
            if (exit)
                txt = TextResources.TextResource.CalCheckPage_LeftID;
            else
                txt = TextResources.TextResource.CalCheckPage_FoundID;

            // The signature page is selected first and the As Found / As Left text is set on its
            // view model immediately after.
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Signature);
            SignatureViewModel.Instance.asFound = txt;
        }

        private void BtStateChange(string state)
        {
            System.Diagnostics.Debug.WriteLine("BtStateChange: " + state);
            // Any state other than exactly "Connected" counts as a disconnect. It drops the device
            // object and unsubscribes, so this instance ignores later state changes, and it moves
            // away from the device explorer if that page is showing.
            if (state != "Connected")
            {
                _connectionStatus = TextResource.NotConnectedID;
                App.Hart.Service.KillDeviceObject();
                MessagingCenter.Unsubscribe<Bluetooth.IBluetoothService, string>(this, "BTStateChange");
                HomePage.Instance.DeleteDetailPage(HomePage.MenuPages.DeviceExplorer);
                if (HomePage.Instance.SelectedPage == HomePage.MenuPages.DeviceExplorer)
                    HomePage.Instance.SetDetailPage(HomePage.MenuPages.BluetoothDevices);
            }

            this.RaisePropertyChanged(() => this.BTState);
        }

        void NetworkActivity()
        {
            // Each activity message advances the icon frame, wrapping 0, 1, 2, 0 to animate it.
            _networkActivityImageIndex++;
            if (_networkActivityImageIndex > 2)
                _networkActivityImageIndex = 0;
            this.RaisePropertyChanged(() => this.ActivityImage);
        }
    }
}
