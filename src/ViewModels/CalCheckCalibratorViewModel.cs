/*
 * Shows the calibrators saved in CalibratorData.txt as a list and routes the user to the detail,
 * edit and define pages. Each call to Active refreshes the column labels, rebuilds the list
 * through Update and subscribes to the App "BackPressed" message. Inactive and Back drop that
 * subscription again. Choosing an Item copies its fields into the shared detail view model, and
 * NewCommand blanks the shared edit view model and marks it as a new entry. Each row is a DirFile
 * whose column widths use the same values as this page's Width properties.
 */
using Acr.IO;
using DaltaNor.DependencyObjects;
using DaltaNor.TextResources;
using DaltaNor.Views;
using GalaSoft.MvvmLight;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;
using Acr.UserDialogs;
using System.IO;

namespace DaltaNor.ViewModels
{
    public class CalCheckCalibratorViewModel : BaseMenuPageViewModel
    {
        #region Fields

        /// <summary>
        /// Created once and never replaced, because it is readonly. Update clears and refills this
        /// same instance, so anything bound to Items keeps seeing the current rows.
        /// </summary>
        private readonly ObservableCollection<DirFile> _items;
        /// <summary>
        /// Set to null in the constructor and again after every successful reload, so an old
        /// selection never outlives a refresh.
        /// </summary>
        private DirFile _selectedItem;
        /// <summary>
        /// Ends with a slash, so Update can append the bare file name to it.
        /// </summary>
        private string databasePath;

        #endregion

        /// <summary>
        /// Wires the commands and builds the data path, but loads nothing. Items stays empty until
        /// Active calls Update.
        /// </summary>
        public CalCheckCalibratorViewModel()
        {
            _items = new ObservableCollection<DirFile>();

            BackCommand = new Command(Back);
            NewCommand = new Command(NewCalibrator);

            IFileServices FileSys = DependencyService.Get<IFileServices>();
            string sExtStorageDirectory = FileSys.ExternalStoragePath;
            // The ZenroTra folder, where the edit page saves calibrators, is built once from the
            // external storage root. Update expects the calibrator file directly inside it.
            databasePath = sExtStorageDirectory + "/ZenroTra/";

            _selectedItem = null;

            RaisePropertyChanged(() => Items);
        }

        #region Properties

