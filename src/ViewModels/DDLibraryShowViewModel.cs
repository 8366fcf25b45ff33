/*
 * Shows the device descriptions in App.Hart._strDDLibraryEntry as a two-level list: first the
 * manufacturers, then the devices of one chosen manufacturer. The constructor points
 * App.Hart.Service storage at the DD library folder under external storage and builds the list
 * only if "DD Library Rev.dvm" exists there. Update parses each entry string into DirFile items
 * and sorts them; an empty _currentManuf means the manufacturer level. Choosing a manufacturer
 * through Item drills in, Back climbs out or leaves for the DD library page, and AddFile opens the
 * file picker page.
 */
namespace DaltaNor.ViewModels
{
    using Acr.IO;
    using DaltaNor.DependencyObjects;
    using GalaSoft.MvvmLight;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using Xamarin.Forms;
    using DaltaNor.Style;
    using DaltaNor.TextResources;
    using DaltaNor.Views;
    using Acr.UserDialogs;

    public class DDLibraryShowViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// "" marks the top level. Otherwise it holds the manufacturer text exactly as parsed, such
        /// as "Acme, 000042".
        /// </summary>
        private string _currentManuf;
        private readonly ObservableCollection<DirFile> _items = new ObservableCollection<DirFile>();
        private DirFile _selectedItem;
        private string libraryPath;

        /// <summary>
        /// Header text: the prefixed library path at the top level, or the manufacturer once
        /// drilled in.
        /// </summary>
        public string CurrentPathShort { get; set; } = string.Empty;

        public DDLibraryShowViewModel()
        {
            BackCommand = new Command(Back);
            AddFileCommand = new Command(AddFile);

            _currentManuf = "";
            IFileServices fileService = DependencyService.Get<IFileServices>();
            libraryPath = fileService.ExternalStoragePath + StringResources.DDLibraryDirectory;
            App.Hart.Service.SetStoragePath(libraryPath);
            CurrentPathShort = libraryPath;

            string strDDLibraryStore = libraryPath + "/DD Library Rev.dvm";

            // If the file is missing, an alert shows and Update never runs, so Items stays empty
            // and the header keeps the raw library path.
            if (!fileService.FileExist(strDDLibraryStore))
            {
                UserDialogs.Instance.Alert(TextResource.DDLibraryErrorTextID, TextResource.DDLibraryErrorID);
            }
            else
                Update();
        }

        public ObservableCollection<DirFile> Items => _items;

        public DirFile Item
        {
            get => _selectedItem;
            set
            {
                // A null value is ignored, so the view clearing its selection changes no state.
                if (value == null)
                    return;

                BackVisible = true;
                _selectedItem = value;
                RaisePropertyChanged(() => Item);
                RaisePropertyChanged(() => Items);

                // A manufacturer pick drills into its devices. A device pick only stays selected.
                if (value.IsManuf)
                {
                    _currentManuf = value.Manufacturer;
                    _selectedItem = null;
                    Update();
                }
                else
                {
                    RaisePropertyChanged(() => Item);
                }
            }
        }

        public bool BackVisible { get; private set; }

        public override GridLength MainBodyHeight => new GridLength(0.73, GridUnitType.Star);

        public ICommand BackCommand { get; private set; }

        public ICommand AddFileCommand { get; private set; }

