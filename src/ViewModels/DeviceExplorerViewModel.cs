/*
 * Runs the device explorer screen. It reads the connection settings, connects the chosen modem
 * (Bluetooth, BLE, USB or Ethernet), starts the Hart engine's menu control, and turns the engine's
 * current screen menu into a bindable list of item view models. While the page is active, engine
 * events arrive through MessagingCenter and become status text, visibility flags and menu
 * rebuilds. Active subscribes to them and Inactive removes them. Connecting runs from Active
 * through ConnectToDevice on a worker, then AttachToDevice, then Attach, which leaves MenuControl
 * set and CurrentMenu on menu 1000. Navigation, commit and cancel dereference those two, so they
 * must come after a successful Attach. The static Instance and MenuControl share the latest view
 * model and engine session with the rest of the app.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

using Xamarin.Forms;

using GalaSoft.MvvmLight.Command;
using Acr.Settings;
using Acr.UserDialogs;
using Rg.Plugins.Popup.Extensions;

using DaltaNor.HartEngine;
using DaltaNor.Views;
using DaltaNor.Bluetooth;
using DaltaNor.Controls;
using DaltaNor.Views.Pages;
using DaltaNor.Style;
using DaltaNor.TextResources;
using DaltaNor.Localize;
using DaltaNor.DependencyObjects;
using System.Globalization;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// RebuildMenu passes this view model to every item it creates, as the IDeviceExplorerServices
    /// those items are built with.
    /// </summary>
    public class DeviceExplorerViewModel : BaseMenuPageViewModel, IDeviceExplorerServices
    {
        /// <summary>
        /// Set by Attach from the engine's Initialize(0), and set to null by DetachFromDevice and
        /// BtStateChange. When Attach finds it non-null, it first kills the engine's existing
        /// device object.
        /// </summary>
        public static IMenuControl MenuControl;
        /// <summary>
        /// Assigned in the constructor, so it refers to the most recently constructed view model.
        /// </summary>
        public static DeviceExplorerViewModel Instance;


        private ObservableCollection<BaseMenuItemViewModel> _menuItems = new ObservableCollection<BaseMenuItemViewModel>();
        /// <summary>
        /// Gates Commit and Cancel and drives the button colour. DeviceChange and DeviceSame status
        /// messages set it, and so does Refresh from the rebuilt items' HasChanged.
        /// </summary>
        private bool _canCommitCancel;
        /// <summary>
        /// Cycles 0, 1, 2 in NetworkActivity and indexes the activity image arrays, so each array
        /// needs at least three entries.
        /// </summary>
        private int _networkActivityImageIndex;
        private string _connectionStatus = TextResource.ConnectingID;
        /// <summary>
        /// Backs MenuVisible. Every attach outcome sets it true, failures included, so the menu
        /// area shows even after an error.
        /// </summary>
        private bool _deviceInitDone = false;
        private bool _burstVisible = false;
        private bool _hotKeyVisible = false;
        /// <summary>
        /// Set while UpdateWaoMenu runs so that ExecuteWaoMenu refuses a nested call.
        /// </summary>
        private bool _waoActive;
        /// <summary>
        /// Set before a background connect starts, so the end of Active does not call
        /// AttachToDevice a second time. Only a successful Attach clears it.
        /// </summary>
        private bool _attaching;
        /// <summary>
        /// Set by Commit. The next DeviceSame status clears it, after reloading the menu and
        /// closing the loading dialog.
        /// </summary>
        private bool _inCommit;
        /// <summary>
        /// These three start true, and AttachToDevice sets them false. The Name, NameDD and
        /// DeviceReadDone status messages turn them back on, so DisplayDocumentDevice and the
        /// "Device Fully Read" text wait for the engine to report them.
        /// </summary>
        public bool _deviceTagDone = true;
        private bool _deviceDDDone = true;
        private bool _deviceFullyRead = true;

        public string StatusText { get; private set; } = string.Empty;
        public Color StatusBackgroundColor { get; private set; } = Color.Transparent;
        /// <summary>
        /// Loaded from settings in Active. Attach reads bTCPIP again.
        /// </summary>
        public bool bTCPIP, bUSB, bMultiDrop;
        /// <summary>
        /// Cleared on detach and on a startup communication error. While it is false, a TCP/IP
        /// start opens the gateway page and a multi-drop attach opens the multi-drop page instead
        /// of opening the device.
        /// </summary>
        public bool bDeviceSelected = false;
        public double HamScale = (Device.Idiom == TargetIdiom.Tablet ? 0.4 : 0.4);
        /// <summary>
        /// Menu to reopen after a menu dialog. Zero means none has been recorded.
        /// </summary>
        public uint OrigmenuID { get; set; } = 0;

        private string _menuText;
        /// <summary>
        /// Set when a MenuDialog arrives. The next Active then reopens OrigmenuID and resets both
        /// values.
        /// </summary>
        private bool bMenuDialogWasRun = false;

        public DeviceExplorerViewModel()
        {
            Instance = this;

            CommitCommand = new Command(Commit);
            CancelCommand = new Command(Cancel);
            BackCommand = new Command(Back);
            StatusCommand = new Command(DeviceStatus);
            HotKeyCommand = new Command(HotKey);

            ReturnFromDownload = false;
            _inCommit = false;
            _menuText = string.Empty;

            // Subscribed here rather than in Active, so a link change is handled while the page is
            // inactive too. Inactive never removes it; BtStateChange does, once it has dropped a
            // session.
            MessagingCenter.Subscribe<DaltaNor.Bluetooth.IBluetoothService, string>(this, "BTStateChange", (DaltaNor.Bluetooth.IBluetoothService sender, string state) => BtStateChange(state));
        }

        public bool MenuVisible => _deviceInitDone;
        public bool StatusVisible => App.ConnectionState;
        public bool BurstVisible => _burstVisible;
        public bool HotKeyVisible => App.ConnectionState;
        public IScreenMenu CurrentMenu { get; set; }

        /// <summary>
        /// Menu 1000 is the one Attach opens first, and Back stops there, so the button is hidden
        /// on it.
        /// </summary>
        public bool BackVisible => CurrentMenu != null && CurrentMenu.Id != 1000u && AttachedToDevice;

        /// <summary>
        /// These wrap the App.Hart strings in resource formats. ExitComError and DetachFromDevice
        /// set the strings to empty and raise these again.
        /// </summary>
        public string DeviceName => string.Format(TextResource.DeviceModelID, App.Hart.DeviceName);
        public string DD => string.Format(TextResource.DDID, App.Hart.DD);
        public string Tag => string.Format(TextResource.TagID, App.Hart.Tag);
        public string BTState => _connectionStatus;
        /// <summary>
        /// The image set follows the connection type: TCP/IP first, then USB, otherwise the default
        /// set. All three are indexed by the current animation step.
        /// </summary>
        public ImageSource ActivityImage
        {
            get
            {
                if (bTCPIP)
                    return ImageSource.FromFile(ImageResources.TCPIPActivityImage[_networkActivityImageIndex]);
                else if (bUSB)
                    return ImageSource.FromFile(ImageResources.USBActivityImage[_networkActivityImageIndex]);
                else
                    return ImageSource.FromFile(ImageResources.ActivityImage[_networkActivityImageIndex]);
            }
        }

        public string MenuText => _menuText;
        public ObservableCollection<BaseMenuItemViewModel> MenuItems => _menuItems;
        public Color CommitCancelTextColor => _canCommitCancel ? ColorResources.ButtonComCanEnabledText : ColorResources.ButtonDisabledText;
        public bool CommitCancelEnabled => _canCommitCancel;
        public bool AttachedToDevice { get; private set; }
        public bool ReturnFromDownload { get; set; }
        /// <summary>
        /// Star sizing, so on a tablet the body takes 0.7 of the proportional space against the
        /// phone's 0.65.
        /// </summary>
        public override GridLength MainBodyHeight => (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.7, GridUnitType.Star) : new GridLength(0.65, GridUnitType.Star);
        public GridLength StatusHeight => (Device.Idiom == TargetIdiom.Tablet) ? new GridLength(0.02, GridUnitType.Star) : new GridLength(0.04, GridUnitType.Star);

        /// <summary>
        /// True only once device init, tag and DD have all been reported after an attach.
        /// </summary>
        public bool DisplayDocumentDevice => _deviceInitDone && _deviceTagDone && _deviceDDDone;

        /// <summary>
        /// menuDialogItem and menuDlgDlgData are filled by MethodData when the engine requests a
        /// menu dialog.
        /// </summary>
        public IMenuItem menuDialogItem { get; set; }

        /// <summary>
        /// Holds the same engine object that Attach stores in the static MenuControl.
        /// DetachFromDevice does not clear it.
        /// </summary>
        public IMenuControl MenuControlCopy { get; set; }

        public IMethodData menuDlgDlgData { get; set; }

        public ICommand CommitCommand { get; private set; }
        public ICommand CancelCommand { get; private set; }
        public ICommand BackCommand { get; private set; }
        public ICommand StatusCommand { get; private set; }
        public ICommand HotKeyCommand { get; private set; }

        /// <summary>
        /// Each subscription here has a matching Unsubscribe in Inactive. The steps before the
        /// AttachedToDevice check run on every activation; the connect logic after it runs only
        /// while no device is attached.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<IHartEngine, string>(this, "HARTStatusMessage", (sender, message) => StatusMessage(message));
            MessagingCenter.Subscribe<IHartEngine, uint>(this, "HARTUpdateValue", (sender, id) => UpdateValue(id));
            MessagingCenter.Subscribe<IHartEngine, uint>(this, "HARTUpdateStruct", (sender, id) => UpdateValue(id));
            MessagingCenter.Subscribe<IHartEngine, uint>(this, "HARTUpdateMenu", (sender, id) => UpdateMenu(id));
            MessagingCenter.Subscribe<IHartEngine, IMethodData>(this, "HARTMethodData", (sender, data) => MethodData(data));
            MessagingCenter.Subscribe<Hart>(this, "NetworkActivity", (sender) => NetworkActivity());
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Back());
            MessagingCenter.Subscribe<DaltaNor.Bluetooth.IBluetoothService, bool>(this, "BTBurst", (sender, flag) => BTBurst(flag));
            MessagingCenter.Subscribe<IBluetoothService, string>(this, "SNReceived", (sender, strSN) => SNModemReceived(strSN));

            RaisePropertyChanged<string>(() => BTState);
            // Both returns below go through UpdateMenu, which dereferences MenuControl, so they
            // expect an engine session to exist.
            if (ReturnFromDownload)
            {
                ReturnFromDownload = false;
                UpdateMenu(1000u);
            }

            // Reopens the menu that was current when the engine's menu dialog took over, then
            // clears the record so it runs once.
            if (bMenuDialogWasRun == true)
            {
                UpdateMenu(OrigmenuID);
                bMenuDialogWasRun = false;
                OrigmenuID = 0;
            }
            if (AttachedToDevice)
                return;

            // When StartUp is "0" and the activation did not come from the new-device path,
            // nothing connects. The page is marked not connected and initialised, so it shows an
            // empty explorer.
            string strStartUp = Settings.Current.Get<string>("StartUp", null);
            if (strStartUp == "0" && App.Hart.bFromNew == false)
            {
                UserDialogs.Instance.Alert("Connect at Startup Disabled. Tap New Device to connect.","Warning");

                _connectionStatus = TextResource.NotConnectedID;
                RaisePropertyChanged<string>(() => BTState);
                RaisePropertyChanged<bool>(() => StatusVisible);
                RaisePropertyChanged<bool>(() => HotKeyVisible);
                _deviceInitDone = true;
                RaisePropertyChanged<bool>(() => MenuVisible);
                RaisePropertyChanged<bool>(() => DisplayDocumentDevice);
                HomeMenuViewModel.Instance.Update();
            }
            else
            {
                RaisePropertyChanged<bool>(() => DisplayDocumentDevice);
                HomeMenuViewModel.Instance.Update();

                // The new-device flag is used up here, so it affects only one activation.
                App.Hart.bFromNew = false;

                bool bExist = Settings.Current.Contains("DefaultModem");

                string name = String.Empty;
                string address = String.Empty;

                // A missing HARTIPEnabled setting means no TCP/IP.
                if (Settings.Current.Contains("HARTIPEnabled"))
                    bTCPIP = Settings.Current.Get<bool>("HARTIPEnabled", false);
                else
                    bTCPIP = false;

                byte modemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
                if (modemType == (byte)ModemTypes.USB)
                    bUSB = true;
                else
                    bUSB = false;

                // Only the byte value 1 enables multi-drop. The result is copied into the engine.
                byte _MultiDrop = Settings.Current.Get<byte>("MultiDrop", 0);
                if (_MultiDrop == 1)
                    bMultiDrop = true;
                else
                    bMultiDrop = false;

                App.Hart.bMultidrop = bMultiDrop;

                // For non-TCP/IP modems, USB connects in the background with no name or address.
                // Bluetooth needs a DefaultModem entry of the form "name|address"; if it is
                // missing or empty, the device list page opens instead.
                if (!bTCPIP)
                {
                    if (bUSB)
                    {
                        _attaching = true;
                        Task.Run(() => ConnectToDevice(string.Empty, string.Empty));
                        return;
                    }

                    if (bExist)
                    {
                        string item = Settings.Current.Get<string>("DefaultModem");
                        if (item != "")
                        {
                            // For example, "X|Y" gives the name "X" and the address "Y".
                            string[] name_addr = item.Split('|');
                            name = name_addr[0];
                            address = name_addr[1];
                            _attaching = true;
                            // These checks only set the flags and never clear them. Attach later
                            // reads ismobiLink to decide whether to run mobiLinkInit.
                            if (name.Contains("mL") || name.Contains("mobiLink"))
                            {
                                Settings.Current.Set<bool>("ismobiLink", true);
                                App.Hart.bmobiLink = true;
                            }
                            if (name.Contains("Viator"))
                            {
                                Settings.Current.Set<bool>("isViator", true);
                                App.Hart.bViator = true;
                            }
                            // This branch falls through to the end of Active, where _attaching
                            // being true stops a second AttachToDevice. ConnectToDevice calls it
                            // instead.
                            Task.Run(() => ConnectToDevice(name, address));
                        }
                        else
                        {
                            Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.BluetoothDevices));
                            return;
                        }
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.BluetoothDevices));
                        return;
                    }
                }

                // TCP/IP with no device selected opens the gateway page. Every other case that
                // reaches here attaches directly, unless a background connect is already running.
                if (bTCPIP && !bDeviceSelected)
                {
                    Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.GatewayNetwork));
                }
                else
                {
                    if (!_attaching)
                        AttachToDevice();
                }
            }
        }

        /// <summary>
        /// Removes every subscription made in Active. BTStateChange, subscribed in the constructor,
        /// stays.
        /// </summary>
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<IHartEngine, string>(this, "HARTStatusMessage");
            MessagingCenter.Unsubscribe<IHartEngine, uint>(this, "HARTUpdateValue");
            MessagingCenter.Unsubscribe<IHartEngine, uint>(this, "HARTUpdateStruct");
            MessagingCenter.Unsubscribe<IHartEngine, uint>(this, "HARTUpdateMenu");
            MessagingCenter.Unsubscribe<IHartEngine, IMethodData>(this, "HARTMethodData");
            MessagingCenter.Unsubscribe<Hart>(this, "NetworkActivity");
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            MessagingCenter.Unsubscribe<DaltaNor.Bluetooth.IBluetoothService, bool>(this, "BTBurst");
            MessagingCenter.Unsubscribe<IBluetoothService, string>(this, "SNReceived");
        }

        /// <summary>
        /// The rebuild creates fresh item view models, and commit/cancel enablement is then
        /// recomputed from them.
        /// </summary>
        public override void Refresh()
        {
            RebuildMenu();
            _canCommitCancel = _menuItems.Any(z => z.HasChanged);
            RaisePropertyChanged<bool>(() => CommitCancelEnabled);
            RaisePropertyChanged<Color>(() => CommitCancelTextColor);
        }

        /// <summary>
        /// Writes the serial number only when none is stored or it differs from the stored one.
        /// </summary>
        public void SNModemReceived(string strSN)
        {
            if (Settings.Current.Contains("SNModem"))
            {
                string strValue = Settings.Current.Get<string>("SNModem");
                if (strSN != strValue)
                {
                    Settings.Current.Set<string>("SNModem", strSN);
                }
            }
            else
            {
                Settings.Current.Set<string>("SNModem", strSN);
            }
        }

        /// <summary>
        /// Runs on a worker thread from AttachToDevice. Each early exit closes the loading dialog,
        /// sets _deviceInitDone and raises MenuVisible, so the page never stays in the connecting
        /// state.
        /// </summary>
        private void Attach()
        {
            if (MenuControl != null)
                App.Hart.Service.KillDeviceObject();

            if (!bTCPIP)
            {
                if (bUSB)
                {
                    // A link that is no longer valid gets one reconnect attempt. If that fails,
                    // the user sees an error and the matching device list page.
                    if (!App.USBPort.ValidConnection)
                    {

                        if (!ReconnectModem())
                        {
                            UserDialogs.Instance.HideLoading();
                            UserDialogs.Instance.Alert(TextResource.ConnectionErrorTextID, TextResource.ConnectionErrorID);
                            Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.USBDevices));
                            _deviceInitDone = true;
                            RaisePropertyChanged<bool>(() => MenuVisible);
                            return;
                        }
                    }
                }
                else
                {
                    if (!App.Bluetooth.ValidConnection)
                    {

                        if (!ReconnectModem())
                        {
                            UserDialogs.Instance.HideLoading();
                            UserDialogs.Instance.Alert(TextResource.ConnectionErrorTextID, TextResource.ConnectionErrorID);
                            Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.BluetoothDevices));
                            _deviceInitDone = true;
                            RaisePropertyChanged<bool>(() => MenuVisible);
                            return;
                        }
                    }
                }
            }
            else
            {
                // For TCP/IP the Ethernet service connects, and its result is not checked here.
                App.Ethernet.Service.Connect();
            }
            bool _ret;

            bool _ismobiLink;
            // The ismobiLink setting only matters for Bluetooth modems, so with USB a value left
            // from an earlier Bluetooth session is ignored here.
            byte modemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
            if (modemType == (byte)ModemTypes.USB)
                _ismobiLink = false;
            else
                _ismobiLink = Settings.Current.Get<bool>("ismobiLink", false);

            if (_ismobiLink == true)
            {
                // Only a modem flagged ismobiLink needs this extra initialisation. Every other
                // modem counts as initialised.
                _ret = App.Hart.mobiLinkInit();
            }
            else
                _ret = true;



            // Reread after the branch above has already used the value loaded in Active.
            if (Settings.Current.Contains("HARTIPEnabled"))
                bTCPIP = Settings.Current.Get<bool>("HARTIPEnabled", false);
            else
                bTCPIP = false;
            
            // Closed before the outcome is handled, so every path below runs with the loading
            // dialog hidden.
            UserDialogs.Instance.HideLoading();

            if (_ret == false)
            {
                UserDialogs.Instance.Alert("Error initializing mobiLink","mobiLink Error");
                StatusText = "mobiLink Error";
                RaisePropertyChanged<string>(() => StatusText);

                _deviceInitDone = true;
                RaisePropertyChanged<bool>(() => MenuVisible);
            }
            else
            {
                // In multi-drop mode the user picks a device first. The engine is not initialised
                // until then, and _deviceInitDone stays false.
                if (bMultiDrop && !bDeviceSelected)
                {
                    Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.MultiDrop));
                }
                else
                {
                   
                    // The order is language, then the library path check, then engine
                    // initialisation. A missing library file sends the user to the DD library page
                    // without initialising.
                    SetDefaultLanguage();
                    bool ret = SetLibraryPath();
                    if (ret == false)
                    {
                        Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDLibrary));
                        _deviceInitDone = true;
                        RaisePropertyChanged<bool>(() => MenuVisible);
                        return;
                    }
                    
                    // An invalid control ends the attach with no alert here. The menu area just
                    // becomes visible and empty.
                    MenuControl = App.Hart.Service.Initialize(0);
                    MenuControlCopy = MenuControl;
                   
                    if (!MenuControl.IsValid)
                    {
                        _deviceInitDone = true;
                        RaisePropertyChanged<bool>(() => MenuVisible);
                        return;
                    }
                    
                    // Opens menu 1000, the root that BackVisible and Back stop at. If it is
                    // missing, the session is ended with Command(1), as in DetachFromDevice, and a
                    // DD error shows.
                    CurrentMenu = MenuControl.NewMenu(1000u);
                    if (CurrentMenu == null)
                    {
                        UserDialogs.Instance.Alert(TextResource.DDErrorTextID, TextResource.DDErrorID);
                        StatusText = TextResource.DDStatusErrorID;
                        RaisePropertyChanged<string>(() => StatusText);
                        _deviceInitDone = true;
                        RaisePropertyChanged<bool>(() => MenuVisible);
                        MenuControl?.Command(1);
                        return;
                    }
                    
                    // ConnectionState is set before the RebuildMenu that follows in
                    // AttachToDevice, because RebuildMenu only fills items while it is true.
                    App.ConnectionState = true;
                    RaisePropertyChanged<bool>(() => StatusVisible);
                    RaisePropertyChanged<bool>(() => HotKeyVisible);
                    DependencyService.Get<ILocalize>().SetLocale();
                    _connectionStatus = TextResource.ConnectedID;
                    RaisePropertyChanged<string>(() => BTState);
                    MenuControl.Start();
                    // The only place that sets AttachedToDevice to true. Active then skips
                    // reconnecting on later activations.
                    AttachedToDevice = true;
                    _attaching = false;
                }
            }
        }

        /// <summary>
        /// The library directory is the external storage path plus DDLibraryDirectory. The engine
        /// gets this path only if "DD Library Rev.dvm" exists in it; otherwise the user sees an
        /// alert and the method returns false.
        /// </summary>
        public static bool SetLibraryPath()
        {
            var fileServices = DependencyService.Get<DaltaNor.DependencyObjects.IFileServices>();
            string path = fileServices.ExternalStoragePath + StringResources.DDLibraryDirectory;

            string file = path + "/DD Library Rev.dvm";
            if (!fileServices.FileExist(file))
            {
                UserDialogs.Instance.Alert(TextResource.DDLibraryErrorTextID, TextResource.DDLibraryErrorID);
                return false;
            }

            App.Hart.Service.SetStoragePath(path);
            return true;
        }

        public static void SetDefaultLanguage()
        {
            // set device Explorer languange to the one set in Setting or phone language
            int _langindex = 0;
            string libraryLanguage;
            // DDLanguage values 1 to 10 pick a fixed language. Zero, a missing setting or any
            // other value falls back to the phone culture.
            if (Settings.Current.Contains("DDLanguage"))
                _langindex = Settings.Current.Get<byte>("DDLanguage", 0);
            switch (_langindex)
            {
                case 1:
                    libraryLanguage = "*English";
                    break;
                case 2:
                    libraryLanguage = "*German";
                    break;
                case 3:
                    libraryLanguage = "*French";
                    break;
                case 4:
                    libraryLanguage = "*Italian";
                    break;
                case 5:
                    libraryLanguage = "*Japanese";
                    break;
                case 6:
                    libraryLanguage = "*Spanish";
                    break;
                case 7:
                    libraryLanguage = "*Portuguese";
                    break;
                case 8:
                    libraryLanguage = "*Russian";
                    break;
                case 9:
                    libraryLanguage = "*Chinese";
                    break;
                case 10:
                    libraryLanguage = "*Korean";
                    break;
                default:
                    // For example, a phone culture of fr-CA gives "fr" and "*French". A culture
                    // such as "nl", not listed, gives "*English".
                    CultureInfo cultureInfo = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
                    switch (cultureInfo.TwoLetterISOLanguageName)
                    {
                        case "de":
                            libraryLanguage = "*German";
                            break;
                        case "fr":
                            libraryLanguage = "*French";
                            break;
                        case "it":
                            libraryLanguage = "*Italian";
                            break;
                        case "ja":
                            libraryLanguage = "*Japanese";
                            break;
                        case "es":
                            libraryLanguage = "*Spanish";
                            break;
                        case "pt":
                            libraryLanguage = "*Portuguese";
                            break;
                        case "ru":
                            libraryLanguage = "*Russian";
                            break;
                        case "zh":
                            libraryLanguage = "*Chinese";
                            break;
                        case "ko":
                            libraryLanguage = "*Korean";
                            break;
                        default:
                            libraryLanguage = "*English";
                            break;
                    }
                    break;
            }
            // The language string goes through the same SetStoragePath call that SetLibraryPath
            // uses with a directory. Attach calls this method first.
            App.Hart.Service.SetStoragePath(libraryLanguage);
        }

        /// <summary>
        /// Engine messages have the form "code|text", and the code is cast to StatusTypes. The
        /// Status case rewrites known English engine phrases into localized resource texts.
        /// </summary>
        private void StatusMessage(string message)
        {
            string[] statusMessage = message.Split('|');
            int code = Convert.ToInt32(statusMessage[0]);
            string messageText = statusMessage[1];

            switch ((StatusTypes)code)
            {
                case StatusTypes.Status:

                    // Each Remove count equals the length of the phrase matched: 27, 27, 21, 28,
                    // 17 and 19. When the message begins with the phrase, ct is what follows it.
                    // For example, "Looking for device...3" leaves "3" for Message_LookingID.
                    if (messageText.Contains("Reading Critical Parameters"))
                    {
                        string ct = messageText.Remove(0, 27);
                        messageText = string.Format(TextResource.Message_CriticalParamID, ct);
                         
                    }
                    else if (messageText.Contains("ERROR: No device at address"))
                    {
                        string ct = messageText.Remove(0, 27);
                        messageText = string.Format(TextResource.Message_NoDeviceID, ct);
                    }
                    else if (messageText.Contains("Looking for device..."))
                    {
                        string ct = messageText.Remove(0, 21);
                        messageText = string.Format(TextResource.Message_LookingID, ct);
                    }
                    else if (messageText.Contains("Getting Device's Description"))
                    {
                        string ct = messageText.Remove(0, 28);
                        messageText = string.Format(TextResource.Message_GettingDDID, ct);
                    }
                    else if (messageText.Contains("Generating device"))
                    {
                        string ct = messageText.Remove(0, 17);
                        messageText = string.Format(TextResource.Message_GeneratingDeviceID, ct);
                    }
                    else if (messageText.Contains("Loading SDC base DD"))
                    {
                        string ct = messageText.Remove(0, 19);
                        messageText = string.Format(TextResource.Message_LoadingSDCID, ct);
                    }
                     
                    StatusText = messageText;
                    // An empty message also clears the status background.
                    StatusBackgroundColor = string.IsNullOrEmpty(messageText) ? Color.Transparent : ColorResources.StatusBackground;
                    RaisePropertyChanged<string>(() => StatusText);
                    RaisePropertyChanged<Color>(() => StatusBackgroundColor);
                    break;

                // "Device Fully Read" appears once both the tag and the read-done report have
                // arrived, whichever comes second.
                case StatusTypes.Name:
                    _deviceTagDone = true;
                    if (_deviceFullyRead)
                    {
                        StatusText = "Device Fully Read";
                        RaisePropertyChanged<string>(() => StatusText);
                    }
                    RaisePropertyChanged<string>(() => Tag);
                    RaisePropertyChanged<bool>(() => DisplayDocumentDevice);
                    HomeMenuViewModel.Instance.Update();
                    break;

                case StatusTypes.NameDD:
                    _deviceDDDone = true;
                    RaisePropertyChanged<string>(() => DD);
                    break;

                // Reporting the device name is what makes the menu area visible after a successful
                // attach.
                case StatusTypes.NameDevice:
                    RaisePropertyChanged<string>(() => DeviceName);
                    _deviceInitDone = true;
                    RaisePropertyChanged<bool>(() => MenuVisible);
                    break;
                
                case StatusTypes.DeviceChange:
                    _canCommitCancel = true;
                    RaisePropertyChanged<bool>(() => CommitCancelEnabled);
                    RaisePropertyChanged<Color>(() => CommitCancelTextColor);
                    break;
                
                case StatusTypes.DeviceSame:
                    _canCommitCancel = false;
                    RaisePropertyChanged<bool>(() => CommitCancelEnabled);
                    RaisePropertyChanged<Color>(() => CommitCancelTextColor);
                    // A commit is taken as finished when the device reports no pending changes.
                    // The current menu is reloaded to show the written values, and the loading
                    // dialog opened by Commit closes.
                    if (_inCommit)
                    {
                        UpdateMenu(CurrentMenu.Id);
                        _inCommit = false;
                        UserDialogs.Instance.HideLoading();
                    }
                    break;

                case StatusTypes.CommitDone:
                    break;
                 
                case StatusTypes.DeviceReadDone:
                    _deviceFullyRead = true;
                    if (_deviceTagDone)
                    {
                        StatusText = "Device Fully Read";
                        RaisePropertyChanged<string>(() => StatusText);
                    }
                    break;

                // The engine text is inserted into the "can't find DD" message.
                case StatusTypes.Generic:
                    string msg = string.Format(TextResource.CantFindDDErrorID, messageText);
                    UserDialogs.Instance.Alert(msg, TextResource.WarningID);
                    break;

                // This moves the page to a not-connected state with an emptied item list.
                // RebuildMenu adds no items while ConnectionState is false.
                case StatusTypes.CommErrorStartup:
                    UserDialogs.Instance.Alert(TextResource.DiscoveryErrorTextID, TextResource.DiscoveryErrorID);
                    
                    App.ConnectionState = false;
                    bDeviceSelected = false;
                    _connectionStatus = TextResource.NotConnectedID;
                    RaisePropertyChanged<string>(() => BTState);
                    RaisePropertyChanged<bool>(() => StatusVisible);
                    RaisePropertyChanged<bool>(() => HotKeyVisible);
                    RebuildMenu();
                    _deviceInitDone = true;
                    RaisePropertyChanged<bool>(() => MenuVisible); 
                    break;

                // The Cancel button carries the retry label. The dialog passes false for it and
                // true for OK, so Retry reattaches through ExitComError and OK leaves the device
                // disconnected.
                case StatusTypes.CommError:
                    var config = new ConfirmConfig()
                    {
                        Title = TextResource.CommunicationErrorID,
                        CancelText = TextResource.CommunicationErrorRetryID,
                        OkText = TextResource.OkID,
                        Message = TextResource.CommunicationErrorTextID,
                        OnAction = (exit) => ExitComError(exit)
                    };
                    UserDialogs.Instance.Confirm(config);
                    break;
                
                // DetachFromDevice acts only while attached, but the list clearing and menu reset
                // below run in every case.
                case StatusTypes.KillMe:
                    DetachFromDevice();
                    _menuItems.Clear();
                    RaisePropertyChanged<string>(() => MenuText);
                    RaisePropertyChanged<ObservableCollection<BaseMenuItemViewModel>>(() => MenuItems);
                    RaisePropertyChanged<bool>(() => BackVisible);
                    CurrentMenu = null;
                    _deviceInitDone = true;
                    RaisePropertyChanged<bool>(() => MenuVisible);
                    break;

                // The configuration messages are received and ignored.
                case StatusTypes.ConfigStart:
                    break;

                case StatusTypes.ConfigHeader:
                    break;

                case StatusTypes.ConfigData:
                    break;

                case StatusTypes.ConfigEnd:
                    break;
               
            }
        }

        /// <summary>
        /// Called from Active, ConnectToDevice and the retry in ExitComError. The flags are reset
        /// before connecting so the menu and document views stay hidden until the engine reports
        /// again. RebuildMenu runs after Attach returns, whether it succeeded or not.
        /// </summary>
        public async void AttachToDevice()
        {
            // keep Loading dialog open to show connecting
            UserDialogs.Instance.ShowLoading(TextResource.ConnectingID);
            _deviceInitDone = false;
            _deviceTagDone = false;
            _deviceDDDone = false;
            _deviceFullyRead = false;
            StatusText = string.Empty;
            RaisePropertyChanged<string>(() => StatusText);
            RaisePropertyChanged<bool>(() => MenuVisible);
            // The loading dialog shows for two seconds before the attach starts on a worker
            // thread.
            await Task.Delay(2000);
            await Task.Run(() => Attach());
            RebuildMenu();
        }

        /// <summary>
        /// exit is false for the retry button and true for OK. Retry starts a fresh attach; OK
        /// clears the connection state and the device strings.
        /// </summary>
        private void ExitComError(bool exit)
        {

            if (!exit)
            {
                AttachToDevice();
            }
            else
            {
                App.ConnectionState = false;
                RaisePropertyChanged<bool>(() => StatusVisible);
                RaisePropertyChanged<bool>(() => HotKeyVisible);
                _connectionStatus = TextResource.NotConnectedID;
                RaisePropertyChanged<string>(() => BTState);
                RebuildMenu();
                _deviceInitDone = true; 
                RaisePropertyChanged<bool>(() => MenuVisible); 
                App.Hart.Tag = "";
                App.Hart.DD = "";
                App.Hart.DeviceName = "";
                RaisePropertyChanged<string>(() => Tag);
                RaisePropertyChanged<string>(() => DD);
                RaisePropertyChanged<string>(() => DeviceName);
                StatusText = string.Empty;
                StatusBackgroundColor = Color.Transparent;
                RaisePropertyChanged<string>(() => StatusText);
                RaisePropertyChanged<Color>(() => StatusBackgroundColor); 
            }
        }

        /// <summary>
        /// Does nothing unless attached, so repeated KillMe or detach requests are harmless.
        /// Command 1 ends the device session in the engine before MenuControl is dropped; a lost
        /// Bluetooth link has dropped it already and left no session to end.
        /// </summary>
        public void DetachFromDevice()
        {
            if (AttachedToDevice)
            {
                _deviceInitDone = false;
                RaisePropertyChanged<bool>(() => MenuVisible);
                _deviceFullyRead = false;
                _deviceTagDone = false;
                StatusText = string.Empty;
                RaisePropertyChanged<string>(() => StatusText);
                App.ConnectionState = false;
                AttachedToDevice = false;
                bDeviceSelected = false;
                MenuControl?.Command(1);
                App.Hart.Tag = "";
                App.Hart.DD = "";
                App.Hart.DeviceName = "";
                RaisePropertyChanged<string>(() => Tag);
                RaisePropertyChanged<string>(() => DD);
                RaisePropertyChanged<string>(() => DeviceName);
                MenuControl = null;
                CurrentMenu = null;
                RebuildMenu();
            }
        }

        /// <summary>
        /// Serves both the value and the struct update messages. Ids not in the current list are
        /// ignored. SingleOrDefault throws if two items share an ExternalId, so ids must be unique
        /// within a menu.
        /// </summary>
        private void UpdateValue(uint id)
        {
            var item = _menuItems.SingleOrDefault(z => z.ExternalId == id);
            if (item == null)
                return;

            item.Refresh();
        }

        /// <summary>
        /// If the engine returns no menu, the previous one stays current and the list is not
        /// rebuilt.
        /// </summary>
        public void UpdateMenu(uint id)
        { 
            IScreenMenu lastMenu = CurrentMenu;
            CurrentMenu = MenuControl.NewMenu(id);

            if (CurrentMenu == null)
            {
                UserDialogs.Instance.Alert(TextResource.MenuUpdateErrorTextID, TextResource.MenuUpdateErrorID);
                CurrentMenu = lastMenu;
            }
            else
                RebuildMenu();
        }

        /// <summary>
        /// The same restore-on-failure pattern as UpdateMenu, using the engine's NewWAO.
        /// </summary>
        private void UpdateWaoMenu(uint id)
        {
            IScreenMenu lastMenu = CurrentMenu;
            CurrentMenu = MenuControl.NewWAO(id);

            if (CurrentMenu == null)
            {
                UserDialogs.Instance.Alert(TextResource.WAOUpdateErrorTextID, TextResource.WAOUpdateErrorID);
                CurrentMenu = lastMenu;
            }
            else
                RebuildMenu();
        }

        /// <summary>
        /// Does nothing on menu 1000 or without a menu. If LastMenu returns the menu already shown,
        /// the list is rebuilt and LastMenu is asked once more, so one press moves on. For example,
        /// on menu 5, if the first LastMenu also returns 5 and the second returns 3, the list shows
        /// menu 3.
        /// </summary>
        private void Back()
        {
            if (CurrentMenu == null || CurrentMenu.Id == 1000u)
                return;

            IScreenMenu lastMenu = CurrentMenu;
            CurrentMenu = MenuControl.LastMenu();

            if (lastMenu.Id == CurrentMenu.Id)
            {
                RebuildMenu();
                CurrentMenu = MenuControl.LastMenu();
            }
            RebuildMenu();

        }

        /// <summary>
        /// The saved bit-enum values are cleared before the menu discards its edits, and the status
        /// line is emptied.
        /// </summary>
        private void Cancel()
        {
            if (!_canCommitCancel)
                return;

            BitEnumItemViewModel.EnumSavedValues.Clear();
            CurrentMenu.CancelChanges();
            StatusBackgroundColor = Color.Transparent;
            StatusText = string.Empty;
            RaisePropertyChanged<string>(() => StatusText);
            RaisePropertyChanged<Color>(() => StatusBackgroundColor);
        }

        /// <summary>
        /// The loading dialog stays open until the DeviceSame status, checked through _inCommit,
        /// closes it.
        /// </summary>
        private void Commit()
        {
            if (!_canCommitCancel)
                return;

            UserDialogs.Instance.ShowLoading("Writing changes to device");
            _inCommit = true;
            BitEnumItemViewModel.EnumSavedValues.Clear();
            CurrentMenu.CommitChanges();
            StatusBackgroundColor = Color.Transparent;
            StatusText = string.Empty;
            RaisePropertyChanged<string>(() => StatusText);
            RaisePropertyChanged<Color>(() => StatusBackgroundColor);
        }

        /// <summary>
        /// The link is always disconnected before reconnecting. USB returns its Connect result
        /// directly. Bluetooth returns false when DefaultModem is missing or empty, when no device
        /// matches, or when Connect fails.
        /// </summary>
        public bool ReconnectModem()
        {
            byte ModemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
            if (ModemType == (byte)ModemTypes.USB)
            {
                App.USBPort.Service.Disconnect();

                return App.USBPort.Service.Connect();
            }
            else
            {
                App.Bluetooth.Service.Disconnect();

                if (Settings.Current.Contains("DefaultModem"))
                { 
                    string item = Settings.Current.Get<string>("DefaultModem"); 
                    if (item != "")
                    {
                        string[] name_addr = item.Split('|');
                        string name = name_addr[0]; 
                        string address = name_addr[1];

                        IBTDevice device = null;

                        // A BLE modem is built from the stored name and address. A classic modem
                        // must already be in the service's device list with that address.
                        if (ModemType == (byte)ModemTypes.BLE) // mobiLink
                        {
                            device = App.Bluetooth.Service.CreateNativeDevice(name, address, address);
                        }
                        else
                        { 
                            device = App.Bluetooth.Service.Devices.SingleOrDefault(z => z.Address.Equals(address));
                        }

                        if (device != null && App.Bluetooth.Service.Connect(device))
                        {
                            if (device != null)
                            {
                                device.Online = true;
                                device.Connected = true;
                            }
                            return true; 
                        }
                    }
                }
                return false;
            } 
        }

        /// <summary>
        /// Runs on a worker thread. The Connect result is not checked, because AttachToDevice runs
        /// in every case and Attach retries through ReconnectModem when the link is not valid.
        /// </summary>
        private async void ConnectToDevice(string name, string address)
        {

            await Task.Delay(500);

            byte ModemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
            if (ModemType == (byte)ModemTypes.USB)
            {
                // USB waits 2 seconds in total before connecting; Bluetooth waits 500 ms before
                // and 500 ms after.
                await Task.Delay(1500);
                App.USBPort.Service.Connect();
            }
            else
            {
                IBTDevice device = null;

                if (ModemType == (byte)ModemTypes.BLE) // mobiLink
                {
                    device = App.Bluetooth.Service.CreateNativeDevice(name, address, address);
                }
                else
                {
                    device = App.Bluetooth.Service.Devices.SingleOrDefault(z => z.Address.Equals(address));
                }

                if (device != null && App.Bluetooth.Service.Connect(device))
                {
                    device.Online = true;
                    device.Connected = true;
                    device.Paired = true;
                }

                await Task.Delay(500);
                device = null;
            }

            AttachToDevice();
        }

        /// <summary>
        /// Engine command 6 runs on a worker thread while a saving dialog shows.
        /// </summary>
        public void ExecuteConfigSave()
        {
            UserDialogs.Instance.ShowLoading(TextResource.SavingConfigurationID);
            Task.Run(() => MenuControl.Command(6));
        }

        /// <summary>
        /// Engine command 12 runs on a worker thread while a downloading dialog shows.
        /// </summary>
        public void ExecuteConfigWrite()
        {          
            UserDialogs.Instance.ShowLoading("Downloading Configuration");
            Task.Run(() => MenuControl.Command(12));
        }

        /// <summary>
        /// Resets the guard on a normal menu change, so a later ExecuteWaoMenu is not refused.
        /// </summary>
        public void ExecuteNewMenu(uint id)
        {
            _waoActive = false;
            UpdateMenu(id);
        }

        /// <summary>
        /// Returns false only while another WAO update is in progress. The flag is cleared
        /// afterwards, so calls made one after another succeed.
        /// </summary>
        public bool ExecuteWaoMenu(uint id)
        {
            if (_waoActive)
                return false;

            _waoActive = true;
            UpdateWaoMenu(id);
            _waoActive = false;
            return true;
        }
        
        /// <summary>
        /// Records the current menu for the return after a menu dialog. The engine's method dialogs
        /// come back through HARTMethodData to MethodData.
        /// </summary>
        public void ExecuteMethod(uint id)
        {
            UserDialogs.Instance.ShowLoading(TextResource.StartingMethodID);
            OrigmenuID = CurrentMenu.Id;
            bMenuDialogWasRun = false;
            Task.Run(() => CurrentMenu.ExecuteMethod(id));
        }

        public void ExecuteEditDisplay(uint id)
        {
            UpdateMenu(id);
        }

        /// <summary>
        /// The picker starts with the current index as both the selection and the original value.
        /// OK reaches PickerOk with the item id and the chosen index.
        /// </summary>
        public async void DisplayPicker(List<string> items, uint index, string title, uint id)
        {
            var vm = new PickerPopupViewModel()
            {
                ID = id,
                OriginalValue = index,
                Items = items,
                Index = index,
                Title = title,
                OkAction = PickerOk,
                CancelAction = PickerCancel
            };
            var popup = new PickerPopup(vm);
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(popup);
        }

        /// <summary>
        /// The popup is removed before the item is looked up, and the lookup uses the current list,
        /// which may have been rebuilt meanwhile. Missing or read-only items are skipped, and
        /// PostEdit runs on a worker.
        /// </summary>
        async void PickerOk(uint id, uint index)
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();
            var item = _menuItems.SingleOrDefault(z => z.ExternalId == id);
            if (item != null && !item.IsReadOnly)
            {
                await Task.Run(() => item?.PostEdit(index));
            }
        }

        async void PickerCancel()
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();
        }

        /// <summary>
        /// Like DisplayPicker, but with the bit-enum items and the current numeric value. OK
        /// reaches BitEnumOk.
        /// </summary>
        public async void DisplayBitEnum(ObservableCollection<EnumItemViewModel> items, uint value, string title, uint id)
        {
            var vm = new EnumPopupViewModel()
            {
                ID = id,
                OriginalValue = value,
                Items = items,
                Title = title,
                OkAction = BitEnumOk,
                CancelAction = BitEnumCancel
            };
            var popup = new EnumPopup(vm);
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(popup);
        }

        /// <summary>
        /// Same lookup and read-only check as PickerOk, posting the bit-enum value.
        /// </summary>
        async void BitEnumOk(uint id, uint value)
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();
            var item = _menuItems.SingleOrDefault(z => z.ExternalId == id);
            if (item != null && !item.IsReadOnly)
            {
                await Task.Run(() => item?.PostEdit(value));
            }
        }

        async void BitEnumCancel()
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();
        }

        /// <summary>
        /// Each activity message advances the image 0 to 1 to 2 and back to 0. RebuildMenu resets
        /// it to 0.
        /// </summary>
        private void NetworkActivity()
        {
            _networkActivityImageIndex++;
            if (_networkActivityImageIndex > 2)
                _networkActivityImageIndex = 0;

            RaisePropertyChanged<ImageSource>(() => ActivityImage);
        }

        /// <summary>
        /// Any state other than "Connected" while a session exists drops MenuControl, kills the
        /// engine device object and removes the explorer page. It also unsubscribes, so this
        /// instance handles no later state changes. Only when the explorer is showing does the
        /// device list open.
        /// </summary>
        private void BtStateChange(string state)
        {
            if (state != "Connected")
            {
                if (MenuControl != null)
                {
                    MenuControl = null;
                    App.Hart.Service.KillDeviceObject();
                    MessagingCenter.Unsubscribe<IBluetoothService, string>(this, "BTStateChange");
                    HomePage.Instance.DeleteDetailPage(HomePage.MenuPages.DeviceExplorer);
                    if (HomePage.Instance.SelectedPage == HomePage.MenuPages.DeviceExplorer)
                        HomePage.Instance.SetDetailPage(HomePage.MenuPages.BluetoothDevices);
                }
            }
            RaisePropertyChanged<string>(() => BTState);
        }

        /// <summary>
        /// A new collection is created each time instead of clearing the old one, and MenuItems is
        /// raised so bindings pick up the new instance.
        /// </summary>
        private void RebuildMenu()
        {
            if (CurrentMenu == null)
            {
                _menuItems = new ObservableCollection<BaseMenuItemViewModel>();
                _menuText = string.Empty;
                RaisePropertyChanged<string>(() => MenuText);
                RaisePropertyChanged<ObservableCollection<BaseMenuItemViewModel>>(() => MenuItems);
                RaisePropertyChanged<bool>(() => BackVisible);
                _networkActivityImageIndex = 0;
                RaisePropertyChanged<ImageSource>(() => ActivityImage);
            }
            else
            {
                _menuItems = new ObservableCollection<BaseMenuItemViewModel>();
                // Items are built only while connected. Entries for which CreateMenuItem returns
                // null are left out.
                if (App.ConnectionState)
                {
                    for (int i = 0; i < CurrentMenu.ItemCount; i++)
                    {
                        IMenuItem internalMenuItem = CurrentMenu.GetItemByIndex(i);
                        var externalMenuItem = BaseMenuItemViewModel.CreateMenuItem(internalMenuItem, this);
                        if (externalMenuItem != null)
                            _menuItems.Add(externalMenuItem);
                    }
                }

                // The "Device Status" label is replaced by a localized title. Any other label
                // shows only while attached and non-empty.
                if (CurrentMenu.Label.Equals("Device Status"))
                {
                    _menuText = TextResource.DeviceStatusTitleID;
                }
                else
                    _menuText = !string.IsNullOrEmpty(CurrentMenu?.Label) && AttachedToDevice ? CurrentMenu.Label : string.Empty;
                RaisePropertyChanged<string>(() => MenuText);
                RaisePropertyChanged<ObservableCollection<BaseMenuItemViewModel>>(() => MenuItems);
                RaisePropertyChanged<bool>(() => BackVisible);

                _networkActivityImageIndex = 0;
                RaisePropertyChanged<ImageSource>(() => ActivityImage);
            }
        }

        private void BTBurst(bool flag)
        {
            _burstVisible = flag;
            RaisePropertyChanged<bool>(() => BurstVisible);
        }

        /// <summary>
        /// Dispatches the engine's method dialog requests. Both dialog cases close the loading
        /// dialog opened by ExecuteMethod before navigating.
        /// </summary>
        public void MethodData(IMethodData data)
        {
         
            switch (data.Op)
            {
                case MethodDlgCodes.MethodDialog:
                    // Stored in a static field before navigating, so the method page finds the
                    // data when it opens.
                    MethodViewModel.methodData = data;
                    UserDialogs.Instance.HideLoading();
                    Task.Run(() => HomePage.Instance.SetDetailPageTask(HomePage.MenuPages.Method));
                    break;

                case MethodDlgCodes.MessageBox:
                    UserDialogs.Instance.Alert(data.MessageBoxSting, data.Title);
                    break;

                case MethodDlgCodes.EndDialog:
                    UserDialogs.Instance.HideLoading();

                    break;

                case MethodDlgCodes.MenuDialog:
                    UserDialogs.Instance.HideLoading();

                    // Keeps the menu recorded by ExecuteMethod when there is one. Otherwise the
                    // current menu is recorded, so Active can return to it.
                    if (OrigmenuID == 0)
                        OrigmenuID = CurrentMenu.Id;

                    bMenuDialogWasRun = true;
                    menuDlgDlgData = data;
                    menuDialogItem = data.MenuItem;

                    Task.Run(() => HomePage.Instance.SetDetailPageTask(HomePage.MenuPages.MenuDialog));

                    break;

                // A redraw request is received and ignored here.
                case MethodDlgCodes.EndDialogRedrawMenu:
                    break;
            }
        }

        /// <summary>
        /// Opens a fixed engine menu id. If it is missing, an alert shows and the previous menu
        /// stays current. RebuildMenu then replaces its "Device Status" label with the localized
        /// title.
        /// </summary>
        private void DeviceStatus()
        {
            IScreenMenu lastMenu = CurrentMenu;
            CurrentMenu = MenuControl.NewMenu(3724541961u);

            if (CurrentMenu == null)
            {
                UserDialogs.Instance.Alert(TextResource.DeviceStatusErrorID);
                CurrentMenu = lastMenu;
            }
            else
                RebuildMenu();
        }

        /// <summary>
        /// Opens engine menu 1001, with the same restore-on-failure handling as DeviceStatus.
        /// </summary>
        private void HotKey()
        {
            IScreenMenu lastMenu = CurrentMenu;
            CurrentMenu = MenuControl.NewMenu(1001u);

            if (CurrentMenu == null)
            {
                UserDialogs.Instance.Alert("Hot Key menu not found");
                CurrentMenu = lastMenu;
            }
            else
                RebuildMenu();
        }
    }
}
