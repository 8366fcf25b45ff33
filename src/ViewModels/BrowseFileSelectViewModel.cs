using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using System.Text;
using System.IO;
using Version.Plugin;

using Xamarin.Forms;
using Acr.IO;
using Acr.Settings;
using Acr.UserDialogs;

using GalaSoft.MvvmLight;
using Newtonsoft.Json;
using Rg.Plugins.Popup.Extensions;

using DaltaNor.TextResources;
using DaltaNor.Views;
using DaltaNor.DependencyObjects;
using DaltaNor.ViewModels;
using DaltaNor.Style;

namespace DaltaNor.ViewModels
{
    public class BrowseFileSelectViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// The current directory that is displayed.
        /// </summary>
        private IDirectory _currentDir;

        /// <summary>
        /// The collection of all directories and files that can be selected.
        /// </summary>
        private readonly ObservableCollection<DirFile> _items = new ObservableCollection<DirFile>();

        private DirFile _selectedItem;

        /// <summary>
        /// Initializes the characteristics of the configuration file page.
        /// </summary>
        public BrowseFileSelectViewModel()
        {
            BackCommand = new Command(Back);
            AddFileCommand = new Command(AddFile);
            CancelCommand = new Command(CancelAddFile);

            // Get DBDataPath setting, which is set in menu
            IFileServices fileServices = DependencyService.Get<IFileServices>();
            string fullPath;
            // The saved search path takes precedence. Without it, the Download folder under
            // external storage is shown.
            if (Acr.Settings.Settings.Current.Contains("DDSearchPath"))
                fullPath = Acr.Settings.Settings.Current.Get<string>("DDSearchPath", null);
            else
            {
                string storage = fileServices.ExternalStoragePath;
                fullPath = storage + "/Download";
            }
            _currentDir = FileSystem.Current.GetDirectory(fullPath);
            Update();
        }

        #region Properties available for binding

        /// <summary>
        /// Gets the current path being displayed.
        /// </summary>
        public string CurrentPath
        {
            get
            {
                // The displayed path always carries the "/Documents/" prefix in front of the real
                // full name. CurrentPathShort shows the name without it.
                return string.Format(TextResource.PathID, "/Documents/" + _currentDir.FullName);
            }
        }

        /// <summary>
        /// Gets the partial path being displayed.
        /// </summary>
        public string CurrentPathShort
        {
            get
            {
                return string.Format(TextResource.PathID, _currentDir.FullName);
            }
        }

        /// <summary>
        /// The collection of files that will be displayed, sorted directories first, then files.
        /// </summary>
        public ObservableCollection<DirFile> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// The file that was selected in the list.
        /// </summary>
        public DirFile Item
        {
            get
            {
                return _selectedItem;
            }
            set
            {
                _selectedItem = value;
                // Choosing a directory opens it rather than selecting it, and the selection is
                // cleared so the add button stays disabled. Choosing a file only records the
                // selection.
                if (value != null && value.IsDirectory)
                {
                    _currentDir = value.Directory;
                    _selectedItem = null;
                    Update();
                }
                else
                {
                    RaisePropertyChanged(() => Item);
                }
                RaisePropertyChanged(() => ButtonEnabled);
                RaisePropertyChanged(() => ButtonTextColor);
            }
        }

        /// <summary>
        /// Whether or not the back traversal button should be visible.
        /// </summary>
        public bool BackVisible
        {
            get
            {
                return _currentDir?.Parent != null;
            }
        }

        /// <summary>
        /// Whether the add file button is enabled or disabled.
        /// </summary>
        public bool ButtonEnabled
        {
            get { return _selectedItem != null; }
        }

        /// <summary>
        /// Gets the color of the add file button.
        /// </summary>
        public Color ButtonTextColor
        {
            get
            {
                return ButtonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText;
            }
        }

        /// <summary>
        /// The body is slightly shorter than default to add spacing banner appropriately.
        /// </summary>
        public override GridLength MainBodyHeight
        {
            get
            {
                // The 0.730 star height leaves room for the banner above the list.
                return new GridLength(0.730, GridUnitType.Star);
            }
        }

