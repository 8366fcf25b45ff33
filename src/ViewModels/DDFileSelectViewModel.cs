/*
 * Lets the user browse device storage for a DD file and hand it to App.Hart. The constructor picks
 * a start folder, either the saved DDSearchPath setting or Download under external storage, and
 * Update fills Items with that folder's subfolders and matching files. Picking a folder through
 * Item moves _currentDir and relists. Picking a file enables the add button, and AddFile passes
 * that file to App.Hart before returning to the DD library page. Back climbs to the parent folder,
 * from the command and from the BackPressed message while the page is active.
 */
namespace DaltaNor.ViewModels
{
    using Acr.IO;
    using Acr.Settings;
    using Acr.UserDialogs;
    using DaltaNor.TextResources;
    using GalaSoft.MvvmLight;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;
    using Xamarin.Forms;
    using DaltaNor.Views;
    using DaltaNor.DependencyObjects;
    using DaltaNor.Style;

    public class DDFileSelectViewModel : BaseMenuPageViewModel
    {
        /// <summary>
        /// Folder being listed. Navigation replaces it, and every Update and PathCalc read it.
        /// </summary>
        private IDirectory _currentDir;
        /// <summary>
        /// Holds only file entries, because picking a folder resets it to null. Non-null therefore
        /// means a file is chosen and AddFile may use its File.
        /// </summary>
        private DirFile _selectedItem;
        private readonly ObservableCollection<DirFile> _items = new ObservableCollection<DirFile>();
        private bool _filesVisible;
        /// <summary>
        /// Count of leading characters PathCalc hides from the shown path. It stays 0 unless the
        /// default start path is used and contains "Documents".
        /// </summary>
        private int pathsize;

        public DDFileSelectViewModel()
        {
            BackCommand = new Command(Back);
            AddFileCommand = new Command(AddFile);
            CancelCommand = new Command(CancelAddFile);

            IFileServices fileService = DependencyService.Get<IFileServices>();
            string extPath, searchPath;

            // A saved DDSearchPath takes precedence, and pathsize then stays 0, so the full path
            // is shown.
            if (Settings.Current.Contains("DDSearchPath"))
            {
                searchPath = Settings.Current.Get<string>("DDSearchPath");
            }
            else
            {
                extPath = fileService.ExternalStoragePath;
                searchPath = extPath + "/Download";

                // Trace: with extPath "/x/Documents" (12 characters), pathsize is 3, so
                // "/x/Documents/Download" is shown as "/Documents/Download".
                if (extPath.Contains("Documents"))          // For Samsung tablet, we don't want to start in root
                    pathsize = extPath.Length - 9;
            }

            // Update must follow, so the list, path text and button state match the new folder.
            _currentDir = FileSystem.Current.GetDirectory(searchPath);
            Update();
        }

        public string CurrentPath { get => string.Format(TextResource.PathID, PathCalc); }

        // This routine creates the title - it changes based on device model
        public String PathCalc
        {
            get
            {
                // A path no longer than pathsize is shown as "/". With pathsize 0, any non-empty
                // path is shown whole.
                if (_currentDir.FullName.Length > pathsize)
                {
                    return _currentDir.FullName.Remove(0, pathsize);
                }
                return "/";
            }
        }
        public ObservableCollection<DirFile> Items => _items;

        public DirFile Item
        {
            get => _selectedItem;
            set
            {
                _selectedItem = value;
                // For a folder, the view navigates and clears the selection, and Update raises the
                // change notices. A file or null only refreshes Item.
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
                // Raised in both branches because both properties depend on _selectedItem.
                RaisePropertyChanged(() => ButtonEnabled);
                RaisePropertyChanged(() => ButtonTextColor);
            }
        }

        /// <summary>
        /// The null-conditional avoids a throw if _currentDir is null. The button hides at a folder
        /// whose Parent is null.
        /// </summary>
        public bool BackVisible => _currentDir?.Parent != null;

        public bool ButtonEnabled => _selectedItem != null;

        public Color ButtonTextColor => ButtonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText;

        public override GridLength MainBodyHeight => new GridLength(0.73, GridUnitType.Star);

        public bool FilesVisible => _filesVisible;

