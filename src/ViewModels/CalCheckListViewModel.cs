/*
 * Lists saved calibration check records and passes a chosen one on to the detail page. Active
 * reloads the list from CalibrationData.txt in the ZenroTra folder under external storage, parsing
 * each comma-separated line into a DirFile, then subscribes to the app's BackPressed message,
 * which Inactive drops again. Setting Item copies the chosen record's fields into the
 * CalCheckDetailViewModel singleton, raises its change notifications and switches the home page's
 * detail page. Back, Item and the success branch of CalDefine each unsubscribe from BackPressed
 * before they change page, and Active subscribes again when the page comes back.
 */
using Acr.UserDialogs;
using Xamarin.Forms;
using DaltaNor.DependencyObjects;
using GalaSoft.MvvmLight;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DaltaNor.Views;
using DaltaNor.TextResources;
using DaltaNor.Controls;
using System.Collections.ObjectModel;
using System;
using Acr.IO;
using System.IO;

namespace DaltaNor.ViewModels
{
    public class CalCheckListViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// One parsed line of the calibration file. Every value is set once in the constructor and
        /// only read after that. It also carries the column widths that its row binds to.
        /// </summary>
        public class DirFile
        {
            private readonly string _index;
            private readonly string _tag;
            private readonly string _date;
            private readonly string _longtag;
            private readonly string _device;
            private readonly string _filename;
            private readonly string _notes;
            private readonly string _asFound;
            private readonly string _signature;

            /// <summary>
            /// The argument order is index, tag, long tag, device, date, which is not the order the
            /// fields appear in a file line (tag, model, date, long tag). Update passes its values
            /// in this constructor order.
            /// </summary>
            public DirFile(string index, string tag, string longtag, string device, string date, string filename, string notes, string asFound, string signature)
            {
                this._index = index;
                this._tag = tag;
                this._date = date;
                this._longtag = longtag;
                this._device = device;
                this._filename = filename;
                this._notes = notes;
                this._asFound = asFound;
                this._signature = signature;
            }
            public string Index
            {
                get
                {
                    return this._index;
                }
            }

            public string Tag
            {
                get
                {
                    return this._tag;
                }
            }

            public string Date
            {
                get
                {
                    return this._date;
                }
            }

            public string LongTag
            {
                get
                {
                    return this._longtag;
                }
            }
            public string DeviceModel
            {
                get
                {
                    return this._device;
                }
            }
            public string FileName
            {
                get
                {
                    return this._filename;
                }
            }

            public string Notes
            {
                get
                {
                    return this._notes;
                }
            }
            public string AsFoundLeft
            {
                get
                {
                    // Adds a prefix to the stored value, so a calibration type of "Found" reads
                    // "As Found".
                    return "As " + this._asFound;
                }
            }

            public string Signature
            {
                get
                {
                    return this._signature;
                }
            }
            #region Grid Widths

