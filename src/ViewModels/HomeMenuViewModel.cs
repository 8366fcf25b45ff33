/*
 * Drives the home flyout menu. Each navigation command switches HomePage's detail page and then
 * calls Update. Update rereads the saved modem type and raises change notifications, so each icon
 * property picks its highlighted or plain image from HomePage's selected page. The static Instance
 * is set in the constructor, and NewDeviceConfirm and the base menu command reach the menu through
 * it, so one must be built before they run. Whether Document can be used, and the matching text
 * colour, depend on DeviceExplorerViewModel.Instance. Exit and New Device go through confirm
 * dialogs, and the column widths change with the device idiom.
 */
#region Using Directives

using System.Windows.Input;
using Xamarin.Forms;
using GalaSoft.MvvmLight;
using DaltaNor.DependencyObjects;
using DaltaNor.Style;
using DaltaNor.Licensing;
using DaltaNor.TextResources;
using DaltaNor.Views;
using Acr.Settings;

using Rg.Plugins.Popup.Extensions;

using Acr.UserDialogs;

#endregion

namespace DaltaNor.ViewModels
{
    public class HomeMenuViewModel : ViewModelBase
    {
        #region Variables

        /// <summary>
        /// Holds the most recently constructed instance, and stays null until a HomeMenuViewModel
        /// is first created.
        /// </summary>
        public static HomeMenuViewModel Instance = null;

        public string MenuTitle { get; set; } = string.Empty;
        private static ILicenseManager _licenseManager = null;

        /// <summary>
        /// _deviceType and _bUSB are written only by Update; before the first Update they are empty
        /// and false, so the Bluetooth branch is used.
        /// </summary>
        private string _deviceType= string.Empty;
        private string status = string.Empty;
        private bool _bUSB = false;

        #endregion

        #region Constructors
 
        public HomeMenuViewModel()
        {
            // Assigned first so that static handlers and other view models can reach this menu
            // through Instance.
            Instance = this;

            // Some handlers take an object parameter and others take none; Command accepts both an
            // Action and an Action<object>.
            NewDeviceCommand = new Command(NewDevice);
            BluetoothDevicesCommand = new Command(BluetoothDevices);
            DeviceExplorerCommand = new Command(DeviceExplorer);
            DDLibraryCommand = new Command(DDLibrary);
            SettingsCommand = new Command(Settings);
            DocumentCommand = new Command(Document);
            DownloadCommand = new Command(Download);
            CalCheckCommand = new Command(CalCheck);
            LicensingCommand = new Command(Licensing);
            AboutCommand = new Command(About);
            ExitCommand = new Command(Exit);
            // GlobalInstance returns the one shared implementation rather than a new object on
            // each Get.
            _licenseManager = DependencyService.Get<ILicenseManager>(DependencyFetchTarget.GlobalInstance);
            // Falls back to an empty string if the resource lookup yields null.
            MenuTitle = StringResources.Licensing??"";

        }
 
        #endregion
 
        #region Properties
 
        public string DeviceType
        {
            get { return _deviceType; }
        }
 
        public ImageSource BluetoothImage
        {
            get
            {
                // Each image array holds the highlighted image at index 0 and the plain one at
                // index 1. For example, with a USB modem and the USBDevices page selected, the
                // result is USBImage[0].
                if (_bUSB)
                {
                    if (HomePage.Instance.SelectedPage == HomePage.MenuPages.USBDevices)
                        return ImageSource.FromFile(ImageResources.USBImage[0]);
                    else
                        return ImageSource.FromFile(ImageResources.USBImage[1]);
                }
                else
                {
                    if (HomePage.Instance.SelectedPage == HomePage.MenuPages.BluetoothDevices)
                        return ImageSource.FromFile(ImageResources.BTImage[0]);
                    else
                        return ImageSource.FromFile(ImageResources.BTImage[1]);
                }
            }
        } 
 