        public ICommand BackCommand { get; private set; }

        public ICommand AddFileCommand { get; private set; }

        public ICommand CancelCommand { get; private set; }

        public override void Active()
        {
            // Pairs with Inactive, so the hardware back message only drives this page while it is
            // active.
            MessagingCenter.Subscribe<App>(this, "BackPressed", (sender) => Back());
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<App>(this, "BackPressed");
        }

        private void Update()
        {
            // Cleared first so the list holds only the current folder's entries.
            _items.Clear();

            try
            {
                // Folders come before files, and each group is sorted by name.
                foreach (IDirectory directory in _currentDir.Directories.OrderBy(o => o.Name))
                    _items.Add(new DirFile(directory));

                foreach (IFile file in _currentDir.Files.OrderBy(o => o.Name))
                {
                    // List only dd files - fm8, fm6 and fms
                    if (file.Name.EndsWith(".fm8")
                        || file.Name.EndsWith(".fm6")
                        || file.Name.EndsWith(".fms"))

                        _items.Add(new DirFile(file));
                }

                // FilesVisible is true when nothing is listed.
                if (_items.Count == 0)
                    _filesVisible = true;
                else
                    _filesVisible = false;
            }
            catch 
            {
                // Any error while reading the folder shows an alert. Entries added before the
                // error stay in the list, and FilesVisible becomes true.
                UserDialogs.Instance.Alert(TextResource.DDLibraryPage_DirectoryID, TextResource.DDLibraryErrorID);
                _filesVisible = true;
            }

            // The old selection is no longer in the list, so it is cleared and every dependent
            // property is re-raised.
            _selectedItem = null;
            RaisePropertyChanged(() => CurrentPath);
            RaisePropertyChanged(() => Items);
            RaisePropertyChanged(() => BackVisible);
            RaisePropertyChanged(() => ButtonEnabled);
            RaisePropertyChanged(() => ButtonTextColor);
            RaisePropertyChanged(() => FilesVisible);
        }

        private void Back()
        {
            // At "/" Back returns without relisting.
            if (_currentDir.FullName != "/")
                _currentDir = _currentDir.Parent;
            else
                return;

            Update();
        }

        private void AddFile()
        {
            // The command is not disabled through CanExecute, so this guard stops a tap that comes
            // with no file selected.
            if (ButtonEnabled)
            {
                // The menu control is created on the first add. If SetLibraryPath fails, the
                // method returns with nothing changed.
                if (DeviceExplorerViewModel.MenuControl == null)
                {
                    if (!DeviceExplorerViewModel.SetLibraryPath())
                        return;

                    DeviceExplorerViewModel.SetDefaultLanguage();
                    DeviceExplorerViewModel.MenuControl = App.Hart.Service.Initialize(1);
                }

                // Only a file can be selected here, so File is non-null.
                IFile tempFile = _selectedItem.File;
                App.Hart.UserAddedDDFile = tempFile;
                // The chosen file's full path is passed with a "$" prefix.
                App.Hart.Service.SetStoragePath("$" + tempFile.FullName);
                DeviceExplorerViewModel.MenuControl.Command(10u);
                HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDLibrary);
            }
        }

        private void CancelAddFile()
        {
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.DDLibrary);
        }

        /// <summary>
        /// Wraps exactly one folder or one file, whichever constructor was used. The two icons are
        /// static and shared by all instances.
        /// </summary>
        public class DirFile
        {
            private readonly IDirectory _dir;
            private readonly IFile _file;
            private static ImageSource _folderImage = ImageSource.FromFile(ImageResources.Folder);
            private static ImageSource _fileImage = ImageSource.FromFile(ImageResources.File);

            public DirFile(IDirectory dir)
            {
                _dir = dir;
            }

            public DirFile(IFile file)
            {
                _file = file;
            }

            public bool IsDirectory => _dir != null;

            public bool IsFile => _file != null;

            public IDirectory Directory => _dir;

            public IFile File => _file;

            /// <summary>
            /// Takes the name from whichever of folder or file was set.
            /// </summary>
            public string Name => IsDirectory ? _dir.Name : _file.Name;

            public ImageSource Image => IsDirectory ? _folderImage : _fileImage;
        }
    }
}