            /// <summary>
            /// Star widths are relative shares of the row. The desktop values add up to
            /// 0.05+0.2+0.40+0.2+0.15 = 1.0, and the other idiom's to 0.06+0.24+0.23+0.3+0.17 =
            /// 1.0, so each set splits the whole row. The view model's own Width1 to Width5 use the
            /// same values, so changing one set without the other puts them out of step.
            /// </summary>
            public GridLength Width1
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                        return new GridLength(0.05, GridUnitType.Star);
                    else
                        return new GridLength(0.06, GridUnitType.Star);
                }
            }

            public GridLength Width2
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                        return new GridLength(0.2, GridUnitType.Star);
                    else
                        return new GridLength(0.24, GridUnitType.Star);
                }
            }

            public GridLength Width3
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                        return new GridLength(0.40, GridUnitType.Star);
                    else
                        return new GridLength(0.23, GridUnitType.Star);
                }
            }

            public GridLength Width4
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                        return new GridLength(0.2, GridUnitType.Star);
                    else
                        return new GridLength(0.3, GridUnitType.Star);
                }
            }

            public GridLength Width5
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                        return new GridLength(0.15, GridUnitType.Star);
                    else
                        return new GridLength(0.17, GridUnitType.Star);
                }
            }
            #endregion
        }

        /// <summary>
        /// Created once and never replaced. Update clears and refills this same instance, so
        /// bindings made to Items keep pointing at the live list.
        /// </summary>
        private readonly ObservableCollection<DirFile> _items;
        private DirFile _selectedItem;
        /// <summary>
        /// Ends in '/', so Update appends the file name to it directly.
        /// </summary>
        private string databasePath;

        /// <summary>
        /// Wires the two commands and fixes the storage path. The list stays empty until Active
        /// runs Update.
        /// </summary>
        public CalCheckListViewModel()
        {
            _items = new ObservableCollection<DirFile>();
            BackCommand = new Command(Back);
            CalCommand = new Command(CalDefine);

            // Records live under the external storage root in the ZenroTra folder. The path is
            // fixed once, when the view model is created.
            var fileService = DependencyService.Get<IFileServices>(); //Reference Dependency Service
            string extPath = fileService.ExternalStoragePath;
            databasePath = extPath + "/ZenroTra/";
            _selectedItem = null;

            RaisePropertyChanged(() => Items);
        }

        #region Grid Widths

        /// <summary>
        /// The same star split as DirFile's widths: each idiom's five values total 1.0.
        /// </summary>
        public GridLength Width1
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                    return new GridLength(0.05, GridUnitType.Star);
                else
                    return new GridLength(0.06, GridUnitType.Star);
            }
        }

        public GridLength Width2
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                    return new GridLength(0.2, GridUnitType.Star);
                else
                    return new GridLength(0.24, GridUnitType.Star);
            }
        }

        public GridLength Width3
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                    return new GridLength(0.40, GridUnitType.Star);
                else
                    return new GridLength(0.23, GridUnitType.Star);
            }
        }

        public GridLength Width4
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                    return new GridLength(0.2, GridUnitType.Star);
                else
                    return new GridLength(0.3, GridUnitType.Star);
            }
        }

        public GridLength Width5
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Desktop) //Wide Screens
                    return new GridLength(0.15, GridUnitType.Star);
                else
                    return new GridLength(0.17, GridUnitType.Star);
            }
        }
        #endregion

        public ObservableCollection<DirFile> Items
        {
            get
            {
                return _items;
            }
        }

        public DirFile Item
        {
            get
            {
                return _selectedItem;
            }

            // The value must be non-null, because its fields are read straight away. The
            // BackPressed handler is removed before the page switch, so this page's Back no longer
            // answers the hardware back button while the detail page shows.
            set
            {
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                _selectedItem = value;
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckDetail);
                CalCheckDetailViewModel.Instance.Tag = _selectedItem.Tag; //Pass to Calibration Detail Page
                CalCheckDetailViewModel.Instance.LongTag = _selectedItem.LongTag;
                CalCheckDetailViewModel.Instance.DeviceType = _selectedItem.DeviceModel;
                CalCheckDetailViewModel.Instance.Date = _selectedItem.Date;
                CalCheckDetailViewModel.Instance.FileName = _selectedItem.FileName;
                CalCheckDetailViewModel.Instance.Notes = _selectedItem.Notes;
                CalCheckDetailViewModel.Instance.AsFoundLeft = _selectedItem.AsFoundLeft;
                CalCheckDetailViewModel.Instance.Signature = _selectedItem.Signature;
                // Built from the label, the zero-based index, the tag and the date. For example,
                // index 0, tag T0000001 and date d1 give "<label> 0: T0000001(d1)".
                CalCheckDetailViewModel.Instance.CurrentCal = TextResource.CalCheckListPage_CalCheckID + " " +
                   _selectedItem.Index + ": " + _selectedItem.Tag + "(" + _selectedItem.Date + ")";
                // Notifications are raised only after all the assignments, so each binding that
                // refreshes already sees the new values of the other fields.
                CalCheckDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckDetailViewModel.Instance.Tag);
                CalCheckDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckDetailViewModel.Instance.LongTag);
                CalCheckDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckDetailViewModel.Instance.DeviceType);
                CalCheckDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckDetailViewModel.Instance.Date);
                CalCheckDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckDetailViewModel.Instance.FileName);
                CalCheckDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckDetailViewModel.Instance.Notes);
                CalCheckDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckDetailViewModel.Instance.AsFoundLeft);
                CalCheckDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckDetailViewModel.Instance.CurrentCal);
            }
        }

        public bool BackVisible
        {
            get;
            private set;
        }

        /// <summary>
        /// Phones get 0.8 star for the main body; every other idiom gets 0.83.
        /// </summary>
        public override GridLength MainBodyHeight
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.8, GridUnitType.Star);
                else
                    return new GridLength(0.83, GridUnitType.Star);
            }
        }

        public ICommand BackCommand
        {
            get;
            private set;
        }

        public ICommand CalCommand
        {
            get;
            private set;
        }

        /// <summary>
        /// Reloads before subscribing, so each visit shows what the file holds at that moment.
        /// </summary>
        public override void Active()
        {
            Update();
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Back());
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        private void Update()
        {
            // Clearing first means a missing file leaves an empty list as well as showing the
            // alert.
            _items.Clear();
            if (!FileSystem.Current.AppData.FileExists(databasePath + "CalibrationData.txt"))
                UserDialogs.Instance.Alert(TextResource.CalCheckListPage_NoSavedCalsID,
                    TextResource.CalCheckListPage_CalCheckErrorID,
                    null);
            else
            {
                string line;
                string signature;
                var reader = new StreamReader(FileSystem.Current.AppData.GetFile(databasePath + "CalibrationData.txt").OpenRead());
                int pos;
                // i is the zero-based line number. It decides the tag width and becomes the
                // record's Index.
                for (int i = 0; !reader.EndOfStream; i++)
                {
                    line = reader.ReadLine();
                    string tag = line;
                    // The tag is a fixed-width prefix: 8 characters on the first line and 9 on
                    // every later line. The character right after it is taken as the separator, so
                    // the next field starts at pos + 1.
                    if (i == 0)
                        pos = 8;
                    else
                        pos = 9;
                    tag = tag.Substring(0, pos);
                    // Each field follows the same pattern: keep the previous separator in start,
                    // find the next comma after it, and take the characters in between. For
                    // example, the first line T0000001,M,d1,Pump,/p/f.csv,n,Found gives tag
                    // T0000001, model M, date d1 and long tag Pump.
                    string model = line;
                    int start = pos;
                    pos = model.IndexOf(',', pos + 1);
                    model = model.Substring(start + 1, (pos - start) - 1);
                    string date = line;
                    start = pos;
                    pos = date.IndexOf(',', pos + 1);
                    date = date.Substring(start + 1, (pos - start) - 1);
                    string longTag = line;
                    start = pos;
                    pos = longTag.IndexOf(',', pos + 1);
                    longTag = longTag.Substring(start + 1, (pos - start) - 1);
                    // A long tag may contain one comma. If the first part is under 32 characters
                    // and the next comma is also under 32 characters further on, both parts are
                    // joined into the long tag. For example, "Pump, A" gives "Pump" and " A",
                    // which are merged into "Pump, A". The record's file path, which follows the
                    // long tag and starts with '/', is never merged, however short.
                    if (longTag.Length < 32) //30 Char name Max + (,100,100,100)
                    {
                        // at is the comma after the following field. A merged long tag runs from
                        // the separator before the long tag up to at, so it keeps its inner comma,
                        // and pos moves to at so that the file path is read next.
                        int at = line.IndexOf(',', pos + 1);
                        if ((at - pos) < 32 && line[pos + 1] != '/')
                        {
                            longTag = line.Substring(start + 1, (at - start) - 1);
                            pos = at;
                        }
                    }
                    // In the example, Pump is under 32 characters but the next field starts with
                    // '/', so no merge happens. file becomes /p/f.csv and notes becomes n.
                    string file = line;
                    start = pos;
                    pos = file.IndexOf(',', pos + 1);
                    file = file.Substring(start + 1, (pos - start) - 1);
                    string notes = line;
                    start = pos;
                    pos = notes.IndexOf(',', pos + 1);
                    notes = notes.Substring(start + 1, (pos - start) - 1);
                    string asFound = line;
                    start = pos;
                    pos = asFound.IndexOf(',', pos + 1);
                    // The last separator is optional. With no further comma, the rest of the line
                    // is the calibration type and the record gets "Not Signed". Otherwise everything
                    // after the comma, including any further commas, is kept as one value.
                    if (pos == -1)
                    {
                        // In the example no comma follows Found, so asFound is Found and the
                        // signature is Not Signed.
                        asFound = asFound.Substring(start + 1);
                        signature = "Not Signed";
                    }
                    else
                    {
                        asFound = asFound.Substring(start + 1, (pos - start) - 1);
                        start = pos;
                        signature = line.Substring(start + 1);
                    }
                    // Index holds the line number as text, so the first record's Index is "0".
                    _items.Add(new DirFile(i.ToString(), tag, longTag, model, date, file, notes, asFound, signature));
                }
                reader.Dispose();

                // The selection is cleared after each successful reload. These notifications are
                // raised only when the file existed.
                _selectedItem = null;
                RaisePropertyChanged(() => Items);
                RaisePropertyChanged(() => BackVisible);
            }
        }

        /// <summary>
        /// Returns to the device explorer. It is also the handler for BackPressed while this page
        /// is active.
        /// </summary>
        private void Back()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
        }

        /// <summary>
        /// Opens the define page only once the device explorer reports DisplayDocumentDevice.
        /// Otherwise it shows an alert and stays on this page, keeping its BackPressed
        /// subscription.
        /// </summary>
        private void CalDefine()
        {
            if (DeviceExplorerViewModel.Instance.DisplayDocumentDevice)
            {
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckDefine);
            }
            else
                UserDialogs.Instance.Alert("Waiting on device to fully load", "CalCheck", null);
        }
    }
}
