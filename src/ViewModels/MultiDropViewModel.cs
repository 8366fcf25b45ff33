/*
 * Polls a range of bus addresses for multidrop devices and lists each one that answers, so the
 * user can pick one to explore. Active or the Poll command reads the start and stop addresses,
 * shows a cancellable loading dialog and chains Update onto a background task. Update sends a
 * discovery request to each address, then a follow-up frame to read the tag, and adds a DirFile
 * row on the main thread for each device that responds. UnPack turns the six packed tag bytes into
 * eight characters. Choosing a row through Item saves the address and range to settings and
 * switches to the device explorer page, while PollCancel sets a flag that the sweep checks before
 * each address.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using Xamarin.Forms;
using Acr.UserDialogs;
using DaltaNor.Views;
using Xfinium.Pdf;

namespace DaltaNor.ViewModels
{
    using Acr.Settings;
    using System.Threading.Tasks;

    #region DirReading
    public class MultiDropViewModel : BaseMenuPageViewModel
    {
        #region DirFile
        /// <summary>
        /// One read-only row of the results list, holding the strings shown in its four columns.
        /// </summary>
        public class DirFile
        {
            private readonly string _index;
            private readonly string _tag;
            private readonly string _addr;
            private readonly string _deviceid;

            public DirFile(string index, string tag, string addr, string deviceid)
            {
                _index = index;
                _tag = tag;
                _addr = addr;
                _deviceid = deviceid;
            }

            public string Index
            {
                get { return _index; }
            }
            public string Tag
            {
                get { return _tag; }
            }
            public string Addr
            {
                get { return _addr; }
            }
            public string DeviceID
            {
                get { return _deviceid; }
            }
            // return our column sizes on the page
            public GridLength Width1
            {
                // Both branches give 0.1 star, and with the three 0.3 columns the shares add up to
                // 1.0, so this column takes a tenth of the row width.
                get
                {
                    if (Device.Idiom == TargetIdiom.Phone)
                        return new GridLength(0.1, GridUnitType.Star);
                    else
                        return new GridLength(0.1, GridUnitType.Star);
                }
            }
            public GridLength Width2
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Phone)
                        return new GridLength(0.3, GridUnitType.Star);
                    else
                        return new GridLength(0.3, GridUnitType.Star);
                }
            }
            public GridLength Width3
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Phone)
                        return new GridLength(0.3, GridUnitType.Star);
                    else
                        return new GridLength(0.3, GridUnitType.Star);
                }
            }
            public GridLength Width4
            {
                get
                {
                    if (Device.Idiom == TargetIdiom.Phone)
                        return new GridLength(0.3, GridUnitType.Star);
                    else
                        return new GridLength(0.3, GridUnitType.Star);
                }
            }
        }
        #endregion

        #region Instance Fields
        /// <summary>
        /// Bound to the list on the page; rows are only cleared or added through
        /// Device.BeginInvokeOnMainThread, because Update runs on a background task.
        /// </summary>
        private readonly ObservableCollection<DirFile> _items;
        private DirFile _selectedItem;
        /// <summary>
        /// Inclusive address range of a sweep, copied from PollStart and PollStop whenever a poll
        /// is started.
        /// </summary>
        private byte _iStart;
        private byte _iStop;
        /// <summary>
        /// Set by PollCancel and read by Update before each address, so a cancel takes effect
        /// between addresses, never in the middle of one.
        /// </summary>
        private bool _bCancel;
        private IProgressDialog progressDialog;
        /// <summary>
        /// Starts completed so the first ContinueWith runs at once; each later sweep is chained
        /// after the previous one, so two sweeps never run together.
        /// </summary>
        private Task _update = Task.CompletedTask;
        #endregion

        #region Constructor
        public MultiDropViewModel()
        {
            _items = new ObservableCollection<DirFile>();
            _bCancel = false;
            BackCommand = new Command(Back);
            PollCommand = new Command(Poll);
            _selectedItem = null;
            RaisePropertyChanged(() => Items);
        }

        // return our column sizes on the page
        public GridLength Width1
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.1, GridUnitType.Star);
                else
                    return new GridLength(0.1, GridUnitType.Star);
            }
        }
        public GridLength Width2
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.3, GridUnitType.Star);
                else
                    return new GridLength(0.3, GridUnitType.Star);
            }
        }
        public GridLength Width3
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.3, GridUnitType.Star);
                else
                    return new GridLength(0.3, GridUnitType.Star);
            }
        }
        public GridLength Width4
        {
            get
            {
                if (Device.Idiom == TargetIdiom.Phone)
                    return new GridLength(0.3, GridUnitType.Star);
                else
                    return new GridLength(0.3, GridUnitType.Star);
            }
        }
        #endregion

        #region Properties
        public ObservableCollection<DirFile> Items { get { return _items; } }

        public DirFile Item
        {
            get { return _selectedItem; }
            // Selecting a row stores its address and the current range under the same settings
            // keys Active reads, sets the two flags described in the comments below, and
            // navigates. The BackPressed handler is dropped first so this view model stops
            // reacting to back presses.
            set
            {
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                _selectedItem = value;
                Settings.Current.Set<string>("PollAddress", _selectedItem.Addr);
                Settings.Current.Set<string>("PollStart", PollStart);
                Settings.Current.Set<string>("PollStop", PollStop);
                App.Hart.bFromNew = true;       // so we don't repoll the device again
                DeviceExplorerViewModel.Instance.bDeviceSelected = true;   // so we don't read the dir too
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
            }
        }
        public bool BackVisible { get; private set; }
        public override GridLength MainBodyHeight
        {
            get
            {
                // Gives the main body 0.68 star of the page height.
                return new GridLength(0.68, GridUnitType.Star);
            }
        }
        public string PollStart { get; set; }
        public string PollStop { get; set; }
        public ICommand BackCommand { get; private set; }
        public ICommand PollCommand { get; private set; }
        #endregion

        #region Public Methods
        public override void Active()
        {
            // Saved values win; otherwise the range defaults to 0 through 15, sixteen addresses.
            if (Settings.Current.Contains("PollStart"))
                PollStart = Settings.Current.Get<string>("PollStart");
            else
                PollStart = "0";
            if (Settings.Current.Contains("PollStop"))
                PollStop = Settings.Current.Get<string>("PollStop");
            else
                PollStop = "15";

            RaisePropertyChanged(() => PollStart);
            RaisePropertyChanged(() => PollStop);

            // Convert.ToByte throws for a stored value that is not a number in 0..255; Poll only
            // saves values that passed byte.TryParse.
            _iStart = Convert.ToByte(PollStart);
            _iStop = Convert.ToByte(PollStop);

            // PollCancel is wired as the dialog's cancel action; Update disposes the dialog when
            // the sweep ends.
            progressDialog = UserDialogs.Instance.Loading("Performing Multidrop Poll", PollCancel, "Tap to Cancel");
            Device.BeginInvokeOnMainThread(() => progressDialog.Show());
            // ContinueWith on the previous task queues this sweep behind any sweep still running,
            // on the default thread pool scheduler.
            _update = _update.ContinueWith(t => Update(), TaskScheduler.Default);

            // Removed again in Inactive, Back and the Item setter.
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) =>
            {
                Back();
            });
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }
        #endregion

        #region Private Methods
        private unsafe void Update()
        {
            // Queued to the main thread like the later Adds, so the clear runs before the rows of
            // this sweep appear.
            Device.BeginInvokeOnMainThread(() => _items.Clear());
            byte j, k;
            int iIndex = 0;
            int i;
            byte[] bData;
            byte[] bData1 = new byte[14];
            byte[] bData2 = new byte[9];
            byte[] bData3 = new byte[200];
            char[] cData = new char[200];
            uint pCS = 0;
            string sTag, sDeviceID;
            bool bFoundAny = false;
            bool bFound;

            _bCancel = false;
            // Master flag from settings, default "1"; when it is 0 the top bit of the first
            // address byte in the follow-up frame is set.
            byte bm = Convert.ToByte(Settings.Current.Get<string>("HARTMaster", "1"));

            for (j = _iStart; j <= _iStop; j++)
            {
                if (_bCancel)
                {
                    break;
                }

                // One discovery request per address; the shape of the reply decides bFound below.
                bData = App.Hart.HartSendDiscoveryMulti(j);
                bFound = false;
                // A mobiLink reply counts only if it has more than three bytes and byte 3 is above
                // 1; on any other link a reply longer than one byte counts.
                if (App.Hart.bmobiLink)
                {
                    if (bData.Length > 3 && bData[3] > 1)
                        bFound = true;
                }
                else
                {
                    if (bData.Length > 1)
                        bFound = true;
                }
                if (bFound)     // got a response from device
                {
                    bFoundAny = true;
                    // Bytes 15..17 read as a big-endian 24-bit number; for 0x01, 0x02, 0x03 that
                    // is 65536 + 512 + 3 = 66051.
                    sDeviceID = String.Format("{0}", (bData[15] * 256 * 256 + bData[16] * 256 + bData[17]));
                    if (!App.Hart.bmobiLink)
                    {
                        // Frame of five 0xFF bytes, then 0x82, two address bytes from reply bytes
                        // 7 and 8, the three ID bytes, 0x0D and a zero byte; the five leading
                        // bytes are left out of the checksum.
                        bData1[0] = 255;
                        bData1[1] = 255;
                        bData1[2] = 255;
                        bData1[3] = 255;
                        bData1[4] = 255;
                        bData1[5] = 0x82;
                        bData1[6] = bData[7];
                        if (bm == 0)
                            bData1[6] |= 0x80;
                        bData1[7] = bData[8];
                        bData1[8] = bData[15];
                        bData1[9] = bData[16];
                        bData1[10] = bData[17];
                        bData1[11] = 0x0D;
                        bData1[12] = 0;
                        bData1[13] = 0;
                        // XOR of bytes 5..12 into byte 13, which starts at zero.
                        for (i = 5; i < 13; i++)
                            bData1[13] ^= bData1[i];
                        bData = App.Hart.HartSendBytesOutWithReply(bData1, 4000, ref pCS);
                    }
                    else
                    {
                        // Same frame without the five leading 0xFF bytes, so the XOR covers bytes
                        // 0..7 into byte 8.
                        bData2[0] = 0x82;
                        bData2[1] = bData[7];
                        if (bm == 0)
                            bData2[1] |= 0x80;
                        bData2[2] = bData[8];
                        bData2[3] = bData[15];
                        bData2[4] = bData[16];
                        bData2[5] = bData[17];
                        bData2[6] = 0x0D;
                        bData2[7] = 0;
                        bData2[8] = 0;
                        for (i = 0; i < 8; i++)
                            bData2[8] ^= bData2[i];
                        bData = App.Hart.HartSendBytesOutWithReply(bData2, 4000, ref pCS);
                    }
                    // if have checksum attempt to get tag
                    // read tag
                    if (pCS == 0)
                    {
                        // unpack tag
                        if (bData != null && bData.Length >= 10 + 6)
                        {
                            // The tag starts at reply offset 10 and takes six packed bytes, hence
                            // the 16-byte minimum; UnPack writes eight characters into bData3.
                            fixed(byte *pd = bData, pd1 = bData3)
                            {
                                UnPack(pd + 10, pd1, 6);
                            }
                            // Only the first eight unpacked bytes form the tag, each widened to a
                            // char.
                            for (i = 0; i < 8; i++)
                            {
                                cData[i] = (char) bData3[i];
                            }
                            sTag = new string(cData, 0, 8);
                        }
                        else
                            sTag = "Error Reading Tag";
                    }
                    else
                    {
                        // try again with other address type
                        bData = App.Hart.HartSendBytesOutWithReply(bData1, 4000, ref pCS);
                        // Same length and checksum tests as the branch above, folded into one
                        // condition.
                        if (pCS == 0 && bData != null && bData.Length >= 10 + 6)
                        {
                            // unpack tag
                            fixed (byte* pd = bData, pd1 = bData3)
                            {
                                UnPack(pd + 10, pd1, 6);
                            }
                            for (i = 0; i < 8; i++)
                            {
                                cData[i] = (char)bData3[i];
                            }
                            sTag = new string(cData, 0, 8);
                        }
                        else
                            sTag = "Error Reading Tag";
                    }
                    // iIndex grows for every polled address, answered or not, so Index is the
                    // offset from the start address: with start 3, a device at 5 shows Index 2 and
                    // Addr 5.
                    DirFile item = new DirFile(iIndex.ToString(), sTag, j.ToString(), sDeviceID);
                    Device.BeginInvokeOnMainThread(() => _items.Add(item));
                }
                iIndex++;
            }
            // Reached after a full sweep and after a cancel alike; the dialog is disposed here on
            // the background thread.
            _selectedItem = null;
            progressDialog.Dispose();
            RaisePropertyChanged(() => Items);
            RaisePropertyChanged(() => BackVisible);

            // Also shown after a cancel that came before any device answered.
            if (!bFoundAny)     // notify there were no devices found
                UserDialogs.Instance.Alert("No devices found!", "Multidrop Error");
        }

        /// <summary>
        /// Each three source bytes become four destination bytes; the destination must hold at
        /// least 22 bytes, since index 21 is always written, and bData3 has 200.
        /// </summary>
        private unsafe void UnPack(byte* pDataStart, byte* pDataDest, byte NumPackedBytes)
        {
            byte j, k, n, NumBytes;
            UInt64 iCur;
            UInt64* up64;
            byte* up8;
            byte[] bTemp = new byte[4];

            for (j = 0; j < 21; j++)
                pDataDest[j] = 0;
            // NumPackedBytes / 3 groups with the remainder dropped; 6 gives 2 groups and
            // destination bytes 0..7.
            NumBytes = (byte)(NumPackedBytes / 3);
            for (k = 0; k < NumBytes; k++)
            {
                bTemp[3] = 0;   // most - word not used
                bTemp[2] = *pDataStart;
                pDataStart++;
                bTemp[1] = *pDataStart;
                pDataStart++;
                bTemp[0] = *pDataStart;
                pDataStart++;
                // 24-bit value with the first source byte highest.
                iCur = (UInt64)(bTemp[2] * 256 * 256 + bTemp[1] * 256 + bTemp[0]);
                // j is a byte, so the loop ends when 0 decrements to 255; the lowest six bits go
                // to position 3, so characters come out in source order.
                for (j = 3; j != 255; j--)
                {
                    bTemp[j] = (byte)(iCur & 0x3F);
                    // A value with bit 0x20 set keeps its value (0x20..0x3F); others get 0x40
                    // added (0x40..0x5F). Packed 0x04, 0x10, 0x41 forms 0x041041, four groups of
                    // 0x01, each giving 0x41.
                    if ((bTemp[j] & 0x20) == 0x20)
                        bTemp[j] &= 0xBF;
                    else
                        bTemp[j] |= 0x40;
                    iCur = iCur >> 6;
                    n = (byte)(k * 4 + j);
                    // Positions past 21 are never written; index 21 gets zero instead.
                    if (n > 21)
                        pDataDest[21] = 0;
                    else
                        pDataDest[n] = bTemp[j];
                }
            }
        }

        /// <summary>
        /// The handler is removed before leaving so later back presses are not handled by this view
        /// model.
        /// </summary>
        private void Back()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer);
        }

        private void Poll()
        {
            // TryParse rejects anything that is not a number in 0..255 before the range is saved
            // or used. The start is not checked against the stop, so a start above the stop polls
            // nothing and gives the no-devices alert.
            if (!byte.TryParse(PollStart, out byte start) || !byte.TryParse(PollStop, out byte stop))
            {
                UserDialogs.Instance.Alert("Poll addresses are numbers from 0 to 255", "Multidrop Error");
                return;
            }
            Settings.Current.Set<string>("PollStart", PollStart);
            Settings.Current.Set<string>("PollStop", PollStop);

            _iStart = start;
            _iStop = stop;

            progressDialog = UserDialogs.Instance.Loading("Performing Multidrop Poll", PollCancel, "Tap to Cancel");
            Device.BeginInvokeOnMainThread(() => progressDialog.Show());
            // Same start-up as in Active: the dialog is shown on the main thread and the sweep is
            // chained after any earlier one.
            _update = _update.ContinueWith(t => Update(), TaskScheduler.Default);
        }
        private void PollCancel()
        {
            // Update checks the flag before each address, so the address in progress finishes
            // first; HideLoading closes the dialog at once while the sweep winds down.
            _bCancel = true;
            UserDialogs.Instance.HideLoading();
        }
        #endregion
    }
    #endregion
}