        public ImageSource ExplorerImage
        {
            get
            {
                if (HomePage.Instance.SelectedPage == HomePage.MenuPages.DeviceExplorer)
                    return ImageSource.FromFile(ImageResources.DeviceExplorerImage[0]);
                else
                    return ImageSource.FromFile(ImageResources.DeviceExplorerImage[1]);
            }
        } 
 
        public ImageSource LibraryImage
        {
            get
            {
                // The library icon stays highlighted on all three library-related pages, not just
                // the library list.
                if (HomePage.Instance.SelectedPage == HomePage.MenuPages.DDLibrary || 
                    HomePage.Instance.SelectedPage == HomePage.MenuPages.DDFileSelect ||
                    HomePage.Instance.SelectedPage == HomePage.MenuPages.DDFileShow )
                    return ImageSource.FromFile(ImageResources.DDImage[0]);
                else
                    return ImageSource.FromFile(ImageResources.DDImage[1]);
            }
        } 
 
        public ImageSource SettingsImage
        {
            get
            {
                if (HomePage.Instance.SelectedPage == HomePage.MenuPages.Settings)
                    return ImageSource.FromFile(ImageResources.SettingsImage[0]);
                else
                    return ImageSource.FromFile( ImageResources.SettingsImage[1]);
            }
        } 
 
        public ImageSource DocumentImage
        {
            get
            {
                if (HomePage.Instance.SelectedPage == HomePage.MenuPages.Document)
                    return ImageSource.FromFile(ImageResources.DocumentImage[0]);
                else
                    return ImageSource.FromFile(ImageResources.DocumentImage[1]);
            }
        }
 
        public ImageSource CalCheckImage
        {
            get
            {
                if (HomePage.Instance.SelectedPage == HomePage.MenuPages.CalCheckList)
                    return ImageSource.FromFile(ImageResources.CalCheckImage[0]);
                else
                    return ImageSource.FromFile(ImageResources.CalCheckImage[1]);
            }
        }
 
        public ImageSource DownloadImage
        {
            get
            {
                // Highlighted for both the list page and its detail page.
                if (HomePage.Instance.SelectedPage == HomePage.MenuPages.ConfigList || HomePage.Instance.SelectedPage == HomePage.MenuPages.ConfigDetail)
                    return ImageSource.FromFile(ImageResources.DownloadImage[0]);
                else
                    return ImageSource.FromFile(ImageResources.DownloadImage[1]);
            }
        }
 
        public ImageSource LicensingImage
        {
            get
            {
                // The Purchase page also highlights the licensing icon.
                if (HomePage.Instance.SelectedPage == HomePage.MenuPages.Licensing || HomePage.Instance.SelectedPage == HomePage.MenuPages.Purchase)
                    return ImageSource.FromFile(ImageResources.LicensingImage[0]);
                else
                    return ImageSource.FromFile(ImageResources.LicensingImage[1]);
            }
        }
 
        public ImageSource AboutImage
        {
            get
            {
                if (HomePage.Instance.SelectedPage == HomePage.MenuPages.About)
                    return ImageSource.FromFile(ImageResources.AboutImage[0]);
                else
                    return ImageSource.FromFile(ImageResources.AboutImage[1]);
            }
        } 
 
        public Color ExplorerTextColor
        {
            get
            {
                // Uses the same check that gates the Document command, so the text shows as
                // disabled exactly when tapping Document does nothing.
                if (ReadyToDocument())
                {
                    return ColorResources.MenuText;
                }
                return ColorResources.MenuDisabledText;
            }
        }
 
        /// <summary>
        /// Constant, which is why Update never raises a change for it.
        /// </summary>
        public Color LicenseTextColor => ColorResources.MenuText;

        /// <summary>
        /// Read live from App.ConnectionState, but bindings see a new value only when Update raises
        /// ExplorerEnabled.
        /// </summary>
        public bool ExplorerEnabled => App.ConnectionState;

