/*
 * Connects a HART engine service to the modem link in use, which is Bluetooth or BLE, USB, TCP/IP
 * over Ethernet, or the mobiLink framing. The engine reaches this class through MessagingCenter
 * topics and two registered callbacks. Replies flow back through ReceiveBytesFromModem, which
 * holds `_receiveLock` while it gathers raw bytes into `_packet`, finds a complete frame and gives
 * it to the most recently queued PacketEvent. A sender always sends first, then queues its
 * PacketEvent, then blocks on WaitOne with a timeout. The mobiLink paths add a 6-bit sequence
 * number, a CRC from calc_crc and an acknowledge-poll loop. Status strings of the form "type|text"
 * from the engine drive dialogs, page changes and the configuration service.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Acr.Settings;
using Acr.UserDialogs;
using Xamarin.Forms;
using DaltaNor.TextResources;
using DaltaNor.Style;
using Splat;
using DaltaNor.DependencyObjects;
using MessagingCenter = Xamarin.Forms.MessagingCenter;
using Device = Xamarin.Forms.Device;
using Path = System.IO.Path;
using Acr.IO;
using DaltaNor.Views.Pages;

namespace DaltaNor
{
    /// <summary>
    /// One instance owns the receive buffer, the waiter queue and the sequence counter.
    /// NewDeviceConfirm reaches it through App.Hart, so the code expects that instance to be the
    /// one the app uses.
    /// </summary>
    public class Hart
    {
        /// <summary>
        /// Holds a master string and a device string; the constructor takes them in that order.
        /// </summary>
        public struct NetworkPair
        {
            public string strMaster;
            public string strDevice;

            public NetworkPair(string s1, string s2)
            {
                strMaster = s1;
                strDevice = s2;
            }
        };

        /// <summary>
        /// Hands a reply from the receive path to a blocked sender. The receiver stores packetData
        /// and then calls Set. The AutoResetEvent starts unsignaled and resets after each
        /// successful WaitOne, which lets the discovery and reply loops queue the same instance
        /// again for every round.
        /// </summary>
        public class PacketEvent
        {
            public byte[] packetData;
            public AutoResetEvent packetEvent = new AutoResetEvent(false);

        }

        public bool bFromNew { get; set; } = false;

        /// <summary>
        /// `_receiveLock` is a field initializer, so it already exists when the queue is built here
        /// with it. The queue and the byte buffer therefore share one lock.
        /// </summary>
        public Hart()
        {

            _service = DependencyService.Get<HartEngine.IHartEngine>();
            _packetQueue = new PacketQueue(_receiveLock);

            // The subscriber is this instance and the sender type is IHartEngine, so only messages
            // sent with an IHartEngine sender reach these handlers.
            MessagingCenter.Subscribe<HartEngine.IHartEngine, byte[]>
                  (this, "HARTSendBytes",
                      (sender, bytes) =>
                      {
                          HartSendBytesOut(bytes);
                      });

            MessagingCenter.Subscribe<HartEngine.IHartEngine, String>
                (this, "HARTStatusMessage",
                    (sender, message) =>
                    {
                        HartStatusMessage(message);
                    });

            MessagingCenter.Subscribe<HartEngine.IHartEngine, String>
            (this, "HARTDebugMessage",
                (sender, message) =>
                {
                    HartDebugMessage(message);
                });


            // The engine calls HartSendDiscovery to poll for a device. It calls
            // HartSendBytesOutWithReply for each request that needs an answer.
            _service.RegisterDiscoveryCallback(
               new HartEngine.DiscoveryCallback(HartSendDiscovery));

            _service.RegisterSendReceiveCallback(
                    new HartEngine.SendReceiveCallback(HartSendBytesOutWithReply));

            bConfigWrite = false;
            bConfigSave = false;

            // Holds MAXDEVICESINNETWORK default-valued entries until something fills them.
            edFoundDevices = new EachDevice[MAXDEVICESINNETWORK];

            // Without a stored HARTIPEnabled value, the link is not TCP/IP.
            if (Settings.Current.Contains("HARTIPEnabled"))
                bTCPIP = Settings.Current.Get<bool>("HARTIPEnabled", false);
            else
                bTCPIP = false;

            // A USB modem always turns mobiLink off. Any other modem type, Bluetooth by default,
            // takes mobiLink from the ismobiLink setting. Both discovery methods repeat this read,
            // so a settings change takes effect on the next poll.
            byte bModemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
            if (bModemType == (byte)ModemTypes.USB)
            {
                bmobiLink = false;
                bUSB = true;
            }
            else
            {
                bmobiLink = Settings.Current.Get<bool>("ismobiLink", false);
                bUSB = false;
            }
        }

        /// <summary>
        /// The fixed char buffers are inline arrays of 64 chars each. This gives the struct a fixed
        /// layout with no references, and it is why the struct is declared unsafe.
        /// </summary>
        public unsafe struct T_DEVICE_INFO
        {
            public UInt16 device_id;
            public UInt16 hardware_revision;
            public UInt32 serial_device_number;
            public UInt16 FBK3_device_id;
            public UInt16 FBK3_hardware_revision;
            public UInt32 FBK3_serial_device_number;
            public UInt16 MB_device_id;
            public UInt16 MB_hardware_revision;
            public UInt32 MBserial_device_number;
            public UInt32 bootblock_version;
            public fixed char bootblock_version_string[64];
            public UInt32 firmware_version;
            public fixed char firmware_version_string[64];
        }



        /// <summary>
        /// Describes one device found on a network; entries live in edFoundDevices.
        /// </summary>
        public struct EachDevice
        {
            public byte Card;
            public byte Channel;
            public string strLongTag;
            public string strShortTag;
            public byte ParentIndex;
            public byte HARTRev;
            public Int16 wManID;
            public Int16 wDeviceType;
            public byte DeviceID_1;
            public byte DeviceID_2;
            public byte DeviceID_3;
            public byte DeviceRev;
            public byte DeviceProfile;
        }

        public EachDevice[] edFoundDevices;

        /// <summary>
        /// bConfigWrite is cleared by ConfigWriteMsg, and while it is set CommErrorMsg dialogs are
        /// not shown. bConfigSave is cleared by ConfigEnd. During CommError, either flag picks its
        /// own error path.
        /// </summary>
        public bool bConfigWrite { get; set; }
        public bool bConfigSave { get; set; }


        /// <summary>
        /// Set to true on every ConfigWriteMsg and to false only when the device already matches
        /// the file. NewDeviceConfirm reads it to decide whether to tear down the explorer page.
        /// </summary>
        public bool _doRestart = true;

        /// <summary>
        /// Each list is filled between a start status and its data statuses. _strDDLibraryEntry is
        /// cleared on DDListStart and _strCalVarEntry on CalVarStart.
        /// </summary>
        public List<string> _strDDLibraryEntry = new List<string>();
        public List<NetworkPair> _strGatewayNetwork = new List<NetworkPair>();
        public List<string> _strCalVarEntry = new List<string>();

        /// <summary>
        /// Splits the message on '|'. The first field is parsed as an int and cast to StatusTypes,
        /// and the second field is the text; any further fields are dropped. For example "7|TAG1|x"
        /// gives type 7 and text "TAG1". With no '|' the strs[1] read throws
        /// IndexOutOfRangeException, and a non-numeric first field makes Convert.ToInt32 throw
        /// FormatException.
        /// </summary>
        private void HartStatusMessage(string message)
        {
            string[] strs = message.Split('|');
            int iMsgType = Convert.ToInt32(strs[0]);
            string strMsg = strs[1];
           
            switch ((HartEngine.StatusTypes)iMsgType)
            {
                case HartEngine.StatusTypes.Name:
                    Tag = strMsg.Trim();
                    break;
                case HartEngine.StatusTypes.Generic:
                    break;
                case HartEngine.StatusTypes.NameDD:
                    DD = strMsg;
                    break;

                case HartEngine.StatusTypes.NameDevice:
                    DeviceName = strMsg;
                    break;

                case HartEngine.StatusTypes.ConfigStart:
                    // Passes the DD value stored by the last NameDD status, so NameDD must arrive
                    // before ConfigStart for the DD to match this configuration.
                    Services.ConfigureService.ConfigStart(strMsg, DD);
                    break;

                case HartEngine.StatusTypes.ConfigHeader:
                    Services.ConfigureService.ConfigHeader(strMsg);
                    break;

                case HartEngine.StatusTypes.ConfigData:
                    Services.ConfigureService.ConfigData(strMsg);
                    break;

                case HartEngine.StatusTypes.ConfigWriteData:
                    Services.ConfigureService.ConfigWriteData(strMsg);
                    break;

                case HartEngine.StatusTypes.ConfigEnd:
                    bConfigSave = false;
                    Services.ConfigureService.ConfigEnd(strMsg);
                    break;

                case HartEngine.StatusTypes.DeviceId:
                    DeviceId = strMsg;
                    break;

                case HartEngine.StatusTypes.DDListStart:
                    _strDDLibraryEntry.Clear();
                    break;

                case HartEngine.StatusTypes.DDListData:
                    _strDDLibraryEntry.Add(strMsg);
                    break;

                case HartEngine.StatusTypes.DDListDone:
                    // Opens the DDFileShow page once the engine signals that the list is complete.
                    Views.HomePage.Instance.SetDetailPage(Views.HomePage.MenuPages.DDFileShow);
                    break;

                case HartEngine.StatusTypes.DDFileData:
                    // The source is UserAddedDDFile with every '$' removed from its full name, and
                    // the target path is the message text. UserAddedDDFile must be set before this
                    // status arrives. When the source does not exist, nothing is copied and no
                    // alert is shown.
                    IFile source = FileSystem.Current.GetFile(UserAddedDDFile.FullName.Replace("$", ""));
                    if (source.Exists)
                    {
                        Stream streamIn = source.OpenRead();

                        IFile target = FileSystem.Current.GetFile(strMsg);
                        // Creates the target folder when it is missing, so target.Create has a
                        // directory to write into.
                        if (!target.Directory.Exists)
                            target.Directory.Create();

                        Stream streamOut = target.Create();

                        streamIn.CopyTo(streamOut);
                        streamIn.Dispose();
                        streamOut.Dispose();

                        UserDialogs.Instance.Alert(TextResource.HART_DD_FileAddSuccessID, TextResource.HART_DD_FileAddTitleID);
                    }
                    break;

                case HartEngine.StatusTypes.ConfigWriteMsg:
                   
                    // The OK button reads as a restart prompt unless the device already matches
                    // the file, in which case it reads as plain OK and no restart follows.
                    string prompt = TextResource.Message_DownloadRestartID;
                    UserDialogs.Instance.HideLoading();
                    _doRestart = true;
                    bConfigWrite = false;
                    // The engine's text is matched by substring and replaced with a localized
                    // message. Text that matches none of the three checks is shown as it is. Only
                    // the success case sets ReturnFromDownload.
                    if (strMsg.Contains("Download Successful"))
                    {
                        strMsg = TextResource.Message_DownloadSuccessID;
                        ViewModels.DeviceExplorerViewModel.Instance.ReturnFromDownload = true;
                    }
                        
                    else if (strMsg.Contains("Errors During Download"))
                        strMsg = TextResource.Message_DownloadErrorsID;
                    else if (strMsg.Contains("Device and File already match"))
                    {
                        strMsg = TextResource.Message_DownloadNoChangeID;
                        prompt = TextResource.OkID;
                        _doRestart = false;
                    }
                    // Deletes DeviceConfig.dc from the device documents folder under external
                    // storage after every download result, whether it succeeded, failed or changed
                    // nothing.
                    string strDir1 = DependencyService.Get<IFileServices>().ExternalStoragePath + StringResources.DocumentDeviceDirectory + "DeviceConfig.dc";

                    var device_config_file = FileSystem.Current.Public.GetFile(strDir1);
                    device_config_file.DeleteIfExists();
                    var _confirmConfig = new ConfirmConfig
                    {
                        Title = TextResource.Message_DownloadTitleID,
                        OkText = prompt,
                        CancelText = string.Empty,
                        Message = strMsg,
                        OnAction = NewDeviceConfirm
                    };

                    // CancelText is empty, so the dialog offers only the OK action, which then
                    // runs NewDeviceConfirm.
                    UserDialogs.Instance.Confirm(_confirmConfig);
                    break;

                case HartEngine.StatusTypes.CommErrorMsg:
                    // Shown only outside a configuration write and only while no earlier error
                    // dialog is suppressing messages.
                    if (!bConfigWrite && !bSuppressErrMsg)
                    {
                        var _confirmConfig2 = new ConfirmConfig
                        {
                            Title = TextResource.Message_DownloadCmdErrorID,
                            OkText = TextResource.OkID,
                            CancelText = TextResource.IgnoreID,
                            Message = strMsg,
                            OnAction = ErrMsgConfirm
                        };
                        UserDialogs.Instance.Confirm(_confirmConfig2);
                        // Suppression is turned on as soon as the dialog opens, so later errors do
                        // not stack more dialogs. ErrMsgConfirm then decides whether it stays on.
                        bSuppressErrMsg = true;
                    }
                    break;

                case HartEngine.StatusTypes.CalStart:
                    Services.ConfigureService.CalStart(strMsg);
                    break;

                case HartEngine.StatusTypes.CalHeader:
                    Services.ConfigureService.CalHeader(strMsg);
                    break;

                case HartEngine.StatusTypes.CalData:
                    ViewModels.CalCheckViewModel.Instance.CalData(strMsg);
                    break;

                case HartEngine.StatusTypes.CalVarStart:
                    _strCalVarEntry.Clear();
                    break;

                case HartEngine.StatusTypes.CalVarData:
                    // A message containing "Done" ends the variable list and is not added to it;
                    // every other message is stored as one entry.
                    if (strMsg.Contains("Done"))
                        ViewModels.CalCheckDefineViewModel.Instance.CalVarsDone = true;
                    else
                        _strCalVarEntry.Add(strMsg);
                    break;

                case HartEngine.StatusTypes.CalVarRange:
                    ViewModels.CalCheckDefineViewModel.Instance.CalDataRange(strMsg);
                    ViewModels.CalCheckDefineViewModel.Instance.CalVarsDone = true;
                    break;

                // Both flags can be set at once, and then both error paths run. The menu commands
                // are posted with Task.Run so they do not run on the thread delivering this
                // status.
                case HartEngine.StatusTypes.CommError:
                    if (bConfigSave)
                    {
                        Task.Run(() =>ViewModels.DeviceExplorerViewModel.MenuControl.Command((uint)DeviceExplorerPage.MenuCommands.ConfigErr));
                        Services.ConfigureService.ConfigError();
                    }

                    if (bConfigWrite)
                    {
                        Task.Run(() =>ViewModels.DeviceExplorerViewModel.MenuControl.Command((uint)DeviceExplorerPage.MenuCommands.DownloadError));
                        UserDialogs.Instance.HideLoading();
                        UserDialogs.Instance.Alert("Errors During Download", TextResource.Menu_DownloadDeviceID);
                    }

                    break;

                default:
                    break;
            }

        }

        /// <summary>
        /// `_sendLock` serializes writes to the transport. `_receiveLock` guards `_packet` and the
        /// waiter queue, which the sending threads and the receive callback both touch.
        /// </summary>
        private readonly object _sendLock = new object();
        private readonly object _receiveLock = new object();


        private readonly HartEngine.IHartEngine _service;
        public HartEngine.IHartEngine Service { get { return _service; } }

        public string DeviceName { get; set; }
        public string DD { get; set; }
        public string Tag { get; set; }
        public string DeviceId { get; set; }
        public IFile UserAddedDDFile { get; set; }
        

        /// <summary>
        /// The senders waiting for a reply. The senders' threads and the receive callback share
        /// it, so each call holds the receive lock; Dequeue on an empty queue returns null.
        /// </summary>
        private class PacketQueue
        {
            private readonly Queue<PacketEvent> _queue = new Queue<PacketEvent>();
            private readonly object _lock;

            public PacketQueue(object lockObject)
            {
                // The lock object is shared with the caller. Monitor locks are reentrant, so
                // ReceiveBytesFromModem can call these methods while it already holds
                // `_receiveLock`, and its Count check followed by Dequeue stays atomic there.
                _lock = lockObject;
            }

            public int Count { get { lock (_lock) return _queue.Count; } }
            public void Enqueue(PacketEvent packetEvent) { lock (_lock) _queue.Enqueue(packetEvent); }
            public PacketEvent Dequeue() { lock (_lock) return _queue.Count != 0 ? _queue.Dequeue() : null; }
            public void Clear() { lock (_lock) _queue.Clear(); }
        }

        private readonly PacketQueue _packetQueue;
        /// <summary>
        /// Static, so every instance and both confirm handlers share one suppression state.
        /// </summary>
        public static bool bSuppressErrMsg = false;

        /// <summary>
        /// Runs when the download dialog closes. When a restart is wanted, it detaches from the
        /// device. If the explorer page is showing, it also deletes that page and clears the
        /// selection, so the final SetDetailPage builds the page anew; otherwise SetDetailPage
        /// shows the explorer as it is.
        /// </summary>
        private static void NewDeviceConfirm(bool exit)
        {
            if (ViewModels.DeviceExplorerViewModel.Instance != null && App.Hart._doRestart)
            {
                if(ViewModels.DeviceExplorerViewModel.Instance.AttachedToDevice)
                    ViewModels.DeviceExplorerViewModel.Instance.DetachFromDevice();
                if (Views.HomePage.Instance.SelectedPage == Views.HomePage.MenuPages.DeviceExplorer)
                {
                    Views.HomePage.Instance.DeleteDetailPage(Views.HomePage.MenuPages.DeviceExplorer);
                    Views.HomePage.Instance.SelectedPage = Views.HomePage.MenuPages.None;
                }
            }
            Views.HomePage.Instance.SetDetailPage(Views.HomePage.MenuPages.DeviceExplorer);
        }


        /// <summary>
        /// The OK button passes true, which turns suppression off so the next error shows a dialog.
        /// Ignore passes false, which keeps suppression on and tells the explorer menu to switch
        /// error messages off.
        /// </summary>
        private static void ErrMsgConfirm(bool exit)
        {
            bSuppressErrMsg = !exit;
            if(bSuppressErrMsg)
                Task.Run(() =>ViewModels.DeviceExplorerViewModel.MenuControl.Command((uint)DeviceExplorerPage.MenuCommands.ErrorMsgsOff));
        }

        /// <summary>
        /// Shows the message in an alert and also writes it to a new DebugLogger at Debug level.
        /// </summary>
        private static void HartDebugMessage(string message)
        {
            DebugLogger _debugLogger = new DebugLogger();
            UserDialogs.Instance.Alert(message, "Debug Message");
            _debugLogger.Write(message, LogLevel.Debug);
        }

        /// <summary>
        /// The 6-bit frame sequence number used by the mobiLink ack polls and requests. Discovery
        /// and requests share it, and after 0x3f it wraps to 0.
        /// </summary>
        private byte seq = 4;
        /// <summary>
        /// The length byte read at bOffset of the frame being assembled; ReceiveBytesFromModem sets
        /// it before each use.
        /// </summary>
        private int _packetSize;
        /// <summary>
        /// Raw bytes received but not yet handed on. Every send clears it, and only
        /// ReceiveBytesFromModem adds to it.
        /// </summary>
        private readonly List<byte> _packet = new List<byte>();

        private byte _pollAddress;
        private byte _hartMaster;
        /// <summary>
        /// Values written into the result argument of HartSendBytesOutWithReply.
        /// </summary>
        private const UInt32 NO_ISSUES = 0;
        private const UInt32 NO_RESPONSE = 1;
        private const UInt32 PARTIAL_PKT = 2;
        private const UInt32 BLUETOOTH_ = 4;

        /// <summary>
        /// In TCP/IP mode SendBytesToModem builds its wrapper header from these. The n* fields fill
        /// the master-side address bytes 1 to 5, and the nInst* fields fill card, channel and the
        /// instrument address bytes 12 to 16.
        /// </summary>
        public byte nManID;
        public byte nDeviceType;
        public byte nDeviceID_1;
        public byte nDeviceID_2;
        public byte nDeviceID_3;
        public byte nInstManID;
        public byte nInstDeviceType;
        public byte nInstDeviceID_1;
        public byte nInstDeviceID_2;
        public byte nInstDeviceID_3;
        public byte nInstIOCard;
        public byte nInstIOChannel;
        public bool bDeviceSelected;
        public bool bTCPIP;
        public bool bmobiLink;
        public bool bViator;
        public bool bUSB;
        public bool bMultidrop;

        /// <summary>
        /// Sets the size of edFoundDevices.
        /// </summary>
        public const int MAXDEVICESINNETWORK = 1024;
        
        
        /// <summary>
        /// Sends without queuing a PacketEvent, so a reply to these bytes reaches a waiter only if
        /// one is already queued. Otherwise it goes back to the engine through
        /// Service.ReceiveBytes.
        /// </summary>
        private void HartSendBytesOut(byte[] bytes)
        {
            SendBytesToModem(bytes);
        }
           

        /// <summary>
        /// Returns the device's reply. A one-byte array holding the poll address is the no-reply
        /// result. A PollAddress setting of 16 is sent as 63, and a HARTMaster setting of 0 sets
        /// the top bit of the address byte. The poll is tried at most twice with a 4 s wait each
        /// time. On mobiLink, a reply is followed by ack polls until the buffered answer comes
        /// back.
        /// </summary>
        private byte[] HartSendDiscovery()
        {

            byte[] poll_ebyte = {0xff,0xff,0xff,0xff,0xff,
                                   0xff,0xff,0xff,0xff,0xff,
                                   0xff,0xff,0xff,0xff,0xff,
                                   0x02, 0x00, 0x00, 0x00, 0x02};

             byte[] poll_afc = {0x03,0x06,0x0f,0x00,0x01,0x00,
                                    0x05, 0x00, 0x05, 0x02, 0x00,
                                    0x00, 0x00, 0x00, 0x00};

            byte[] poll_ack = {0x00,0x07,0x06,0x00, 0x00, 0x00};


            byte bModemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
            if (bModemType == (byte)ModemTypes.USB)
            {
                bmobiLink = false;
                bUSB = true;
            }
            else
            {
                bmobiLink = Settings.Current.Get<bool>("ismobiLink", false);
                bUSB = false;
            }

            _pollAddress = 0;
 
            if (Settings.Current.Contains("PollAddress"))
            {
                _pollAddress = Settings.Current.Get<byte>("PollAddress", 0);
                if(_pollAddress == 16)
                    _pollAddress = 63;
            }

            _hartMaster = Convert.ToByte(Settings.Current.Get<string>("HARTMaster", "1"));

            poll_ebyte[16] = _pollAddress;
            poll_afc[10] = _pollAddress;

            if(_hartMaster == 0)
            {
                poll_ebyte[16] |= 0x80;
                poll_afc[10] |= 0x80;
            }

            // Byte 19 becomes the XOR of bytes 15 to 18. For address 5 with master 0, byte 16 is
            // 0x85 and the check byte is 0x02 ^ 0x85 = 0x87.
            poll_ebyte[19] = 0;
            for (int i = 15; i < 19; i++)
                poll_ebyte[19] ^= poll_ebyte[i];



            // One PacketEvent serves every wait in this call; each round queues it again.
            var packetEvent = new PacketEvent();

            for (int i = 0; i < 2; i++)
            {

                if (bTCPIP)
                {
                    // TCP/IP sends only the five bytes from index 15, the last of which is the
                    // check byte.
                    byte[] bytes = new byte[5];
                    for (int j = 0; j < 5; j++)
                        bytes[j] = poll_ebyte[15 + j];

                    SendBytesToModem(bytes);
                }
                else
                {
                    // The count byte is inserted only on the first try. poll_ebyte is replaced by
                    // the longer array, so the retry reuses the prefixed bytes.
                    if (App.Bluetooth.Service.IsBle && bmobiLink == false && i == 0)
                    {
                        var list = poll_ebyte.ToList();
                        list.Insert(0, (byte)list.Count);
                        poll_ebyte = list.ToArray();
                    }



                    if (bmobiLink)
                    {
                        UInt16 crc;
                        unsafe
                        {
                            // fixed pins the array so calc_crc can read it through a pointer. The
                            // CRC covers the first 13 bytes and is stored low byte first. A CRC of
                            // 0x1234 gives byte 13 = 0x34 and byte 14 = 0x12.
                            fixed (byte* p = poll_afc)
                            crc = calc_crc(p, 13);
                        }
                        poll_afc[13] = (byte)(crc & 0xff);
                        poll_afc[14] = (byte)(crc >> 8);
                        SendBytesToModem(poll_afc);
                    }
                    else
                        SendBytesToModem(poll_ebyte);
                }

                _packetQueue.Enqueue(packetEvent);

                // Without mobiLink, any reply within 4 s is returned as it is. With mobiLink, the
                // reply only confirms the poll, and the ack loop below fetches the data.
                if (packetEvent.packetEvent.WaitOne(4000) == true)
                {
                    if (bmobiLink == true)
                    {
                        break;
                    }
                    return packetEvent.packetData;
                }
                else
                {
                    // A timeout on the first try falls through to the retry. A timeout on the
                    // second returns the poll address alone.
                    byte[] data = new byte[1];
                    data[0] = _pollAddress;

                    if (i == 1)
                        return data;
                }
            }

            bool bFlag = false;


            // Each round puts seq into byte 0, adds a CRC over bytes 0 to 3 in bytes 4 and 5,
            // sends, and waits 3 s. The loop ends with a result when reply byte 2 exceeds 0x08. It
            // ends without one on a timeout or on a reply of two bytes or fewer.
            while (bFlag == false)
            {
                poll_ack[0] = seq;

                UInt16 crc;
                unsafe
                {
                    fixed (byte* p = poll_ack)
                        crc = calc_crc(p, 4);
                }

                poll_ack[4] = (byte)(crc & 0xff);
                poll_ack[5] = (byte)(crc >> 8);

                SendBytesToModem(poll_ack);

                _packetQueue.Enqueue(packetEvent);

                if (packetEvent.packetEvent.WaitOne(3000) == true && packetEvent.packetData.Length > 2)
                {
                    byte err = packetEvent.packetData[2];

                    if (err > 0x08)
                    {
                        bFlag = true;
                        // The receive path has already taken the event from the queue; this only
                        // drops anything left over.
                        if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();
                    }
                }
                else
                    break;

                // Moves to the next sequence number: 0x3f + 1 = 0x40 is past the limit, so it
                // becomes 0.
                seq++;
                if (seq > 0x3f)
                    seq = 0;
            }


            if (bFlag)
            {
                // Replies shorter than six bytes give the poll-address result.
                if (packetEvent.packetData.Length < 6)
                {
                    if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();
                    return new byte[] { _pollAddress };
                }
                // When byte 5 is 0x01, the whole reply is returned with byte 0 replaced by the
                // poll address.
                if (packetEvent.packetData[5] == 0x01)
                {
                    if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();

                    packetEvent.packetData[0] = _pollAddress;
                    return packetEvent.packetData;
                }
                // Byte 3 is the high byte and byte 2 the low byte of the total length; byte 2 is
                // the same byte tested against 0x08 above. For 0x14 and 0x00 the total is 20. That
                // total must be at least 10 and no larger than the reply.
                int nTotalCount = (packetEvent.packetData[3] << 8) +  packetEvent.packetData[2];
                if (nTotalCount < 10 || nTotalCount > packetEvent.packetData.Length)
                {
                    if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();
                    return new byte[] { _pollAddress };
                }
                // Copies everything from byte 8 on. A total of 20 gives 12 bytes, with index 10
                // overwritten by the XOR of indexes 0 to 9 and index 11 left as copied.
                byte[] mydata = new byte[nTotalCount - 8];

                for (int j = 0; j < (nTotalCount - 8); j++)
                {
                    mydata[j] = packetEvent.packetData[j + 8];
                }
                int j1 = nTotalCount - 10;
                mydata[j1] = 0;
                for (int i = 0; i < j1; i++)
                    mydata[j1] ^= mydata[i];
                return mydata;
            }
            else
            {
                if (_packetQueue.Count != 0)
                    _packetQueue.Dequeue();
                return new byte[] { _pollAddress };
            }


        }

        /// <summary>
        /// Works like HartSendDiscovery, but it takes the poll address from the caller with no
        /// 16-to-63 mapping and ignores the PollAddress setting. It waits 6 s for the poll and 2 s
        /// for each ack, and it advances the same shared seq counter.
        /// </summary>
        public byte[] HartSendDiscoveryMulti(byte pollAddress)
        {

            byte[] poll_ebyte = {0xff,0xff,0xff,0xff,0xff,
                                   0xff,0xff,0xff,0xff,0xff,
                                   0xff,0xff,0xff,0xff,0xff,
                                   0x02, 0x00, 0x00, 0x00, 0x02};

            byte[] poll_afc = {0x03,0x06,0x0f,0x00,0x01,0x00,
                                    0x05, 0x00, 0x05, 0x02, 0x00,
                                    0x00, 0x00, 0x00, 0x00};

            byte[] poll_ack = {0x00,0x07,0x06,0x00, 0x00, 0x00};

            byte bModemType = Settings.Current.Get<byte>("ModemType", (byte)ModemTypes.Bluetooth);
            if (bModemType == (byte)ModemTypes.USB)
            {
                bmobiLink = false;
                bUSB = true;
            }
            else
            {
                bmobiLink = Settings.Current.Get<bool>("ismobiLink", false);
                bUSB = false;
            }

            _hartMaster = Convert.ToByte(Settings.Current.Get<string>("HARTMaster", "1"));

            // The HARTMaster setting still decides the top bit; with master 0, address 3 is sent
            // as 0x83.
            poll_ebyte[16] = pollAddress;
            poll_afc[10] = pollAddress;

            if (_hartMaster == 0)
            {
                poll_ebyte[16] |= 0x80;
                poll_afc[10] |= 0x80;
            }

            poll_ebyte[19] = 0;
            for (int i = 15; i < 19; i++)
                poll_ebyte[19] ^= poll_ebyte[i];



            var packetEvent = new PacketEvent();

            for (int i = 0; i < 2; i++)
            {

                if (bTCPIP)
                {
                    byte[] bytes = new byte[5];
                    for (int j = 0; j < 5; j++)
                        bytes[j] = poll_ebyte[15 + j];

                    SendBytesToModem(bytes);
                }
                else
                {
                    // As in HartSendDiscovery, the count byte goes in only once, because the
                    // prefixed array is kept for the retry.
                    if (App.Bluetooth.Service.IsBle && bmobiLink == false && i == 0)
                    {
                        var list = poll_ebyte.ToList();
                        list.Insert(0, (byte)list.Count);
                        poll_ebyte = list.ToArray();
                    }
 
                    if (bmobiLink)
                    {
                        UInt16 crc;
                        unsafe
                        {
                            fixed (byte* p = poll_afc)
                            crc = calc_crc(p, 13);
                        }
                        poll_afc[13] = (byte)(crc & 0xff);
                        poll_afc[14] = (byte)(crc >> 8);
                        SendBytesToModem(poll_afc);
                    }
                    else
                        SendBytesToModem(poll_ebyte);
                }

                _packetQueue.Enqueue(packetEvent);

                // The longer 6 s wait applies to both tries, so a silent device takes about 12 s
                // to report.
                if (packetEvent.packetEvent.WaitOne(6000) == true)
                {
                    if (bmobiLink == true)
                    {
                        break;
                    }
                    return packetEvent.packetData;
                }
                else
                {
                    byte[] data = new byte[1];
                    data[0] = pollAddress;

                    if (i == 1)
                        return data;
                }
            }

            bool bFlag = false;

            while (bFlag == false)
            {
                poll_ack[0] = seq;

                UInt16 crc;
                unsafe
                {
                    fixed (byte* p = poll_ack)
                        crc = calc_crc(p, 4);
                }

                poll_ack[4] = (byte)(crc & 0xff);
                poll_ack[5] = (byte)(crc >> 8);

                SendBytesToModem(poll_ack);

                _packetQueue.Enqueue(packetEvent);

                // The ack replies here get 2 s each instead of the 3 s used by single-device
                // discovery.
                if (packetEvent.packetEvent.WaitOne(2000) == true && packetEvent.packetData.Length > 2)
                {
                    byte err = packetEvent.packetData[2];

                    if (err > 0x08)
                    {
                        bFlag = true;
                        if (_packetQueue.Count != 0)
                            _packetQueue.Dequeue();
                    }
                }
                else
                    break;

                seq++;
                if (seq > 0x3f)
                    seq = 0;
            }


            if (bFlag)
            {
                if (packetEvent.packetData.Length < 6)
                {
                    if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();
                    return new byte[] { pollAddress };
                }
                if (packetEvent.packetData[5] == 0x01)
                {
                    if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();
                    packetEvent.packetData[0] = pollAddress;
                    return packetEvent.packetData;
                }
                // Same length and payload rules as HartSendDiscovery: a total below 10 or above
                // the reply length gives the address-only result.
                int nTotalCount = (packetEvent.packetData[3] << 8) + packetEvent.packetData[2];
                if (nTotalCount < 10 || nTotalCount > packetEvent.packetData.Length)
                {
                    if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();
                    return new byte[] { pollAddress };
                }
                byte[] mydata = new byte[nTotalCount - 8];

                for (int j = 0; j < (nTotalCount - 8); j++)
                {
                    mydata[j] = packetEvent.packetData[j + 8];
                }
                int j1 = nTotalCount - 10;
                mydata[j1] = 0;
                for (int i = 0; i < j1; i++)
                    mydata[j1] ^= mydata[i];
                return mydata;
            }
            else
            {
                if (_packetQueue.Count != 0)
                    _packetQueue.Dequeue();
                return new byte[] { pollAddress };
            }


        }

   

        /// <summary>
        /// The whole body runs under `_receiveLock`. This keeps the buffer and the waiter queue
        /// consistent with senders that clear the buffer or queue events. A finished frame goes to
        /// the newest waiter; older waiters are dropped unsignaled and run into their own timeouts.
        /// </summary>
        public void ReceiveBytesFromModem(byte[] bytes)
        {
            lock (_receiveLock)
            {
                foreach (byte b in bytes) _packet.Add(b); 

              int i1 = 0;
                byte bOffset = 0;
                byte bOffset1 = 0;

                // On mobiLink, everything buffered so far counts as one reply and the buffer is
                // emptied. When nobody is waiting, those bytes are discarded.
                if (bmobiLink == true)
                {
                    byte[] mybytes = new byte[_packet.Count];

                    for (int j = 0; j < _packet.Count; j++)
                        mybytes[j] = _packet[j];

                    _packet.RemoveRange(0, _packet.Count);

                    if (_packetQueue.Count > 0)
                    {
                        // The queue is first in, first out, so after this drain the one left is
                        // the most recently queued waiter.
                        while (_packetQueue.Count > 1)
                        {
                            _packetQueue.Dequeue();
                        }


                        var packetevent = _packetQueue.Dequeue();
                        packetevent.packetData = mybytes;

                        // Bit 0x40 of byte 9 sets the burst flag broadcast on BTBurst; replies of
                        // ten bytes or fewer send no BTBurst message.
                        if (mybytes.Length > 9)
                        {
                            if((mybytes[9] & 0x40) == 0x40)
                                MessagingCenter.Send(App.Bluetooth.Service, "BTBurst", true);
                            else
                                MessagingCenter.Send(App.Bluetooth.Service, "BTBurst", false);
                        }
                        packetevent.packetEvent.Set();
                    }

                    return;
                }

                 if (bTCPIP)
                {
                    // TCP/IP frames always use the longer layout: the length byte is at offset 7,
                    // and a frame spans length + 9 bytes.
                    bOffset = 7;
                    bOffset1 = 9;
                }
                else
                {
                    // For BLE without mobiLink, the first byte in the buffer is dropped on every
                    // call before scanning.
                    if (App.Bluetooth.Service.IsBle && bmobiLink == false)
                        _packet.RemoveAt(0);

                    if (App.Bluetooth.Service.IsBle)
                    {
                        // Looks for the frame start. The first two bytes are always consumed, and
                        // the count i1 grows only for 0xff. After two 0xff, extra 0xff are
                        // consumed too, and the first other byte is the candidate start. For ff ff
                        // ff 86, the candidate is 0x86: bit 7 selects offsets 7 and 9, and 0x86 &
                        // 7 = 6 accepts it, leaving it at `_packet[0]`.
                        while (_packet.Count > 0)
                        {

                            byte bbyte = _packet[0];

                            if (i1 < 2)
                            {
                                if (bbyte == 0xff) { i1++; }
                                else
                                {
                                    i1 = 0;
                                }
                                _packet.RemoveAt(0);
                            }
                            else
                            {
                                if (bbyte == 0xff) { i1++; _packet.RemoveAt(0); }
                                else
                                {
                                    if ((bbyte & 0x80) == 0)
                                    {
                                        bOffset = 3;
                                        bOffset1 = 5;
                                    }
                                    else
                                    {
                                        bOffset = 7;
                                        bOffset1 = 9;
                                    }
                                    bbyte &= 0x7;
                                    if (bbyte == 1 || bbyte == 6)
                                    {
                                        // An accepted start byte releases the BLE hold flag.
                                        App.Bluetooth.Service.bHold = false;
                                        break;
                                    }
                                    else if (bbyte == 2)
                                    {
                                        // A start byte whose low three bits equal 2 sets the hold
                                        // flag and discards the whole buffer.
                                        App.Bluetooth.Service.bHold = true;
                                        _packet.Clear();
                                        return;
                                    }
                                    else
                                    {
                                        // Any other start byte is dropped, and the scan needs two
                                        // more 0xff before it accepts another one.
                                        i1 = 0;
                                        _packet.RemoveAt(0);
                                    }
                                }
                            }

                        }
                    }
                    else if (bUSB)
                    {
                        // Same scan as for BLE, but it never touches the hold flag.
                        while (_packet.Count > 0)
                        {

                            byte bbyte = _packet[0];

                            if (i1 < 2)
                            {
                                if (bbyte == 0xff) { i1++; }
                                else
                                {
                                    i1 = 0;
                                }
                                _packet.RemoveAt(0);
                            }
                            else
                            {
                                if (bbyte == 0xff) { i1++; _packet.RemoveAt(0); }
                                else
                                {
                                    if ((bbyte & 0x80) == 0)
                                    {
                                        bOffset = 3;
                                        bOffset1 = 5;
                                    }
                                    else
                                    {
                                        bOffset = 7;
                                        bOffset1 = 9;
                                    }
                                    bbyte &= 0x7;
                                    if (bbyte == 1 || bbyte == 6)
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        i1 = 0;
                                        _packet.RemoveAt(0);
                                    }
                                }
                            }

                        }
                    }
                    else
                    {
                        // On classic Bluetooth the buffer is taken to begin at the start byte, and
                        // only its bit 7 is read to pick the layout.
                        byte bbyte = _packet[0];

                        if ((bbyte & 0x80) == 0)
                        {
                            bOffset = 3;
                            bOffset1 = 5;
                        }
                        else
                        {
                            bOffset = 7;
                            bOffset1 = 9;
                        }
                    }

                }

                if (_packet.Count == 0)
                {
                    return;
                }

                // No start byte has been accepted yet, so the method waits for more data. When the
                // scan has consumed everything, the buffer is empty and the return above is taken
                // first.
                if (bOffset == 0)
                {
                    return;
                }

                // The frame needs more than bOffset + 1 bytes before the length byte at bOffset
                // can be read.
                if ((_packet.Count > (bOffset + 1)))
                {
                    if (!bTCPIP)
                    {
                        // Bit 0x80 of byte 1 must agree with the modem's HartMaster. When
                        // HartMaster is 1 the bit must be clear, and for any other value it must
                        // be set. A frame that disagrees is discarded with everything buffered
                        // after it.
                        if (App.Bluetooth.Service.HartMaster == 1)
                        {
                            if ((_packet[1] & 0x80) != 0)
                            {
                                _packet.Clear();
                                return;
                            }
                        }
                        else
                        {
                            if ((_packet[1] & 0x80) != 0x80)
                            {
                                _packet.Clear();
                                return;
                            }
                        }


                        if ((_packet[1] & 0x40) == 0x40)
                        MessagingCenter.Send(App.Bluetooth.Service, "BTBurst", true);
                        else
                            MessagingCenter.Send(App.Bluetooth.Service, "BTBurst", false);
                    }

                    _packetSize = _packet[bOffset];
                }
                else
                {
                    return;
                }

                // Total frame size is the length byte plus bOffset1. A short frame with length 10
                // needs 15 bytes; a long frame with length 4 needs 13.
                int i = _packetSize + bOffset1;

                if (_packet.Count >= i)
                {
                    byte[] mydata = new byte[i];

                    for (int j = 0; j < i; j++)
                        mydata[j] = _packet[j];

                    // Bytes after the frame stay in `_packet`. They are looked at again only when
                    // the next call arrives, and only if no send has cleared the buffer first.
                    _packet.RemoveRange(0, i);

                    if (_packetQueue.Count != 0)
                    {
                        while (_packetQueue.Count > 1)
                        {
                            _packetQueue.Dequeue();
                        }

                        if (_packetQueue.Count != 0)
                        {
                            var packetevent = _packetQueue.Dequeue();
                            packetevent.packetData = mydata;
                            packetevent.packetEvent.Set();
                        }

                    }
                    else
                    {
                        // With no waiter, the engine gets the bytes of this call, not the
                        // assembled frame.
                        Service.ReceiveBytes(bytes);
                    }

                }
                
            }

        }


        /// <summary>
        /// Sets bmobiLink first, so that the replies to these polls take the mobiLink receive path.
        /// It then runs three exchanges in order. Each one puts a CRC over bytes 0 to 3 into bytes
        /// 4 and 5, sends, and waits. An exchange repeats until the reply's byte 1 equals the
        /// request's byte 1. Any timeout returns false, and bmobiLink stays true even then.
        /// </summary>
        public bool mobiLinkInit()
        {

            byte[] poll_case0 = {0x00,0x01,0x06,0x00, 0x00, 0x00};

            byte[] poll_case0F = {0x01,0x10,0x06,0x00, 0x00, 0x00};

            byte[] poll_case0D = {0x02,0x0D,0x06,0x00, 0x00, 0x00};



            bmobiLink = true;

            bool bFlag = false;
            UInt16 crc;

            while (bFlag == false)
            {
                unsafe
                {
                    fixed (byte* p = poll_case0)
                        crc = calc_crc(p, 4);
                }
                poll_case0[4] = (byte)(crc & 0xff);
                poll_case0[5] = (byte)(crc >> 8);

                SendBytesToModem(poll_case0);

                // Each attempt queues a new PacketEvent, so a late reply from an earlier attempt
                // cannot signal this one.
                var packetEvent = new PacketEvent();
                _packetQueue.Enqueue(packetEvent);

                if (packetEvent.packetEvent.WaitOne(3000) == true)
                {
                    byte bCommand = packetEvent.packetData[1];

                    if (bCommand == 0x01)
                        bFlag = true;
                }
                else
                {
                    bFlag = false;

                    if (bFlag == false)
                        return false;

                }
                // Usually empty already, because the receive path dequeued the event before
                // signaling it.
                if (_packetQueue.Count != 0)
                    _packetQueue.Dequeue();
            }
            bFlag = false;


            while (bFlag == false)
            {
                unsafe
                {
                    fixed (byte* p = poll_case0F)
                        crc = calc_crc(p, 4);
                }

                poll_case0F[4] = (byte)(crc & 0xff);
                poll_case0F[5] = (byte)(crc >> 8);

                SendBytesToModem(poll_case0F);

                var packetEvent = new PacketEvent();
                _packetQueue.Enqueue(packetEvent);

                // The second exchange gets 5 s per attempt; the other two get 3 s.
                if (packetEvent.packetEvent.WaitOne(5000) == true)
                {
                    byte bCommand = packetEvent.packetData[1];

                    if (bCommand == 0x10)
                        bFlag = true;
                }
                else
                {
                    return false;
                }
                if (_packetQueue.Count != 0)
                    _packetQueue.Dequeue();
            }
            bFlag = false;

            while (bFlag == false)
            {
                unsafe
                {
                    fixed (byte* p = poll_case0D)
                        crc = calc_crc(p, 4);
                }
                poll_case0D[4] = (byte)(crc & 0xff);
                poll_case0D[5] = (byte)(crc >> 8);

                SendBytesToModem(poll_case0D);

                var packetEvent = new PacketEvent();
                _packetQueue.Enqueue(packetEvent);

                if (packetEvent.packetEvent.WaitOne(3000) == true)
                {
                    byte bCommand = packetEvent.packetData[1];

                    if (bCommand == 0x0D)
                        bFlag = true;
                }
                else
                {
                    return false;
                }
                if (_packetQueue.Count != 0)
                    _packetQueue.Dequeue();

            }
            return true;

        }


        /// <summary>
        /// Non-mobiLink links send the bytes as they are and wait for the reply, extending the
        /// timeout for slower links. mobiLink wraps the request in a sequenced, CRC-checked frame,
        /// then polls with acks and unwraps the answer. Every failure returns null.
        /// </summary>
        public unsafe byte[] HartSendBytesOutWithReply(byte[] bytes, int timeout, ref uint result)
        {
            byte[] poll_ack = { 0x00, 0x07, 0x06, 0x00, 0x00, 0x00 };

            if (!bTCPIP)
            {
                // BLE without mobiLink needs a leading count byte. A 10-byte request goes out as
                // 11 bytes with 10 in front.
                if (App.Bluetooth.Service.IsBle == true && bmobiLink == false)
                {
                    var list = bytes.ToList();
                    list.Insert(0, (byte)list.Count);
                    bytes = list.ToArray();
                }
            }

            if (bmobiLink)
            {
                UInt16 crc;

                // Byte 7 of the request is taken as its data count. The frame is 9 header bytes,
                // followed by count + 8 request bytes and a 2-byte CRC. With a count of 2 the
                // frame has 21 bytes, request bytes 0 to 9 land at 9 to 18, and the CRC over 19
                // bytes fills 19 and 20. The request must hold at least count + 8 bytes.
                byte[] mybytes = new byte[bytes[7] + 19];
                mybytes[0] = seq;
                mybytes[1] = 0x06;
                mybytes[2] = (byte)mybytes.Length;
                mybytes[3] = 0x00;
                mybytes[4] = 0x01;
                mybytes[5] = 0x00;
                mybytes[6] = (byte)bytes.Length;
                mybytes[7] = 0x00;
                mybytes[8] = 0x05;
                for (int i = 0; i < bytes[7] + 8; i++)
                {
                    mybytes[i + 9] = bytes[i];
                }
                fixed (byte* p = mybytes)
                    crc = calc_crc(p, (uint)(mybytes.Length - 2));
                mybytes[mybytes.Length - 2] = (byte)(crc & 0xff);
                mybytes[mybytes.Length - 1] = (byte)(crc >> 8);

                SendBytesToModem(mybytes);

                PacketEvent packetEvent1 = new PacketEvent();

                _packetQueue.Enqueue(packetEvent1);

                byte err1;

                // A first reply within 6 s only starts the ack loop. On timeout, the method pauses
                // 1 s and returns null, leaving result unchanged.
                if (packetEvent1.packetEvent.WaitOne(6000) == true)
                {
                    err1 = packetEvent1.packetData.Length > 2 ? packetEvent1.packetData[2] : (byte)0;
                }
                else
                {
                    if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();

                    Task.Delay(1000).Wait();

                    return null;
                }

                bool bFlag = false;

                // The request used the current seq, so the first ack goes out with the next
                // number.
                seq++;
                if (seq > 0x3f)
                    seq = 0;

                while (bFlag == false)
                {
                    poll_ack[0] = seq;

                    UInt16 crc1;

                    fixed (byte* p = poll_ack)
                        crc1 = calc_crc(p, 4);
                    poll_ack[4] = (byte)(crc1 & 0xff);
                    poll_ack[5] = (byte)(crc1 >> 8);

                    SendBytesToModem(poll_ack);

                    // Anything queued earlier is discarded, so this request's event is the only
                    // waiter for each ack reply.
                    _packetQueue.Clear();
                    _packetQueue.Enqueue(packetEvent1);
                    
                    if (packetEvent1.packetEvent.WaitOne(3000) == true)
                    {
                        if (packetEvent1.packetData.Length > 2)
                            err1 = packetEvent1.packetData[2];
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        err1 = 0;
                        if (_packetQueue.Count != 0)
                            _packetQueue.Dequeue();

                        return null;
                    }

                    // Reply byte 2 above 0x08 ends polling and moves on to parsing. Smaller values
                    // send another ack with the next sequence number.
                    if (err1 > 0x08)
                    {
                        bFlag = true;
                        if (_packetQueue.Count != 0)
                            _packetQueue.Dequeue();
                    }

                    seq++;
                    if (seq > 0x3f)
                        seq = 0;
                }
                
                if (bFlag)
                {
                    if (packetEvent1.packetData.Length < 6)
                    {
                        if (_packetQueue.Count != 0)
                            _packetQueue.Dequeue();
                        return null;
                    }

                    int nTotalCount1 = (packetEvent1.packetData[3] << 8) + packetEvent1.packetData[2];

                    // The encoded length in bytes 2 and 3 must equal the length actually received,
                    // or the reply is rejected.
                    if (nTotalCount1 != packetEvent1.packetData.Length)
                    {
                        if (_packetQueue.Count != 0)
                            _packetQueue.Dequeue();
                        return null;
                    }

                    if (packetEvent1.packetData[5] == 0x01)
                    {
                        // This is the only mobiLink path that writes result; every other path
                        // leaves the caller's value in place.
                        result = (packetEvent1.packetData == null || nTotalCount1 == 0) ? NO_RESPONSE : PARTIAL_PKT;
                        if (_packetQueue.Count != 0)
                            _packetQueue.Dequeue();
                        return null;
                    }

                    if (nTotalCount1 < 10)
                    {
                        if (_packetQueue.Count != 0)
                            _packetQueue.Dequeue();
                        return null;
                    }

                    // Takes the bytes from 8 onward and puts the XOR of all earlier payload bytes
                    // at index total - 10. A total of 20 gives 12 bytes, with the check byte at
                    // index 10.
                    byte[] mydata1 = new byte[nTotalCount1 - 8];

                    for (int j = 0; j < (nTotalCount1 - 8); j++)
                    {
                        mydata1[j] = packetEvent1.packetData[j + 8];
                    }
                    int j1 = nTotalCount1 - 10;
                    mydata1[j1] = 0;
                    for (int i = 0; i < j1; i++)
                        mydata1[j1] ^= mydata1[i];

                    return mydata1;
                }
                else
                {
                    if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();
                    return null;
                }
            }
            else
            {
                SendBytesToModem(bytes);

                var packetEvent = new PacketEvent();

                _packetQueue.Enqueue(packetEvent);

                // The wait is the caller's timeout + 2000 ms, plus 1500 ms on TCP/IP or 2000 ms on
                // USB. With a 1000 ms timeout, USB waits 5000 ms and TCP/IP waits 4500 ms.
                if (bTCPIP)
                    timeout += 1500;
                if(bUSB)
                    timeout += 2000;

                if (packetEvent.packetEvent.WaitOne(timeout + 2000) == true)
                {
                    result = NO_ISSUES;
                    return packetEvent.packetData;
                }
                else
                {
                    // A timed-out wait always ends here with one waiter dropped. Even if more are
                    // queued, only one is removed.
                    result = (packetEvent.packetData == null || packetEvent.packetData.Length == 0) ? NO_RESPONSE : PARTIAL_PKT;
                    if (_packetQueue.Count != 0)
                        _packetQueue.Dequeue();

                    return null;
                }
            }
        }


        /// <summary>
        /// Every send posts NetworkActivity first. Writes to the transport are serialized by
        /// `_sendLock`; an empty array writes nothing.
        /// </summary>
        private void SendBytesToModem(byte[] bytes)
        {
            MessagingCenter.Send<Hart>(this, "NetworkActivity");
            // What was received before this request is no part of its reply.
            lock (_receiveLock)
                _packet.Clear();


            if (bTCPIP)
            {
                // The wrapper has 20 header and trailer bytes around the request's data. A request
                // longer than five bytes must hold 8 + bytes[7] bytes; shorter ones are wrapped
                // with a zero count and no data.
                byte[] bytes1 = new byte[bytes.Length + 20];
                bytes1[0] = 130;                                        // Short Dlmpdu
                bytes1[1] = (byte)(128 | (nManID & 0x3F));                               // Expanded Device Type, Phys Addr, Addr Len 5, Master
                bytes1[2] = nDeviceType;                                  // Device Type
                bytes1[3] = nDeviceID_1;                                  // Device ID
                bytes1[4] = nDeviceID_2;                                  // Device ID
                bytes1[5] = nDeviceID_3;                                  // Device ID
                bytes1[6] = 0x4D;
                if (bytes.Length > 5)
                    bytes1[7] = (byte)(bytes[7] + 11);                       // Payload Length, Command High; Command Low, Len + 8,
                else
                    bytes1[7] = 11;                                          // Payload Length, Command High; Command Low, Len + 8,
                bytes1[8] = nInstIOCard;                                     // Tb Status: Tb card, channel
                bytes1[9] = nInstIOChannel;
                bytes1[10] = 5;                                     // Dest Data Link Layer Address: Card, Channel
                bytes1[11] = 130;                          // Source DLL Addr : Expanded Device,Primary Device ,Phys Addr, Addr len5, Slave
                bytes1[12] = (byte)(nInstManID & 0x3F);                              // Expanded Device Type
                bytes1[13] = nInstDeviceType;                     // Device Type
                bytes1[14] = nInstDeviceID_1;                     // device ID
                bytes1[15] = nInstDeviceID_2;                     // device ID
                bytes1[16] = nInstDeviceID_3;                     // dev ID

                if (bytes.Length > 5)
                {
                    bytes1[17] = bytes[6];
                    bytes1[18] = bytes[7];
                }
                else
                {
                    bytes1[17] = 0;
                    bytes1[18] = 0;
                }
                byte b = bytes1[18];

                int j;
                int offset;

                if (bytes.Length > 5)
                    offset = 8;
                else
                    offset = 0;

                // Copies b data bytes from offset 8 to index 19. With bytes[7] = 2, indexes 19 and
                // 20 hold request bytes 8 and 9. The XOR of bytes 0 to 20 goes to 21, and indexes
                // 22 to 29 stay zero.
                for (j = 0; j < b; j++)
                {
                    bytes1[j + 19] = bytes[j + offset];
                }

                bytes1[19 + b] = 0;
                for (j = 0; j < 19 + b; j++)
                    bytes1[19 + b] ^= bytes1[j];


                bool bFlag = false;

                // When the master address in bytes 1 to 5 equals the instrument address in bytes
                // 12 to 16, the request is written unwrapped.
                if (bytes1[1] == bytes1[12])
                    if (bytes1[2] == bytes1[13])
                        if (bytes1[3] == bytes1[14])
                            if (bytes1[4] == bytes1[15])
                                if (bytes1[5] == bytes1[16])
                                    bFlag = true;


                lock (_sendLock)
                {
                    if (bytes.Length != 0)
                    {

                        if (bFlag)
                        {
                            App.Ethernet.Service.Write(bytes);
                        }
                        else
                        {
                            App.Ethernet.Service.Write(bytes1);
                        }
                    }
                }

            }
            else
            {
                lock (_sendLock)
                {
                    if (bytes.Length != 0)
                    {
                        // Outside TCP/IP, the bytes go out as given: to the USB port when bUSB is
                        // set, otherwise to Bluetooth.
                        if (bUSB)
                            App.USBPort.Service.Write(bytes);
                        else
                            App.Bluetooth.Service.Write(bytes);
                    }
                }

            }
        }

        /// <summary>
        /// Computes a bitwise CRC-16 least significant bit first. It starts from 0, XORs with
        /// 0x8408 whenever the low bits of data and CRC differ, and inverts the result. A zero byte
        /// count returns 0xFFFF, and so does a single 0x00 byte, because each of its eight shifts
        /// keeps the CRC at 0. Callers store the result low byte first.
        /// </summary>
        private unsafe UInt16 calc_crc(byte* crc_str_ptr, uint nr_bytes)
        {
            UInt16 frame_crc = 0x00;

            while (nr_bytes-- > 0)
            {
                byte dataByte = *crc_str_ptr++;
                for (UInt16 i = 0; i < 8; i++)
                {
                    if (((dataByte ^ frame_crc) & 0x0001) == 0x0001)
                    {
                        dataByte >>= 1;
                        frame_crc >>= 1;
                        frame_crc ^= 0x8408;
                    }
                    else
                    {
                        dataByte >>= 1;
                        frame_crc >>= 1;
                    }
                }

            }
            return (UInt16)(~frame_crc);
        }
    }
}
