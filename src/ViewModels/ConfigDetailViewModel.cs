/*
 * Backs a page that shows one saved device configuration and lets the user open its PDF report,
 * delete it, or write its .dc file to the connected device. Writing runs through a chain of
 * dialogs: WriteConfig asks for confirmation, ConfigWriteConfirm shows an offline notice, and
 * OfflineConfirm downloads the file when it is a cloud entry. OfflineConfirm then checks the
 * file's first line against App.Hart.DD and its second against App.Hart.DeviceId, handing off to
 * DeviceIDConfirm when the IDs differ. The back-button subscription is added in Active and removed
 * by Inactive or Return.
 */
using System.Windows.Input;
using Xamarin.Forms;
using System.Threading.Tasks;
using System;
using DaltaNor.DependencyObjects;
using System.IO;
using Acr.IO;
using GalaSoft.MvvmLight;
using FileSystem = Acr.IO.FileSystem;
using Acr.Settings;

namespace DaltaNor.ViewModels
{
    public class ConfigDetailViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Each construction overwrites this, so it refers to the most recently created view model.
        /// </summary>
        public static ConfigDetailViewModel Instance;
        private bool _locate;
        public string Tag { get; set; } = string.Empty;
        public string LongTag { get; set; } = string.Empty;
        public string DeviceType { get; set; } = string.Empty;
        public string Date { get; set; } = string.Empty;
        /// <summary>
        /// May hold a bare name or a full path; the view and write paths prefix the storage path
        /// plus the device directory only when the external storage path isn't already in it, and
        /// cloud entries store the prefixed value back here, so later calls don't prefix twice.
        /// </summary>
        public string FileName { get; set; } = string.Empty;
        public string Notes { get; set; } = string.Empty;
        public string CurrentConfig { get; set; } = string.Empty;
        /// <summary>
        /// When true, viewing and writing first download the file by ConfigID with the credentials
        /// from settings.
        /// </summary>
        public bool Cloud { get; set; } = false;
        public string ConfigID { get; set; } = string.Empty;

        public ConfigDetailViewModel()
        {
            Instance = this;
            BackCommand = new Command(Return);
            WriteCommand = new Command(WriteConfig);
            ViewCommand = new Command(ViewConfig);
            DeleteCommand = new Command(DeleteConfig);
        }

        /// <summary>
        /// Computed on each read, so the UI sees a changed connection state only when
        /// PropertyChanged is raised, as Active does.
        /// </summary>
        public bool ButtonEnabled => App.ConnectionState;

        public Color ButtonTextColor => ButtonEnabled ? Style.ColorResources.ButtonEnabledText : Style.ColorResources.ButtonDisabledText;

        public override GridLength MainBodyHeight => new GridLength(0.8, GridUnitType.Star);

