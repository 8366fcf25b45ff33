/*
 * Shows a two-level browser over the network list in App.Hart._strGatewayNetwork: first one row
 * per master, then the devices under a chosen master. The constructor and Scan clear that shared
 * list, ask the native service to refill it when connected, and then Update rebuilds Items from
 * it. Update reads _currentManuf to decide which level to build. Picking a master row through Item
 * sets _currentManuf and rebuilds, and Back clears it or leaves the page from the top level.
 * Picking a device row copies identifiers from App.Hart.edFoundDevices into App.Hart and opens the
 * device explorer.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using DaltaNor.DependencyObjects;
using DaltaNor.Style;
using DaltaNor.TextResources;
using Acr.UserDialogs;
using GalaSoft.MvvmLight;
using Xamarin.Forms;
using System.Linq.Expressions;
using DaltaNor.Views;

//this view model is for the Gateway Network page

namespace DaltaNor.ViewModels
{
    public class GatewayNetworkViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// The same collection instance is always cleared and refilled in place, so a view bound to
        /// Items keeps a valid reference.
        /// </summary>
        private readonly ObservableCollection<DirFile> _items = new ObservableCollection<DirFile>();
        /// <summary>
        /// The master whose devices are shown; an empty string means the top-level master list.
        /// Update, Back and the Item setter all branch on it.
        /// </summary>
        private string _currentManuf;
        private DirFile _selectedItem;

        public GatewayNetworkViewModel()
        {
            BackCommand = new Command(Back);
            ScanCommand = new Command(Scan);

            _currentManuf = "";
            // Emptied before any refill so FillNetwork starts from an empty list.
            App.Hart._strGatewayNetwork.Clear();
            INativeServices nativeServices = DependencyService.Get<INativeServices>();
            // Without a connection the list stays empty, the path shows the network error, and the
            // button gets the scan label so the user can try again.
            if (nativeServices.GetIsConnected())
            {
                ShowNetwork(nativeServices.FillNetwork());
            }
            else
            {
                UserDialogs.Instance.Alert(TextResource.GatewayNetworkPage_InternetErrorID, TextResource.GatewayNetworkPage_ErrorID, null);
                BackVisible = false;
                CurrentPath = TextResource.GatewayNetworkPage_NetworkErrorID;
                ButtonText = TextResource.GatewayNetworkPage_ScanID;

                RaisePropertyChanged(() => BackVisible);
                RaisePropertyChanged(() => CurrentPath);
                RaisePropertyChanged(() => ButtonText);
            }
        }

        public string CurrentPath { get; set; } = string.Empty;
        public string ButtonText { get; set; } = string.Empty;

        public ObservableCollection<DirFile> Items
        {
            get { return _items; }
        }

        public DirFile Item
        {
            get { return _selectedItem; }
            set
            {
                // Set before the null check, so even a null selection marks Back as visible; the
                // change is raised later, when Update runs.
                BackVisible = true;

                if (value == null) return;

                _selectedItem = value;
                RaisePropertyChanged(() => Item);

                RaisePropertyChanged(() => Items);

                // Master rows carry the master in both fields, so IsManuf is true for them; device
                // rows built by Update have an empty manufacturer.
                if (value.IsManuf)
                {
                    _currentManuf = value.Manufacturer;
                    _selectedItem = null;
                    Update();
                }
                else
                {
                    RaisePropertyChanged(() => Item);
                    // The search starts at index 1, so the entry at index 0 is never matched by
                    // tag; it only supplies the nManID, nDeviceType and nDeviceID fields once a
                    // match is found. If no tag matches, App.Hart keeps its earlier values and
                    // navigation still happens.
                    for (int i = 1; i < App.Hart.edFoundDevices.Length; i++)
                    {
                        if (App.Hart.edFoundDevices[i].strLongTag == Item.DeviceName)
                        {
                            // & 255 keeps the low byte, e.g. 0x1A3F gives 0x3F.
                            App.Hart.nManID = (byte)(App.Hart.edFoundDevices[0].wManID & 255);
                            App.Hart.nDeviceType = (byte)(App.Hart.edFoundDevices[0].wDeviceType & 255);
                            App.Hart.nDeviceID_1 = App.Hart.edFoundDevices[0].DeviceID_1;
                            App.Hart.nDeviceID_2 = App.Hart.edFoundDevices[0].DeviceID_2;
                            App.Hart.nDeviceID_3 = App.Hart.edFoundDevices[0].DeviceID_3;

                            // >> 8 keeps the high byte of the matched entry's wDeviceType, e.g.
                            // 0x1A3F gives 0x1A, while the next line takes its low byte, 0x3F.
                            App.Hart.nInstManID = (byte)(App.Hart.edFoundDevices[i].wDeviceType >> 8);
                            App.Hart.nInstDeviceType = (byte)(App.Hart.edFoundDevices[i].wDeviceType & 255);
                            App.Hart.nInstDeviceID_1 = App.Hart.edFoundDevices[i].DeviceID_1;
                            App.Hart.nInstDeviceID_2 = App.Hart.edFoundDevices[i].DeviceID_2;
                            App.Hart.nInstDeviceID_3 = App.Hart.edFoundDevices[i].DeviceID_3;
                            App.Hart.nInstIOCard = App.Hart.edFoundDevices[i].Card;
                            App.Hart.nInstIOChannel = App.Hart.edFoundDevices[i].Channel;
                         
                            break;
                        }
                    }
                    _selectedItem = null;
                    // Flags are set before the page switch, so the device explorer knows a device
                    // was picked from here.
                    DeviceExplorerViewModel.Instance.bDeviceSelected = true;
                    App.Hart.bFromNew = true;
                    HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);

                }
            }
        }

        public bool BackVisible { get; private set; }

        public override GridLength MainBodyHeight
        {
            get { return new GridLength(0.73, GridUnitType.Star); }
        }

        #region commands

        public ICommand BackCommand { get; private set; }
        public ICommand ScanCommand { get; private set; }
        #endregion

        /// <summary>
        /// While the page is active, the app's BackPressed message runs Back; Inactive removes the
        /// subscription.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<App>(this, "BackPressed", sender => Back());
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        /// <summary>
        /// Rebuilds Items for the current level and raises every bound property. It expects the
        /// list to hold at least one entry, because index 0 is read without a check. At the top
        /// level it adds one row per run of consecutive entries with the same strMaster, so masters
        /// [A,A,B,A] give rows A, B, A, which become A, A, B after sorting.
        /// </summary>
        private void Update()
        {
            _items.Clear();

            int i = App.Hart._strGatewayNetwork.Count;
            int j = 0;
            bool bMaster;
            bool bCont=true;
            string runMaster;
            Hart.NetworkPair entry;
            if (_currentManuf == "")
            {
                // j walks the list. The inner loop moves j past the current master's run and stops
                // at the first entry with a different master, or ends both loops at the last
                // index.
                while(bCont)
                {               
                    entry = App.Hart._strGatewayNetwork[j];
                    _items.Add(new DirFile(entry.strMaster, entry.strMaster));

                    runMaster = entry.strMaster;
                    bMaster = false;
                    while(bMaster==false)
                    {
                        if (j < (i - 1))
                        {
                            entry = App.Hart._strGatewayNetwork[j+1];
                            if (runMaster != entry.strMaster)
                            {
                                bMaster = true;
                            }
                            j++;
                        }
                        else
                        {
                            bMaster = true;
                            bCont = false;
                        }
                    }
                }
            }
            else
            {
                // Device level: one row for each entry whose master matches, in list order until
                // the sort below.
                while (bCont)
                {
                    entry = App.Hart._strGatewayNetwork[j];
                    if (entry.strMaster == _currentManuf)
                    {
                        _items.Add(new DirFile("", entry.strDevice));
                    }
                    if (j < (i - 1)) j++;
                    else bCont = false;
                }
            }

            if (_currentManuf == "")
            {
                // The path shows the master of the first list entry, taken from the list order and
                // not the sorted rows.
                entry = App.Hart._strGatewayNetwork[0];
                CurrentPath = entry.strMaster;
                BackVisible = false;

                // ToList runs the deferred sort before Clear; without it, the foreach would sort
                // the already emptied collection and add nothing.
                var sorted = _items.OrderBy(o => o.Manufacturer).ToList();
                _items.Clear();
                foreach (var item in sorted) _items.Add(item);
            }
            else
            {
                CurrentPath = _currentManuf;
                var sorted = _items.OrderBy(o => o.DeviceName).ToList();
                _items.Clear();
                foreach (var item in sorted) _items.Add(item);
            }

            _selectedItem = null;
            ButtonText = TextResource.GatewayNetworkPage_ScanID;

            RaisePropertyChanged(() => Items);
            RaisePropertyChanged(() => BackVisible);
            RaisePropertyChanged(() => CurrentPath);
            RaisePropertyChanged(() => ButtonText);
        }


        /// <summary>
        /// Lists the network FillNetwork found; when it found none, says the gateway can't be
        /// reached and offers Retry
        /// </summary>
        private void ShowNetwork(bool bOK)
        {
            if (bOK) Update();
            else
            {
                UserDialogs.Instance.Alert("Error opening socket. Check the IP Address", TextResource.GatewayNetworkPage_ErrorID, null);
                ButtonText = "Retry";
                RaisePropertyChanged(() => ButtonText);
            }
        }

        /// <summary>
        /// Reached from the back button and from BackPressed. In a master's device list it returns
        /// to the master list. At the top level it leaves for the device explorer.
        /// </summary>
        private void Back()
        {
            if (_currentManuf == "")
            {
                // Unsubscribed here as well as in Inactive, so no later back press reaches this
                // page once it has left.
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
            }
            else
            {
                _currentManuf = "";
                Update();
            }
        }

        /// <summary>
        /// Repeats the constructor's loading steps on demand, starting from a cleared list.
        /// </summary>
        private void Scan()
        {
            App.Hart._strGatewayNetwork.Clear();

            INativeServices nativeServices = DependencyService.Get<INativeServices>();
            if (nativeServices.GetIsConnected())
            {
                ShowNetwork(nativeServices.FillNetwork());
            }
            else
            {
                UserDialogs.Instance.Alert(TextResource.GatewayNetworkPage_InternetErrorID, TextResource.GatewayNetworkPage_ErrorID, null);
                BackVisible = false;
                CurrentPath = TextResource.GatewayNetworkPage_NetworkErrorID;
                ButtonText = TextResource.GatewayNetworkPage_ScanID;

                RaisePropertyChanged(() => BackVisible);
                RaisePropertyChanged(() => CurrentPath);
                RaisePropertyChanged(() => ButtonText);
            }
        }

        /// <summary>
        /// One browser row: a master row when the manufacturer is non-empty, otherwise a device
        /// row. Name and Image pick the text and icon by IsManuf.
        /// </summary>
        public class DirFile
        {
            readonly string _manufacturer;
            readonly string _deviceName;
            
            public DirFile(string manufacturer, string deviceName)
            {
                _manufacturer = manufacturer;
                _deviceName = deviceName;
            }

            public bool IsManuf
            {
                get { return _manufacturer != ""; }
            }

            public bool IsDevice
            {
                get { return _deviceName != ""; }
            }

            public string Manufacturer
            {
                get { return _manufacturer; }
            }

            public string DeviceName
            {
                get { return _deviceName; }
            }

            public string Name
            {
                get { return IsManuf ? _manufacturer : _deviceName; }
            }

            public ImageSource Image
            {
                get { return IsManuf ? _folderImage : _fileImage; }
            }

            /// <summary>
            /// Loaded once and shared by every row.
            /// </summary>
            private static ImageSource _folderImage = ImageSource.FromFile(ImageResources.Adapter);
            private static ImageSource _fileImage = ImageSource.FromFile(ImageResources.Device);
            private static ImageSource _gwImage = ImageSource.FromFile(ImageResources.Gateway);
        }
    }
}
