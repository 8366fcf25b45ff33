/*
 * Drives the screen that runs a HART device method step by step, from data the engine sends. The
 * current step lives in a static field shared by all instances and by the static OK and Abort
 * handlers. While active, the view model listens for engine messages: a new dialog rebuilds every
 * bound property, an update refreshes only the text, and value messages refresh the single menu
 * item. Picker and bit-enum popups edit that item and write the chosen value back into it. Active
 * must run after methodData is set, because RebuildScreen reads it at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Xamarin.Forms;
using GalaSoft.MvvmLight;
using DaltaNor.HartEngine;
using DaltaNor.TextResources;
using DaltaNor.Views;
using DaltaNor.Views.Pages;
using Rg.Plugins.Popup.Extensions;
using Acr.UserDialogs;

namespace DaltaNor.ViewModels
{
    public class MethodViewModel : BaseMenuPageViewModel, IDeviceExplorerServices
    {
        #region Fields

        /// <summary>
        /// Gets a new instance on each rebuild instead of being cleared, so views learn of it only
        /// through the MenuItems change notice; it holds at most one item.
        /// </summary>
        private ObservableCollection<BaseMenuItemViewModel> _menuItems = new ObservableCollection<BaseMenuItemViewModel>(); // List of menu item detail items
        private string _status;
        private string _textMessage;

        /// <summary>
        /// Every getter and command reads this without a null check, so it must be assigned before
        /// Active runs or bindings evaluate.
        /// </summary>
        public static IMethodData methodData;

        #endregion

        #region Constructor
        public MethodViewModel()
        {
            // Add commands
            OkCommand = new Command(Ok);
            AbortCommand = new Command(Abort);
            HelpCommand = new Command(Help);

            _status = String.Empty;
            _textMessage = String.Empty;
        }
        #endregion

        #region Properties

        public string Title
        {
            get { return methodData.Title != null ? methodData.Title : String.Empty; }
        }

        public string TextMessage
        {
            get { return _textMessage; }
        }

        public ObservableCollection<BaseMenuItemViewModel> MenuItems
        {
            get { return _menuItems; }
        }

        public string Status
        {
            get { return _status; }
        }

        /// <summary>
        /// The four Layout flags split on two tests, whether Help text exists and whether HasOK is
        /// set, so exactly one is true; for example an empty Help with HasOK true gives only
        /// LayoutAbortOk.
        /// </summary>
        public bool LayoutAbortOkHelp
        {
            get { return !string.IsNullOrEmpty(methodData.Help) && methodData.HasOK; }
        }

        public bool LayoutAbortOk
        {
            get { return string.IsNullOrEmpty(methodData.Help) && methodData.HasOK; }
        }

        public bool LayoutAbortHelp
        {
            get { return !string.IsNullOrEmpty(methodData.Help) && !methodData.HasOK; }
        }

        public bool LayoutAbort
        {
            get { return string.IsNullOrEmpty(methodData.Help) && !methodData.HasOK; }
        }

        public override GridLength MainBodyHeight
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.35, GridUnitType.Star) : new GridLength(0.38, GridUnitType.Star); }
        }

        public GridLength TextBodyHeight
        {
            // With no menu item the text area gets 0.58 star and the menu area 0.1; with one item
            // they get 0.3 and 0.38.
            get { return MenuItems.Count() == 0 ? new GridLength(0.58, GridUnitType.Star) : new GridLength(0.3, GridUnitType.Star); }
        }

        public GridLength MenuBodyHeight
        {
            get { return MenuItems.Count() == 0 ? new GridLength(0.1, GridUnitType.Star) : new GridLength(0.38, GridUnitType.Star); }
        }
        #endregion

        #region Commands
        public ICommand OkCommand { get; private set; }
        public ICommand AbortCommand { get; private set; }
        public ICommand HelpCommand { get; private set; }
        #endregion

        #region Internal Methods

        /// <summary>
        /// Value and struct messages both lead to the same refresh by id; Inactive removes these
        /// same three subscriptions, so the two calls should bracket the time the screen is shown.
        /// </summary>
        public override void Active()
        {
            MessagingCenter.Subscribe<IHartEngine, uint>(this, "HARTUpdateValue", (sender, id) => { UpdateValue(id); });

            MessagingCenter.Subscribe<IHartEngine, uint>(this, "HARTUpdateStruct", (sender, id) => { UpdateValue(id); });

            MessagingCenter.Subscribe<IHartEngine, IMethodData>(this, "HARTMethodData", (sender, data) => { MethodData(data); });

            // Rebuild screen
            RebuildScreen();
        }

        public override void Inactive()
        {
            MessagingCenter.Unsubscribe<IHartEngine, uint>(this, "HARTUpdateValue");

            MessagingCenter.Unsubscribe<IHartEngine, uint>(this, "HARTUpdateStruct");

            MessagingCenter.Unsubscribe<IHartEngine, IMethodData>(this, "HARTMethodData");
        }
		
        /// <summary>
        /// Sets the flag on whatever step is current, then raises the method's event with its UI id
        /// so the engine can read the flag.
        /// </summary>
        private static void Ok()
        {
            methodData.NextPressed = true;
            methodData.MethodEvent(methodData.UIId);
        }

        private static void Abort()
        {
            methodData.AbortPressed = true;
            methodData.MethodEvent(methodData.UIId);
        }

        /// <summary>
        /// Hands title and text over through static fields of ItemHelpViewModel and records the
        /// current page so the help page can return to it.
        /// </summary>
        private void Help()
        {
            ItemHelpViewModel.label = methodData.Title;
            ItemHelpViewModel.description = methodData.Help;
            ItemHelpViewModel.ReturnTo = HomePage.Instance.SelectedPage;
            HomePage.Instance.SetDetailPage(HomePage.MenuPages.ItemHelp);
        }

        /// <summary>
        /// Lighter path for MethodUpdate: status, title and menu stay as they were, and the text is
        /// shown raw, without the abort-message mapping done in RebuildScreen.
        /// </summary>
        private void UpdateScreen()
        {
            _textMessage = methodData.TextMessage;
            RaisePropertyChanged(() => TextMessage);         
        }

        private void RebuildScreen()
        {
            // Known engine status strings map to localized text, and the first match wins; the
            // shorter aborting text is tested with Equals, so the longer "Press OK" variant is not
            // caught by it and reaches the third branch. Any other status is shown as given.
            if (methodData.Status.Contains("Press OK button to continue method"))
            {
                _status = TextResource.Method_Status_IDS_METHOD_STATUS_NEXT;
            }
            else if (methodData.Status.Equals("Method Aborting..."))
            {
                _status = TextResource.Method_Status_IDS_METH_ABORTING;
            }
            else if (methodData.Status.Contains("Method Aborting... Press OK to continue."))
            {
                _status = TextResource.Method_Status_IDS_METH_ABORTING_OK;
            }
            else if (methodData.Status.Contains("Method execution in progress..."))
            {
                _status = TextResource.Method_Status_IDS_METHOD_IN_PROGRESS;
            }
            else
                _status = methodData.Status;

            if (methodData.TextMessage.Contains("Aborting method due to response code or device status"))
            {
                _textMessage = TextResource.Method_Status_M_METHOD_RC_ABORT;
            }
            else
                _textMessage = methodData.TextMessage;
                      
            RaisePropertyChanged(() => Status);
            RaisePropertyChanged(() => Title);

            // Built only after Status and Title are raised, so bindings to MenuItems see the new
            // collection only when its own notice below fires.
            _menuItems = new ObservableCollection<BaseMenuItemViewModel>();

            // CreateMenuItem may return null, which leaves the menu empty and also switches the
            // body heights to the empty-menu split.
            if (methodData.IsMenuItemGood)
            {
                var menuItemDetail = BaseMenuItemViewModel.CreateMenuItem(methodData.MenuItem, this);

                if (menuItemDetail != null)
                    this._menuItems.Add(menuItemDetail);
            }

            RaisePropertyChanged(() => MenuItems);
            RaisePropertyChanged(() => TextBodyHeight);
            RaisePropertyChanged(() => MenuBodyHeight);
            RaisePropertyChanged(() => TextMessage);
 
            // Raised on every rebuild because the new step can change Help and HasOK.
            RaisePropertyChanged(() => LayoutAbortOkHelp);
            RaisePropertyChanged(() => LayoutAbortOk);
            RaisePropertyChanged(() => LayoutAbortHelp);
            RaisePropertyChanged(() => LayoutAbort);
        }

        private void UpdateValue(uint id)
        {
            // Returns null for ids of variables not on screen, and such messages are ignored; with
            // at most one item, SingleOrDefault cannot see duplicates.
            var i = _menuItems.SingleOrDefault(z => z.ExternalId == id);

            if (i == null)
                return;

            i.Refresh();
        }

        private void MethodData(IMethodData data)
        {
            // EndDialog ends the method on a pool thread; MethodDialog and MethodUpdate replace
            // the shared step, then rebuild or update; MessageBox only shows an alert; MenuDialog
            // is passed to DeviceExplorerViewModel; other codes are ignored.
            switch (data.Op)
            {
                case MethodDlgCodes.EndDialog:

                    Task.Run(() => EndMethod());
                    break;

                case MethodDlgCodes.MethodDialog:

                    methodData = data;

                    RebuildScreen();

                    break;

                case MethodDlgCodes.MethodUpdate:

                    methodData = data;

                    UpdateScreen();

                    break;

                case MethodDlgCodes.MessageBox:

                    UserDialogs.Instance.Alert(data.MessageBoxSting, data.Title);

                    break;

                case MethodDlgCodes.MenuDialog:

                    DeviceExplorerViewModel.Instance.MethodData(data);

                    break;

                default:

                    break;
            }
        }

        private async void EndMethod() 
        {
            // Waits briefly, then marshals navigation to the main thread, since this runs from
            // Task.Run.
            await Task.Delay(100);

            Device.BeginInvokeOnMainThread(() => HomePage.Instance.SetDetailPage(HomePage.MenuPages.DeviceExplorer));     
        }
        #endregion

        #region IDeviceExplorerServices Methods
        public IScreenMenu CurrentMenu
        {
            get { return null; }
        }

        public void ExecuteNewMenu(uint id)
        {
        }

        public Boolean ExecuteWaoMenu(uint id)
        {
            return true;
        }

        public void ExecuteMethod(uint id)
        {
        }

        public void ExecuteEditDisplay(uint id)
        {
        }

        public async void DisplayPicker(List<String> items, uint index, String title, uint id)
        {
            // An empty title is replaced by the localized default before the popup is built.
            if (title == "")
                title = TextResource.MethodSelectID;

            // The popup calls back into PickerOk or PickerCancel, and each of them closes the
            // popup first.
            var p = new PickerPopupViewModel
            {
                ID = id,
                OriginalValue = index,
                Items = items,
                Index = index,
                Title = title,
                OkAction = PickerOk,
                CancelAction = PickerCancel,
            };

            var page = new PickerPopup(p);

            await Application.Current.MainPage.Navigation.PushPopupAsync(page);
        }

        private async void PickerOk(uint id, uint index)
        {
            await Application.Current.MainPage.Navigation.PopPopupAsync();

            // Finds the item by the id passed back from the popup, then stores the value of the
            // enum entry at the chosen index; for example index 2 stores the third entry's Value.
            var i = _menuItems.SingleOrDefault(z => z.ExternalId == id);

            i.Val = i.MenuItem.EnumItem((int)index).Value;
        }

        private async void PickerCancel()
        {
            await Application.Current.MainPage.Navigation.PopPopupAsync();
        }

        public async void DisplayBitEnum(ObservableCollection<EnumItemViewModel> items, uint value, String title, uint id)
        {
            // Unlike the picker, the bit-enum popup returns the whole combined value, not an
            // index.
            var p = new EnumPopupViewModel
            {
                ID = id,
                OriginalValue = value,
                Items = items,
                Title = title,
                OkAction = BitEnumOk,
                CancelAction = BitEnumCancel,
            };

            var page = new EnumPopup(p);

            await Application.Current.MainPage.Navigation.PushPopupAsync(page);
        }

        private async void BitEnumOk(uint id, uint value)
        {
            await Application.Current.MainPage.Navigation.PopPopupAsync();

            var i = _menuItems.SingleOrDefault(z => z.ExternalId == id);

            // The combined bit value is written as is, with no lookup through the enum entries.
            i.Val = value;
        }

        private async void BitEnumCancel()
        {
            await Application.Current.MainPage.Navigation.PopPopupAsync();
        }
        #endregion
    }
}