        private bool _filesVisible;

        /// <summary>
        /// If there is any files to display.
        /// </summary>
        public bool FilesVisible
        {
            get
            {
                return _filesVisible;
            }
        }

        public ICommand BackCommand
        { get; private set; }
        public ICommand AddFileCommand
        { get; private set; }
        public ICommand CancelCommand
        { get; private set; }

        #endregion

        #region Lifecycle

        /// <summary>
        /// Navigate to browse directory.
        /// </summary>
        public override void Active()
        {
            // Subscribing in Active and unsubscribing in Inactive means the hardware back press is
            // handled only while this page is shown. The listing is refreshed on every activation.
            MessagingCenter.Subscribe<App>(this, "BackPressed", BackChange);
            Update();
        }

        /// <summary>
        /// Unhook from events.
        /// </summary>
        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Updates the view, filling the collection of items and informing anything bound
        /// to the collection that it needs to update.
        /// </summary>
        private void Update()
        {
            // The list is rebuilt from scratch on every call. Directories come first and files
            // after, each group sorted by name.
            _items.Clear();
            try
            {
                // Loop through all the directories, sorted by name
                foreach (IDirectory dir in _currentDir.Directories.OrderBy(o => o.Name))
                    _items.Add(new DirFile(dir));

                // Loop through all the files and select only the files that end with ".pdf"
                foreach (IFile file in _currentDir.Files.OrderBy(o => o.Name))
                    if (file.Name.EndsWith(".pdf"))
                        _items.Add(new DirFile(file));

                // See if the files output is empty.  If true then show banner
                if (_items.Count == 0)
                    _filesVisible = true;
                else
                    _filesVisible = false;
            }
            // Catch error if directory is invalid
            catch
            {
                UserDialogs.Instance.Alert(TextResource.BrowseFilePage_DirectoryID, TextResource.BrowseFilePage_BrowseErrorID);
                _filesVisible = true;
            }

            // Changing folders always clears the selection, so the add button turns disabled after
            // every refresh.
            _selectedItem = null;
            RaisePropertyChanged(() => CurrentPath);
            RaisePropertyChanged(() => CurrentPathShort);
            RaisePropertyChanged(() => Items);
            RaisePropertyChanged(() => BackVisible);
            RaisePropertyChanged(() => ButtonEnabled);
            RaisePropertyChanged(() => ButtonTextColor);
            RaisePropertyChanged(() => FilesVisible);
        }