        /// <summary>
        /// Star widths are relative. On phones the six columns sum to 0.05+0.30+0.01+0.58+0.01+0.05
        /// = 1.00, on other idioms to 0.03+0.27+0.0005+0.649+0.0005+0.03 = 0.98; the outer pair and
        /// the narrow pair mirror each other.
        /// </summary>
        public GridLength Width1 => Xamarin.Forms.Device.Idiom == TargetIdiom.Phone ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);
        public GridLength Width2 => Xamarin.Forms.Device.Idiom == TargetIdiom.Phone ? new GridLength(0.30, GridUnitType.Star) : new GridLength(0.27, GridUnitType.Star);
        public GridLength Width3 => Xamarin.Forms.Device.Idiom == TargetIdiom.Phone ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
        public GridLength Width4 => Xamarin.Forms.Device.Idiom == TargetIdiom.Phone ? new GridLength(0.58, GridUnitType.Star) : new GridLength(0.649, GridUnitType.Star);
        public GridLength Width5 => Xamarin.Forms.Device.Idiom == TargetIdiom.Phone ? new GridLength(0.01, GridUnitType.Star) : new GridLength(0.0005, GridUnitType.Star);
        public GridLength Width6 => Xamarin.Forms.Device.Idiom == TargetIdiom.Phone ? new GridLength(0.05, GridUnitType.Star) : new GridLength(0.03, GridUnitType.Star);

        public ICommand BackCommand { get; private set; }
        public ICommand ViewCommand { get; private set; }
        public ICommand WriteCommand { get; private set; }
        public ICommand DeleteCommand { get; private set; }

        /// <summary>
        /// The app's BackPressed message returns to the list only while this page is active.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => { Return(); });
            RaisePropertyChanged(() => ButtonEnabled);
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        private void Return()
        {
            // The handler is removed before navigating so a later back press can't call Return
            // again from an inactive page.
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
            Views.HomePage.Instance.SetDetailPage(Views.HomePage.MenuPages.ConfigList);
        }

        private void WriteConfig()
        {
            // While disconnected the command does nothing and shows no dialog.
            if (ButtonEnabled)
            {
                // OnAction receives true for the Yes button, which ConfigWriteConfirm tests before
                // showing the next dialog.
                var confirm = new Acr.UserDialogs.ConfirmConfig
                {
                    Title = TextResources.TextResource.ConfigDetailPage_WriteConfigID,
                    CancelText = TextResources.TextResource.NoID,
                    OkText = TextResources.TextResource.YesID,
                    Message = TextResources.TextResource.ConfigDetailPage_WriteConfigQID,
                    
                    OnAction = (exit) => { ConfigWriteConfirm(exit); }
                };
                Acr.UserDialogs.UserDialogs.Instance.Confirm(confirm);
            }


        }

        /// <summary>
        /// Cloud entries are downloaded as PDF, copied to a fixed DeviceConfig.pdf in the same
        /// folder and that copy is opened; local entries are opened at their own path.
        /// </summary>
        private async void ViewConfig()
        {
            var native = DependencyService.Get<INativeServices>();
            var fs = DependencyService.Get<IFileServices>();
            string cPath = fs.ExternalStoragePath;
            string fPath = Style.StringResources.DocumentDeviceDirectory ?? "";
            string fileName;
            bool bfileOnline = true;

            if (Cloud)
            {
                var User = string.Empty;
                var Pw = string.Empty;
                // A missing setting leaves the value as an empty string, which is what gets sent
                // to the download.
                if (Settings.Current.Contains("UserEmail"))
                    User = Settings.Current.Get<string>("UserEmail", null);
                if (Settings.Current.Contains("UserPassword"))
                    Pw = Settings.Current.Get<string>("UserPassword", null);
                User = User.Trim();
                Pw = Pw.Trim();

                // With FileName "Pump1", the path becomes cPath + fPath + "Pump1", and the branch
                // below then adds ".pdf".
                if (!FileName.Contains(cPath))
                    FileName = cPath + fPath + FileName;

                // Runs on a worker thread; the name goes without extension and the type "pdf" is
                // passed separately. False means the download failed.
                bfileOnline = await Task.Run(() => native.GetConfigurationFileAsync(User, Pw, FileName, ConfigID, "pdf"));
            }



            // Cloud entries always take the first branch here, because their FileName was prefixed
            // above.
            if (FileName.Contains(cPath))
                fileName = FileName + ".pdf";
            else
                fileName = cPath + fPath + FileName + ".pdf";

            if (Cloud)
            {
                if (!bfileOnline)
                    Acr.UserDialogs.UserDialogs.Instance.Alert("Error downloading file", TextResources.TextResource.ConfigListPage_ConfigErrorID);
                else
                {


                    var fileTemp = FileSystem.Current.Public.GetFile(fileName);
                    // A fixed name means each view replaces the copy from the previous one.
                    string tempFileName = cPath + fPath + "DeviceConfig.pdf";
                    var dlFileTemp = FileSystem.Current.Public.GetFile(tempFileName);

                    // always need a copy to view - delete previous and recopy for new
                    dlFileTemp.DeleteIfExists();
                    // xam.io only has cooy not move at this time
                    fileTemp.CopyTo(tempFileName);

                    // to make sure on UI thread 
                    Xamarin.Forms.Device.BeginInvokeOnMainThread(() => native.LaunchPDFViewer(tempFileName));

                    // delete file that was copied over unless keep it specified
                    //  get setting CopyLocal
                    byte OkToCopyLocal;
                    // CopyLocal defaults to 1 when absent; only an explicit 0 deletes the
                    // downloaded file, leaving just the DeviceConfig.pdf copy.
                    if (Settings.Current.Contains("CopyLocal"))
                        OkToCopyLocal = Settings.Current.Get<byte>("CopyLocal", 0);
                    else
                        OkToCopyLocal = 1;

                    if (OkToCopyLocal == 0)
                    {
                        if (fileTemp.Exists)
                            fileTemp.Delete();
                    }

                }

            }
            else
            {
                Xamarin.Forms.Device.BeginInvokeOnMainThread(()=> native.LaunchPDFViewer(fileName));
            }
        }

        /// <summary>
        /// Deletes the configuration shown as the list's delete does, then returns to the list
        /// </summary>
        private void DeleteConfig()
        {
            // Acts on the list view model's current Item rather than this view model's fields, and
            // passes Return so navigation back happens through the list's delete flow.
            ConfigListViewModel.Instance.ConfirmDelete(ConfigListViewModel.Instance.Item, Return);
        }

        /// <summary>
        /// Only a true answer to the first dialog continues; the notice has an empty cancel text
        /// and forwards its result to OfflineConfirm.
        /// </summary>
        private void ConfigWriteConfirm(bool exit)
        {
            if (exit)
            {
                var confirm = new Acr.UserDialogs.ConfirmConfig
                {
                    Title = TextResources.TextResource.ConfigDetailPage_WriteConfigID,
                    CancelText = "",
                    OkText = TextResources.TextResource.OkID,
                    Message = TextResources.TextResource.ConfigDetailPage_OfflineID,
                  
                    OnAction = (choice) => { OfflineConfirm(choice); }
                };
                Acr.UserDialogs.UserDialogs.Instance.Confirm(confirm);
            }
        }

        private async void OfflineConfirm(bool exit)
        {
            // native reference 
            var native = DependencyService.Get<INativeServices>();

            // file system reference 
            var fs = DependencyService.Get<IFileServices>();

            // names etc for device path and file name 
            string cPath = fs.ExternalStoragePath;
            string fPath = Style.StringResources.DocumentDeviceDirectory ?? "";


            bool bfileOnline = true;

            // if on cloud need to get to device first / temp path
            if (Cloud)
            {
                var User = string.Empty;
                var Pw = string.Empty;
                if (Settings.Current.Contains("UserEmail"))
                    User = Settings.Current.Get<string>("UserEmail", null);
                if (Settings.Current.Contains("UserPassword"))
                    Pw = Settings.Current.Get<string>("UserPassword", null);
                User = User.Trim();
                Pw = Pw.Trim();

                if (!FileName.Contains(cPath))
                    FileName = cPath + fPath + FileName;

                // Same download as for viewing, but with type "dc" for the configuration file
                // itself.
                bfileOnline = await Task.Run(() => native.GetConfigurationFileAsync(User, Pw, FileName, ConfigID, "dc"));

            }

            var fileName = string.Empty;
            // name including extension
            if (FileName.Contains(cPath))
                fileName = FileName + ".dc";
            else
                fileName = cPath + fPath + FileName + ".dc";

            // The download result isn't consulted; whether the file exists decides, so a failed
            // download and a missing local file give the same alert.
            if (!FileSystem.Current.AppData.FileExists(fileName))
            {
                Acr.UserDialogs.UserDialogs.Instance.Alert("Error downloading file, .dc file not found", TextResources.TextResource.ConfigListPage_ConfigErrorID);
            }
            else
            {

                // get setting CopyLocal
                byte OkToCopyLocal;
                if (Settings.Current.Contains("CopyLocal"))
                    OkToCopyLocal = Settings.Current.Get<byte>("CopyLocal", 0);
                else
                    OkToCopyLocal = 1;

                // Only cloud entries with CopyLocal set to 0 are moved, by copy then delete, to
                // DeviceConfig.dc, and that path is used from here on; otherwise the file is used
                // where it is.
                if (Cloud && OkToCopyLocal == 0)
                {
                    var fileTemp = FileSystem.Current.Public.GetFile(fileName);
                    string tempFileName = cPath + fPath + "DeviceConfig.dc";
                    var dlFileTemp = FileSystem.Current.Public.GetFile(tempFileName);

                    // always need a copy to view - delete previous and recopy for new
                    dlFileTemp.DeleteIfExists();
                    // xam.io only has cooy not move at this time
                    fileTemp.CopyTo(tempFileName);

                    fileName = tempFileName;
                    // delete original location
                    fileTemp.DeleteIfExists();
                }

                // The storage path is set before any check of the file's contents, so it stays set
                // even when a check below stops the write.
                App.Hart.Service.SetStoragePath("@" + fileName);

                // get info from .dc file
                System.IO.StreamReader fileReadDC = new System.IO.StreamReader(FileSystem.Current.AppData.GetFile(fileName).OpenRead());
                // Both sides have '/' and '\' replaced by '-', so "a/b" in the file and "a\b" from
                // the device both become "a-b" and compare equal.
                string stemp1 = fileReadDC.ReadLine();
                string stemp1a = stemp1.Replace('/', '-');
                string stemp1b = stemp1a.Replace('\\', '-');

                string stemp2 = App.Hart.DD;
                string stemp2a = stemp2.Replace('/', '-');
                string stemp2b = stemp2a.Replace('\\', '-');

                // check date vs current DD in device
                if (stemp1b != stemp2b)
                {
                    Acr.UserDialogs.UserDialogs.Instance.Alert(TextResources.TextResource.ConfigDetailPage_DDMatchID, TextResources.TextResource.ConfigDetailPage_WriteConfigID);
                    // On a mismatch the reader is closed and nothing is written.
                    fileReadDC.Dispose();
                }
                else
                {

                    // Read remaining config info
                    string stemp3 = fileReadDC.ReadLine(); // device id
                    // The reader is closed before any dialog or navigation, because the second
                    // line is the last value read.
                    fileReadDC.Dispose();

                    // check device id vs. current device id for warning / confirm to write
                    if (stemp3 != App.Hart.DeviceId)
                    {
                        var confirmXP = new Acr.UserDialogs.ConfirmConfig
                        {
                            Title = TextResources.TextResource.ConfigDetailPage_WriteConfigID,
                            CancelText = TextResources.TextResource.NoID,
                            OkText = TextResources.TextResource.YesID,
                            Message = TextResources.TextResource.ConfigDetailPage_DeviceIDMatchID,
                            
                            OnAction = (writeit) => { DeviceIDConfirm(writeit); }
                        };
                        Acr.UserDialogs.UserDialogs.Instance.Confirm(confirmXP);
                    }
                    else
                    {
                        // The connection is checked again because it can drop while the dialogs
                        // are open.
                        if (App.ConnectionState)
                        {
                            // The flag is set before switching to the device explorer and starting
                            // ExecuteConfigWrite; DeviceIDConfirm repeats the same three steps in
                            // the same order.
                            App.Hart.bConfigWrite = true;

                            Views.HomePage.Instance.SetDetailPage(Views.HomePage.MenuPages.DeviceExplorer);
                            DeviceExplorerViewModel.Instance.ExecuteConfigWrite();



                        }
                        else
                            Acr.UserDialogs.UserDialogs.Instance.Alert(TextResources.TextResource.ConfigDetailPage_ConnectID);

                    }
                }
            }
        }

        /// <summary>
        /// Continues the write only when the user accepts the device ID mismatch; No ends the flow
        /// with no message.
        /// </summary>
        private void DeviceIDConfirm(bool writeit)
        {
            if (writeit)
            {
                if (App.ConnectionState)
                {
                    App.Hart.bConfigWrite = true;
                    Views.HomePage.Instance.SetDetailPage(Views.HomePage.MenuPages.DeviceExplorer);
                    DeviceExplorerViewModel.Instance.ExecuteConfigWrite();

                }
                else
                    Acr.UserDialogs.UserDialogs.Instance.Alert(TextResources.TextResource.ConfigDetailPage_ConnectID);
            }
        }
    }
}