        /// <summary>
        /// Star widths are proportional shares of the row. On a phone the five columns sum to
        /// 0.05+0.25+0.25+0.2+0.25 = 1.0, and on a tablet to 0.05+0.30+0.25+0.2+0.3 = 1.1. For
        /// example, Width2 on a tablet gets 0.30/1.1, about 27% of the width. Only Width2 and
        /// Width5 differ by idiom.
        /// </summary>
        public GridLength Width1
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.05, GridUnitType.Star);
                else
                    return new GridLength(0.05, GridUnitType.Star);
            }
        }

        public GridLength Width2
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.30, GridUnitType.Star);
                else
                    return new GridLength(0.25, GridUnitType.Star);
            }
        }
        public GridLength Width3
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.25, GridUnitType.Star);
                else
                    return new GridLength(0.25, GridUnitType.Star);
            }
        }
        public GridLength Width4
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.2, GridUnitType.Star);
                else
                    return new GridLength(0.2, GridUnitType.Star);
            }
        }
        public GridLength Width5
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Tablet)
                    return new GridLength(0.3, GridUnitType.Star);
                else
                    return new GridLength(0.25, GridUnitType.Star);
            }
        }

        public ObservableCollection<DirFile> Items { get { return _items; } }

        /// <summary>
        /// The new value must not be null, because its fields are read right away. The setter drops
        /// the back subscription first, so this hidden list no longer reacts to the back key. It
        /// then shows the detail page, copies the four fields onto the shared detail instance, and
        /// raises a change for each so that instance's bindings refresh.
        /// </summary>
        public DirFile Item
        {
            get { return _selectedItem; }
            set
            {
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");

                _selectedItem = value;
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckCalibratorDetail);
                CalCheckCalibratorDetailViewModel.Instance.Manufacturer = _selectedItem.Manufacturer;
                CalCheckCalibratorDetailViewModel.Instance.Model = _selectedItem.Model;
                CalCheckCalibratorDetailViewModel.Instance.SerialNum = _selectedItem.SerialNum;
                CalCheckCalibratorDetailViewModel.Instance.ExpDate = _selectedItem.ExpDate;

                CalCheckCalibratorDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailViewModel.Instance.Manufacturer);
                CalCheckCalibratorDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailViewModel.Instance.Model);
                CalCheckCalibratorDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailViewModel.Instance.SerialNum);
                CalCheckCalibratorDetailViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailViewModel.Instance.ExpDate);

            }
        }
        public bool BackVisible { get; private set; }

        /// <summary>
        /// This one tests for Phone, while the Width properties test for Tablet. Any idiom other
        /// than phone therefore gets 0.83 here.
        /// </summary>
        public override GridLength MainBodyHeight
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.80, GridUnitType.Star);
                else
                    return new GridLength(0.83, GridUnitType.Star);
            }
        }
        #endregion
        /// <summary>
        /// ManufTxt, SNTxt and ExpDateTxt give shorter labels on phones. Active raises their
        /// changes on every activation.
        /// </summary>
        public string ManufTxt
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return "Manuf";
                else
                    return "Manufacturer";
            }
        }
        public string SNTxt
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return "SN";
                else
                    return "Serial Number";
            }
        }
        public string ExpDateTxt
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return "Exp Date";
                else
                    return "Expiration Date";
            }
        }
        #region Commands

        public ICommand BackCommand { get; private set; }
        public ICommand NewCommand { get; private set; }

        #endregion

        #region BaseViewModel overrides

        /// <summary>
        /// The order is labels first, then a reload from the file, then the back subscription.
        /// Because Update runs on every activation, changes made to the file since the last visit
        /// appear here.
        /// </summary>
        public override void Active()
        {

            RaisePropertyChanged(() => ManufTxt);
            RaisePropertyChanged(() => SNTxt);
            RaisePropertyChanged(() => ExpDateTxt);
            Update();
            MessagingCenter.Subscribe<App>(this, "BackPressed", OnBackPressed);
        }

        /// <summary>
        /// Without this, a back press made while another page is shown would still call Back here
        /// and switch pages.
        /// </summary>
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        #endregion

        #region Private methods

        /// <summary>
        /// The list is cleared before the existence check. A missing file therefore leaves an empty
        /// list with an alert, and the early return skips the null reset of the selection and the
        /// change notifications.
        /// </summary>
        private void Update()
        {
            _items.Clear();

            if (!FileSystem.Current.AppData.FileExists(databasePath + "CalibratorData.txt"))
            {
                UserDialogs.Instance.Alert("No saved Calibrators", TextResource.CalCheckListPage_CalCheckErrorID);
                return;
            }

            IFile file = FileSystem.Current.AppData.GetFile(databasePath + "CalibratorData.txt");
            StreamReader sReader = new StreamReader(file.OpenRead());

            string sLine;
            int iIndex;
            int x;
            int iID = 0;

            while (!sReader.EndOfStream)
            {
                sLine = sReader.ReadLine();
                string sManufacturer, sModel, sSN, sExpDate;

                // Each line must hold at least three commas. Manufacturer, model and serial number
                // take the text between them, and everything after the third comma becomes the
                // expiry date. A line with fewer commas, or a blank one, is skipped.
                if (sLine.Split(',').Length < 4)
                {
                    // Incremented before continue so that the next line keeps its true line
                    // number.
                    iID++;
                    continue;
                }
                // Traced on "A,B,C,D": the first comma is at 1, giving manufacturer "A". The next
                // comma is at 3, so Substring(2,1) gives model "B". The next is at 5, so
                // Substring(4,1) gives serial "C", and Substring(6) gives "D". Any further commas
                // stay inside the date, so "A,B,C,D,E" yields "D,E".
                iIndex = sLine.IndexOf(',');
                sManufacturer = sLine.Substring(0, iIndex);

                x = iIndex;
                iIndex = sLine.IndexOf(',', iIndex + 1);
                sModel = sLine.Substring(x + 1, iIndex - x - 1);

                x = iIndex;
                iIndex = sLine.IndexOf(',', iIndex + 1);
                sSN = sLine.Substring(x + 1, iIndex - x - 1);

                x = iIndex;
                sExpDate = sLine.Substring(x + 1);

                _items.Add(new DirFile(iID.ToString(), sManufacturer, sModel, sSN, sExpDate));

                iID++;
            }

            // Closes the reader and, with it, the stream opened by file.OpenRead.
            sReader.Dispose();
          
            _selectedItem = null;

            RaisePropertyChanged(() => Items);
            RaisePropertyChanged(() => BackVisible);
        }


        /// <summary>
        /// Drops the back subscription before switching, so the define page does not inherit this
        /// page's handler.
        /// </summary>
        private void Back()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckDefine);
        }

        /// <summary>
        /// The edit page is shown first, and then its shared instance is blanked. The property
        /// change events make the edit page show empty fields rather than values left from an
        /// earlier edit. Setting bNewCalibrator tells that instance the entry is new rather than
        /// one chosen from this list.
        /// </summary>
        private void NewCalibrator()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.CalCheckCalibratorDetailEdit);

            CalCheckCalibratorDetailEditViewModel.Instance.Manufacturer = string.Empty;
            CalCheckCalibratorDetailEditViewModel.Instance.Model = string.Empty;
            CalCheckCalibratorDetailEditViewModel.Instance.SerialNum = string.Empty;
            CalCheckCalibratorDetailEditViewModel.Instance.ExpDate = string.Empty;

            CalCheckCalibratorDetailEditViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailEditViewModel.Instance.Manufacturer);
            CalCheckCalibratorDetailEditViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailEditViewModel.Instance.Model);
            CalCheckCalibratorDetailEditViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailEditViewModel.Instance.SerialNum);
            CalCheckCalibratorDetailEditViewModel.Instance.RaisePropertyChanged(() => CalCheckCalibratorDetailEditViewModel.Instance.ExpDate);
                        
            CalCheckCalibratorDetailEditViewModel.Instance.bNewCalibrator = true;
        }

        /// <summary>
        /// Handler for the App "BackPressed" message. The sender is ignored, and the hardware back
        /// key behaves exactly like BackCommand.
        /// </summary>
        private void OnBackPressed(App sender)
        {
            Back();
        }

        #endregion

        #region DirFile class

        /// <summary>
        /// One read-only row of the list, built by Update from a single file line. Index holds the
        /// line number as text, and the other four values are the comma-separated fields.
        /// </summary>
        public class DirFile
        {
            private readonly string _index;
            private readonly string _manufacturer;
            private readonly string _model;
            private readonly string _sn;
            private readonly string _expDate;

            public DirFile(string index, string manufacturer, string model, string sn, string expDate)
            {
                _index = index;
                _manufacturer = manufacturer;
                _model = model;
                _sn = sn;
                _expDate = expDate;
            }
            public string Index { get { return _index; } }
            public string Manufacturer { get { return _manufacturer; } }
            public string Model { get { return _model; } }
            public string SerialNum { get { return _sn; } }
            public string ExpDate { get { return _expDate; } }

            /// <summary>
            /// These repeat the page's Width1 to Width5 values per row, with the same idiom rules,
            /// so each row carries the widths for its own columns.
            /// </summary>
            public GridLength Width1
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.05, GridUnitType.Star);
                    else
                        return new GridLength(0.05, GridUnitType.Star);
                }
            }

            public GridLength Width2
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.30, GridUnitType.Star);
                    else
                        return new GridLength(0.25, GridUnitType.Star);
                }
            }
            public GridLength Width3
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.25, GridUnitType.Star);
                    else
                        return new GridLength(0.25, GridUnitType.Star);
                }
            }
            public GridLength Width4
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.2, GridUnitType.Star);
                    else
                        return new GridLength(0.2, GridUnitType.Star);
                }
            }
            public GridLength Width5
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Tablet)
                        return new GridLength(0.3, GridUnitType.Star);
                    else
                        return new GridLength(0.25, GridUnitType.Star);
                }
            }
        }

        #endregion
    }
}