        /// <summary>
        /// The four widths sum to 1.0 in both cases: tablet 0.1 + 0.15 + 0.65 + 0.1 and phone 0.05
        /// + 0.13 + 0.8 + 0.02. The third column gets most of the row on phones.
        /// </summary>
        public GridLength Width1
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    return new GridLength(.1, GridUnitType.Star);
                }
                else
                {
                    return new GridLength(.05, GridUnitType.Star);
                }
            }
        }

        public GridLength Width2
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    return new GridLength(.15, GridUnitType.Star);
                }
                else
                {
                    return new GridLength(.13, GridUnitType.Star);
                }
            }
        }

        public GridLength Width3
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    return new GridLength(.65, GridUnitType.Star);
                }
                else
                {
                    return new GridLength(.8, GridUnitType.Star);
                }
            }
        }

        public GridLength Width4
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                {
                    return new GridLength(.1, GridUnitType.Star);
                }
                else
                {
                    return new GridLength(.02, GridUnitType.Star);
                }
            }
        }

        #endregion

        #region  Commands
 
        public ICommand NewDeviceCommand { get; private set; }
        public ICommand BluetoothDevicesCommand { get; private set; }
        public ICommand DeviceExplorerCommand { get; private set; }
        public ICommand DDLibraryCommand { get; private set; }
        public ICommand SettingsCommand { get; private set; }
        public ICommand DocumentCommand { get; private set; }
        public ICommand DownloadCommand { get; private set; }
        public ICommand CalCheckCommand { get; private set; }
        public ICommand LicensingCommand { get; private set; }
        public ICommand AboutCommand { get; private set; }
        public ICommand ExitCommand { get; private set; }
 
        #endregion

        #region  Methods
 
        public void Update()
        {
            // Defaults to MODEM_BLUETOOTH when nothing is saved under ModemTypeID.
            byte deviceType = Acr.Settings.Settings.Current.Get(CommonResource.ModemTypeID, CommonResource.MODEM_BLUETOOTH);
  
            // Only an exact MODEM_USB value selects USB; any other stored value is treated as
            // Bluetooth.
            if (deviceType == CommonResource.MODEM_USB)
            {
                _deviceType = TextResource.Menu_USBDevicesID;
                _bUSB = true;
            }
            else
            {
                _deviceType = TextResource.Menu_BTDevicesID;
                _bUSB = false;
            }
            // Every image and colour getter computes its value on each read from HomePage and
            // device state. Without these notifications, bound views would keep stale icons after
            // a page switch.
            RaisePropertyChanged(() => BluetoothImage);
            RaisePropertyChanged(() => ExplorerImage);
            RaisePropertyChanged(() => LibraryImage);
            RaisePropertyChanged(() => SettingsImage);
            RaisePropertyChanged(() => DocumentImage);
            RaisePropertyChanged(() => DownloadImage);
            RaisePropertyChanged(() => CalCheckImage);

            RaisePropertyChanged(() => DeviceType);
            RaisePropertyChanged(() => LicensingImage);
            RaisePropertyChanged(() => AboutImage);
            RaisePropertyChanged(() => ExplorerTextColor);
            RaisePropertyChanged(() => ExplorerEnabled);
        }
 
        private bool ReadyToDocument()
        {
            // Returns false until a DeviceExplorerViewModel exists, so Document stays disabled
            // before the explorer has been created.
            if (DeviceExplorerViewModel.Instance != null)
                return DeviceExplorerViewModel.Instance.DisplayDocumentDevice; 
            return false;
        }
 
        private void BluetoothDevices(object obj)
        {
            // The page is chosen from _bUSB as set by the last Update, not from a fresh read of
            // the saved modem type.
            if (_bUSB)
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.USBDevices);
            else
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.BluetoothDevices);
            // Each navigation handler calls Update after SetDetailPage, so the icons are
            // recomputed against the page just selected.
            Update();
        }
 
        private void DeviceExplorer(object obj)
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
            Update();
        }
 
        private void DDLibrary(object obj)
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDLibrary);
            Update();
        }
 
        private void Settings(object obj)
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Settings);
            Update();
        }
 
        private void Document()
        {
            // When not ready, neither the page nor the icons change.
            if (ReadyToDocument())
            {
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.Document);
                Update();
            }
        }
 
        private void Download()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.ConfigList);
            Update();
        }
 
        private void CalCheck()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckList);
            Update();
        }
 
        private void Licensing()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.Licensing);
            Update();
        }
 
        private void About(object obj)
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.About);
            Update();
        }

        private static void Exit()
        {
            // Title and message are format strings filled with the app name; OnAction receives
            // true when the OK (Yes) button is chosen.
            ConfirmConfig config = new ConfirmConfig
            {
                Title= string.Format(TextResource.ExitAppID,StringResources.Name),
                CancelText=TextResource.NoID,
                OkText=TextResource.YesID,
                Message= string.Format(TextResource.ExitAppTextID, StringResources.Name),
                OnAction = (exit) => ExitConfirm(exit)
            };
            UserDialogs.Instance.Confirm(config);
        }

        private static void ExitConfirm(bool exit)
        {
            // Declining leaves the app running and does nothing else.
            if (!exit)
                return;
            INativeServices ns = DependencyService.Get<INativeServices>(DependencyFetchTarget.GlobalInstance);
            ns.Shutdown();
        }
        
        /// <summary>
        /// Has three paths. With no explorer or no attached device, it starts a new device at once.
        /// If the device is attached over TCP/IP or multi-drop, it detaches and starts at once.
        /// Otherwise it shows a prompt and NewDeviceConfirm runs when the user answers.
        /// </summary>
        private static void NewDevice()
        {
            if (DeviceExplorerViewModel.Instance != null)
            {
                if (DeviceExplorerViewModel.Instance.AttachedToDevice)
                {
                    if (!DeviceExplorerViewModel.Instance.bTCPIP && !DeviceExplorerViewModel.Instance.bMultiDrop)
                    {
                        ConfirmConfig config = new ConfirmConfig
                        {
                            Title = TextResource.Menu_NewDeviceID,
                            OkText = TextResource.DoneID,
                            CancelText = string.Empty,
                            Message = TextResource.ConnectNewDeviceID,
                            OnAction = (exit) => NewDeviceConfirm(exit)
                        };
                        // Confirm does not block, so DetachFromDevice runs while the prompt is
                        // still showing, before the user taps Done.
                        UserDialogs.Instance.Confirm(config);
                        DeviceExplorerViewModel.Instance.DetachFromDevice();
                    }
                    else
                    {
                        DeviceExplorerViewModel.Instance.DetachFromDevice();
                        NewDeviceConfirm(true);
                    }
                }
                else
                {
                    NewDeviceConfirm(true);
                }
            }
            else
                NewDeviceConfirm(true);
        }

        /// <summary>
        /// The bool argument is ignored, so every call proceeds with the reset.
        /// </summary>
        private static void NewDeviceConfirm(bool exit)
        {
            // Clears the configuration write and save flags before a new device is started.
            App.Hart.bConfigWrite = false;
            App.Hart.bConfigSave = false;
            // When the explorer is already showing, its page is deleted and the selection cleared,
            // so the SetDetailPage call below does not find DeviceExplorer already selected.
            if (HomePage.Instance.SelectedPage == HomePage.MenuPages.DeviceExplorer)
            {
                HomePage.Instance.DeleteDetailPage(HomePage.MenuPages.DeviceExplorer);
                HomePage.Instance.SelectedPage = HomePage.MenuPages.None;
            }
            // Set before the page switch so that the explorer shown next has the flag in place.
            App.Hart.bFromNew = true;
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
            // This method is static, so it reaches the menu through Instance, which must already
            // be set by the constructor.
            Instance.Update();
        }
        #endregion
    }
}