        /// <summary>
        /// Performs navigation on back.
        /// </summary>
        private void Back()
        {
            // At the root "/" there is no parent to move to, so back leaves the page and returns
            // to the configuration list instead.
            if (_currentDir.FullName != "/")
            {
                _currentDir = _currentDir.Parent;
            }
            else
            {
                // The back handler is removed before leaving, so a later back press does not reach
                // this page.
                MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.ConfigList);
                return;
            }
            Update();
        }

        /// <summary>
        /// Adds the file to the local device.
        /// </summary>
        private void AddFile()
        {
            // This guard stops the command from doing anything while nothing is selected, since
            // the button binding alone may not block it.
            if (ButtonEnabled)
            {
                string tag = string.Empty;
                string model = string.Empty;
                string longtag = string.Empty;
                string longDocPath = string.Empty;
                string notes = string.Empty;
                string saveDate = string.Empty;
                string filename;
                string shortDocPath;
                bool MissFilesError = false;

                IFile docFile = _selectedItem.File;

                //  Store name and path excluding file extension
                filename = docFile.Name;
                // Only the last extension is removed. For example, "pump.v2.pdf" becomes
                // "pump.v2".
                int pos = filename.LastIndexOf('.');
                if (pos >= 0)
                    filename = filename.Substring(0, pos);

                longDocPath = docFile.FullName;
                // The full source path also loses its extension, so the .pdf, .dc and .txt
                // companions can be found by adding each extension to it.
                pos = longDocPath.LastIndexOf('.');
                if (pos >= 0)
                    longDocPath = longDocPath.Substring(0, pos);

                IFileServices fileServices = DependencyService.Get<IFileServices>();  // Get access to IO level functions
                string storage = fileServices.ExternalStoragePath;
                shortDocPath = storage + "/ZenroTra/";
                IFile file;
                string line;

                // Check to see if file exists.  If it does, then send error and do not save file.  
                file = FileSystem.Current.GetFile(shortDocPath + filename + ".pdf");
                // Duplicates are matched by file name in the app folder. A name that is already
                // there returns to the list with nothing copied and no record added.
                if (file.Exists)
                {
                    UserDialogs.Instance.Alert(TextResource.BrowseFilePage_FileExistsID, TextResource.BrowseFilePage_TitleID);
                    MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                    HomePage.Instance.SetDetailPage(HomePage.MenuPages.ConfigList);
                    return;
                }

                file = FileSystem.Current.GetFile(longDocPath + ".pdf");
                // The PDF is copied before the companion files are checked. If either companion is
                // missing, the copies are deleted again, further down.
                file.CopyTo(shortDocPath + filename + ".pdf");

                file = FileSystem.Current.GetFile(longDocPath + ".dc");
                // A missing .dc file does not stop the .txt file from being checked and copied.
                // The error is reported once, after both checks.
                if (file.Exists)
                    file.CopyTo(shortDocPath + filename + ".dc");
                else
                    MissFilesError = true;

                // See if the .txt file exists.  If so, then open and populate tag field
                file = FileSystem.Current.GetFile(longDocPath + ".txt");
                if (file.Exists)
                {
                    file.CopyTo(shortDocPath + filename + ".txt");
                    StreamReader InfoRead = new StreamReader(FileSystem.Current.AppData.GetFile(longDocPath + ".txt").OpenRead());

                    // The text file has a fixed line layout, and the first two lines are skipped.
                    // Line 3 is the tag, line 4 the long tag and line 5 the model, followed by two
                    // skipped lines, the date, two more skipped lines and the notes.
                    line = InfoRead.ReadLine();

                    // **** Make sure formatting below is not changed in the future
                    line = InfoRead.ReadLine();

                    //  Read out of collected datafile
                    line = InfoRead.ReadLine(); // Read Tag line
                    // Each value starts two characters after the first colon, which skips the
                    // colon and one space. For example, "Tag: FT-101" gives "FT-101".
                    pos = line.IndexOf(':');
                    if (pos >= 0 && line.Length > pos + 2)
                        tag = line.Substring(pos + 2);
                    line = InfoRead.ReadLine(); // Long Tag
                    pos = line.IndexOf(':');
                    if (pos >= 0 && line.Length > pos + 2)
                        longtag = line.Substring(pos + 2);
                    line = InfoRead.ReadLine(); // Model
                    // An optional Manufacturer line sits before the model. When it is present, the
                    // model and every later field move down by one line.
                    if (line.Contains("Manufacturer:"))
                        line = InfoRead.ReadLine( );
                    pos = line.IndexOf(':');
                    if (pos >= 0 && line.Length > pos + 2)
                        model = line.Substring(pos + 2);
                    line = InfoRead.ReadLine();
                    line = InfoRead.ReadLine();
                    line = InfoRead.ReadLine(); // Date
                    pos = line.IndexOf(':');
                    if (pos >= 0 && line.Length > pos + 2)
                        saveDate = line.Substring(pos + 2);
                    line = InfoRead.ReadLine();
                    line = InfoRead.ReadLine();
                    line = InfoRead.ReadLine(); // Notes
                    pos = line.IndexOf(':');
                    if (pos >= 0)
                    {
                        // An empty note such as "Notes:" or "Notes: " leaves notes as an empty
                        // string.
                        if (line.Length > pos + 2)
                            notes = line.Substring(pos + 2);
                    }
                    InfoRead.Dispose();
                }
                else
                    MissFilesError = true;

                // Something is missing so need to tell user
                if (MissFilesError)
                {
                    UserDialogs.Instance.Alert(TextResource.BrowseFilePage_FilesMissingID, TextResource.BrowseFilePage_TitleID);
                    // This removes the copies made above.
                    file = FileSystem.Current.GetFile(shortDocPath + filename + ".pdf");
                    if (file.Exists)
                        file.Delete();
                    FileSystem.Current.GetFile(shortDocPath + filename + ".dc").DeleteIfExists();
                    FileSystem.Current.GetFile(shortDocPath + filename + ".txt").DeleteIfExists();
                }
                else  // Save file
                {
                    // Store datafile in JSON file
                    file = FileSystem.Current.GetFile(shortDocPath + "ConfigurationData.txt");
                    StreamWriter ConfigSave;
                    if (file.Exists)
                    {
                        // An existing file is appended to with a UTF-8 encoding that has no byte
                        // order mark, so no mark is written into the middle of the existing
                        // content. A new file gets Encoding.UTF8, whose mark can only land at the
                        // start.
                        Encoding documentEncoding = new UTF8Encoding(false);
                        ConfigSave = new StreamWriter(FileSystem.Current.AppData.GetFile(shortDocPath + "ConfigurationData.txt").OpenWrite(), documentEncoding);
                    }
                    else
                        ConfigSave = new StreamWriter(FileSystem.Current.AppData.GetFile(shortDocPath + "ConfigurationData.txt").OpenWrite(), Encoding.UTF8);

                    // Move the Write Position to the end of the Data
                    ConfigSave.BaseStream.Seek(0, SeekOrigin.End);

                    // do the save here
                    ConfigDBData AddData = new ConfigDBData()
                    {
                        tag = tag,
                        model = model,
                        date = saveDate,
                        longtag = longtag,
                        filename = shortDocPath + filename,
                        notes = notes
                    };
                    string JSONString = Newtonsoft.Json.JsonConvert.SerializeObject(AddData);
                    // A leading comma is added only when the file already had content before this
                    // write, because the seek to the end runs first. Records therefore sit one per
                    // line, joined by commas, with no comma before the first one.
                    if (ConfigSave.BaseStream.Position > 0)
                        JSONString = JSONString.Insert(0, ",");

                    ConfigSave.WriteLine(JSONString);

                    ConfigSave.Dispose();
                    ConfigSave = null;

                    UserDialogs.Instance.Alert(TextResource.BrowseFilePage_SuccessID, TextResource.BrowseFilePage_TitleID);

                    MessagingCenter.Unsubscribe<App>(this, "BackPressed");
                    HomePage.Instance.SetDetailPage(HomePage.MenuPages.ConfigList);
                }
            }
        }

        /// <summary>
        /// Returns to configuration list without performing any validation.
        /// </summary>
        private void CancelAddFile()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.ConfigList);
        }

        /// <summary>
        /// Navigates user when back has been changed.
        /// </summary>
        /// <param name="sender">Object sending the command.</param>
        private void BackChange(App sender)
        {
            Back();
        }

        #endregion

        #region Helper types to display directories and files

        /// <summary>
        /// Each entry wraps exactly one item, either a directory or a file. Name and Image depend
        /// on which constructor was used.
        /// </summary>
        public class DirFile
        {
            /// <summary>
            /// The two images are static, so every entry shares them instead of loading its own.
            /// </summary>
            private static ImageSource _folderImage = ImageSource.FromFile(ImageResources.Folder);
            private static ImageSource _fileImage = ImageSource.FromFile(ImageResources.File);

            private readonly IDirectory _dir;
            private readonly IFile _file;

            public DirFile(IDirectory dir)
            {
                _dir = dir;
            }

            public DirFile(IFile file)
            {
                _file = file;
            }

            public bool IsDirectory { get { return _dir != null; } }

            public bool IsFile { get { return _file != null; } }

            public IDirectory Directory { get { return _dir; } }

            public IFile File { get { return _file; } }

            public string Name { get { return IsDirectory ? _dir.Name : _file.Name; } }

            public ImageSource Image { get { return IsDirectory ? _folderImage : _fileImage; } }
        }

        // Defining configuration data point in database
        public class ConfigDBData
        {
            public string tag { get; set; }
            public string model { get; set; }
            public string date { get; set; }
            public string longtag { get; set; }
            public string filename { get; set; }
            public string notes { get; set; }
        }

        #endregion
    }
}