        public override void Active()
        {
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Back());
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        private void Update()
        {
            string temp1, temp2, temp3, displayName;
            // Both loops read index 0 before they check cnt, so the entry list must hold at least
            // one element.
            int cnt = App.Hart._strDDLibraryEntry.Count;
            int x = 0;
            int i, indx;
            bool exitLoop;
            bool more = true;

            _items.Clear();

            // Each entry has two leading characters skipped, then the manufacturer text up to
            // ",D>". An entry without ",D>" makes Substring throw.
            if (_currentManuf == "")        //Show manufactures
            {
                while (more)
                {
                    temp1 = App.Hart._strDDLibraryEntry[x];
                    i = temp1.IndexOf(",D>");
                    temp3 = temp1.Substring(2, i - 2);

                    // The "Standard, 000000" group is left out of the list, but its run of entries
                    // is still stepped over.
                    if (temp3 != "Standard, 000000")
                        _items.Add(new DirFile(temp3, ""));

                    exitLoop = false;
                    // Advances x past the run of entries that share temp3, so only consecutive
                    // repeats merge. Trace with manufacturers A, A, B: add A, x goes to 1 then 2;
                    // add B; x is at the last index, so the loops end with items A and B.
                    while (!exitLoop)
                    {
                        if (x < cnt - 1)
                        {
                            temp1 = App.Hart._strDDLibraryEntry[x + 1];
                            i = temp1.IndexOf(",D>");
                            temp2 = temp1.Substring(2, i - 2);
                            if (temp3 != temp2)
                            {
                                x++;
                                exitLoop = true;
                            }
                            else
                                x++;
                        }
                        else
                        {
                            exitLoop = true;
                            more = false;
                        }
                    }
                }
            }
            else                       // Show devices
            {
                // Scans every entry and keeps those whose manufacturer text equals _currentManuf
                // exactly.
                while (more)
                {
                    temp1 = App.Hart._strDDLibraryEntry[x];
                    i = temp1.IndexOf(",D>");
                    temp3 = temp1.Substring(2, i - 2);
                    if (temp3 == _currentManuf)
                    {
                        // Trace with "xxAcme, 1,D>Meter,R>03,01,f8": temp1 becomes "Meter", temp2
                        // "03", and temp4 "f8", giving "Meter\n  Rev: 03, DD: f8".
                        displayName = temp1.Substring(i + 1);
                        indx = displayName.IndexOf(",R>");

                        temp1 = displayName.Substring(2, indx - 2);
                        displayName = displayName.Substring(indx + 1);
                        indx = displayName.IndexOf(",");
                        temp2 = displayName.Substring(2, indx - 2);
                        displayName = displayName.Substring(indx + 1);
                        indx = displayName.IndexOf(",");
                        temp3 = displayName.Substring(0, indx);
                        string temp4 = displayName.Substring(indx + 1);

                        // The newline lets DirFile split this into Name and Name2.
                        string dds = temp1 + "\n  Rev: " + temp2 + ", DD: " + temp4;
                        _items.Add(new DirFile("", dds));
                    }
                    if (x < cnt-1)
                        x++;
                    else
                        more = false;
                }
            }

            // The ObservableCollection has no in-place sort, so the sorted copy is re-added after
            // a clear. Manufacturers are ordered by name.
            if (_currentManuf == "")
            {
                CurrentPathShort = TextResource.DDLibraryPage_PathID + libraryPath;
                BackVisible = true;
                var sorted = _items.OrderBy(o => o.Manufacturer).ToList();
                _items.Clear();
                foreach (DirFile item in sorted)
                    _items.Add(item);
            }
            else
            {
                CurrentPathShort = _currentManuf;
                // Devices are ordered by their first line, the device name.
                var sorted = _items.OrderBy(o => o.DeviceName1).ToList();
                _items.Clear();
                foreach (DirFile item in sorted)
                    _items.Add(item);
            }

            _selectedItem = null;
            RaisePropertyChanged(() => Items);
            RaisePropertyChanged(() => BackVisible);
            RaisePropertyChanged(() => CurrentPathShort);
        }

        private void Back()
        {
            // At the top level Back leaves the page. Inside a manufacturer it returns to the
            // manufacturer list.
            if (_currentManuf == "")                // back to main
            {
                // Unsubscribes before leaving, so a later BackPressed does not reach this view
                // model.
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDLibrary);
            }
            else
            {                  // back one (manuf to main)
                _currentManuf = "";
                Update();
            }
        }

        private void AddFile()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDFileSelect);
        }

        /// <summary>
        /// One list row, either a manufacturer (non-empty manufacturer) or a device (display text
        /// split on '\n'). The two icons are static and shared.
        /// </summary>
        public class DirFile
        {
            private readonly string _manufacturer;
            private readonly string _deviceName1;
            private readonly string _deviceName2;
            private static ImageSource _folderImage = ImageSource.FromFile(ImageResources.Folder);
            private static ImageSource _fileImage = ImageSource.FromFile(ImageResources.File);

            public DirFile(string manufacturer, string deviceName)
            {
                _manufacturer = manufacturer;
                // Only a split into exactly two parts fills the device names. Manufacturer rows
                // pass "" and leave both names null, as does a device text holding an extra
                // newline.
                string[] words = deviceName.Split('\n');
                if (words.Length == 2)
                {
                    _deviceName1 = words[0];
                    _deviceName2 = words[1];
                }
            }

            /// <summary>
            /// Decides both the drill-in in Item and the folder icon.
            /// </summary>
            public bool IsManuf => _manufacturer != "";

            public bool IsDevice => _deviceName1 != "";

            public string Manufacturer => _manufacturer;

            public string DeviceName1 => _deviceName1;

            public string DeviceName2 => _deviceName2;

            public string Name => IsManuf ? _manufacturer : _deviceName1;

            public string Name2 => _deviceName2;

            public ImageSource Image => IsManuf ? _folderImage : _fileImage;
        }
    }
}
