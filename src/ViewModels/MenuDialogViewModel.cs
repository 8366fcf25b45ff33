/*
 * Shows a menu opened from a running method as a dialog, with up to four buttons labelled from the
 * dialog item's enum entries. Active copies the method data, dialog item, current menu and menu
 * control from DeviceExplorerViewModel.Instance, subscribes to engine and Bluetooth messages, and
 * builds the first menu through UpdateMenu. Inactive removes those subscriptions. Engine messages
 * then refresh single items, replace the menu, update the status bar or open nested dialogs,
 * pickers and popups. A button sets a flag on the shared method data and calls its MethodEvent
 * with the dialog's UIId. Most menu work goes through the static MenuControl, so Active must run
 * before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;

using Xamarin.Forms;

using DaltaNor.HartEngine;
using DaltaNor;
using DaltaNor.Style;
using DaltaNor.TextResources;
using System.ComponentModel;
using Rg.Plugins.Popup.Extensions;
using DaltaNor.Views;
using DaltaNor.Views.Pages;
using DaltaNor.Bluetooth;
using Acr.UserDialogs;

namespace DaltaNor.ViewModels
{
    // -----------------------------------------------------------------------------
	public class MenuDialogViewModel : BaseMenuPageViewModel, IDeviceExplorerServices
	{
        //---------------------------------------------------------------------
		public MenuDialogViewModel()
		{
		    // Instance is static and is overwritten by each construction, so code that uses it
		    // reaches the most recently built view model.
		    Instance = this;

			// Command1 reports an abort; Command2 to Command4 report ButtonOnePressed,
			// ButtonTwoPressed and ButtonTrePressed in that order.
			Command1 = new Command(Action1);
			Command2 = new Command(Action2);
			BackCommand = new Command(Back);
			Command3 = new Command(Action3);
			Command4 = new Command(Action4);

            _menuText = string.Empty;

		} // public MenuDialogViewModel()

        //---------------------------------------------------------------------
        public string StatusText { get; private set; } = String.Empty;
        /// <summary>
        /// Stays transparent until a Status message with non-empty text arrives.
        /// </summary>
        public Color StatusBackgroundColor { get; private set; } = Color.Transparent;

        /// <summary>
        /// Static and shared by all instances. Active replaces it with DeviceExplorerViewModel's
        /// copy, and UpdateMenu, UpdateWaoMenu, DeviceStatus and ExecuteConfigSave all call through
        /// it.
        /// </summary>
        public static IMenuControl MenuControl;

        public static MenuDialogViewModel Instance;

        /// <summary>
        /// Both branches give 0.4, so the scale is the same on tablets and phones.
        /// </summary>
        public double HamScale = Device.Idiom == TargetIdiom.Tablet ? 0.4 : 0.4;

        /// <summary>
        /// Zero means there is no earlier menu to return to. MethodData fills it with the previous
        /// menuID when a nested menu dialog arrives, and Back reads it.
        /// </summary>
        public uint OldmenuID { get; set; } = 0;

        //---------------------------------------------------------------------
        // Called when this menu is displayed.
        //---------------------------------------------------------------------
        public override void Active() 
		{
             // Each subscription is keyed by this instance, the sender and argument types and the
             // message name. Inactive must unsubscribe with the same type pair, or the handler
             // stays registered.
             MessagingCenter.Subscribe<IHartEngine, string>(this, "HARTStatusMessage", (sender, message) => StatusMessage(message));

            MessagingCenter.Subscribe<IHartEngine, uint>(this, "HARTUpdateValue", (sender, id) => UpdateValue(id));

            // Structure updates are handled exactly like value updates: the matching item is
            // refreshed.
            MessagingCenter.Subscribe<IHartEngine, uint>(this, "HARTUpdateStruct", (sender, id) => UpdateValue(id));

            MessagingCenter.Subscribe<IHartEngine, uint>(this, "HARTUpdateMenu", (sender, id) => UpdateMenu(id));

            MessagingCenter.Subscribe<IHartEngine, IMethodData>(this, "HARTMethodData", (sender, data) => MethodData(data));

            MessagingCenter.Subscribe<Hart>(this, "NetworkActivity", (sender) => NetworkActivity());

            MessagingCenter.Subscribe<IBluetoothService, bool>(this, "BTBurst", (sender, flag) => BTBurst(flag));

            // DeviceExplorerViewModel must already hold the dialog's method data, because the
            // dialog item is read from it on the next line. A null there throws here.
            menuDlgDlgData = DeviceExplorerViewModel.Instance.menuDlgDlgData;
            menuDialogItem = menuDlgDlgData.MenuItem;
            // The menu copied here is kept as the fallback if UpdateMenu below fails to create the
            // new menu.
            CurrentMenu = DeviceExplorerViewModel.Instance.CurrentMenu;
            MenuControl = DeviceExplorerViewModel.Instance.MenuControlCopy;

            // menuID records the dialog's own menu so that a nested dialog can later move it into
            // OldmenuID.
            menuID = menuDialogItem.Id;
            UpdateMenu(menuID);



        } // public override void Active()

        //---------------------------------------------------------------------
        // Called when this menu is no longer being displayed.
        //---------------------------------------------------------------------
        public override void Inactive()
		{
            // Each call mirrors a Subscribe in Active with the same sender type, argument type and
            // message name.
            MessagingCenter.Unsubscribe<IHartEngine, string>(this, "HARTStatusMessage");

            MessagingCenter.Unsubscribe<IHartEngine, uint>(this, "HARTUpdateValue");

            MessagingCenter.Unsubscribe<IHartEngine, uint>(this, "HARTUpdateStruct");

            MessagingCenter.Unsubscribe<IHartEngine, uint>(this, "HARTUpdateMenu");

            MessagingCenter.Unsubscribe<IHartEngine, IMethodData>(this, "HARTMethodData");

            MessagingCenter.Unsubscribe<Hart>(this, "NetworkActivity");

            MessagingCenter.Unsubscribe<IBluetoothService, bool>(this, "BTBurst");

		} // public override void Inactive()

        /// <summary>
        /// Rebuilds the items from the menu already held, without asking MenuControl for a new one.
        /// </summary>
        public override void Refresh()
        {
            RebuildMenu();
        }
        //---------------------------------------------------------------------
        private void UpdateValue(uint id)
		{
			// SingleOrDefault returns null for ids not shown in this menu, and such updates are
			// ignored. It throws InvalidOperationException if two items share the same ExternalId.
			var item = _menuItems.SingleOrDefault(z => z.ExternalId == id);
			if (item == null)
				return;

			item.Refresh();
		} // private void UpdateValue(uint id)

        //---------------------------------------------------------------------
        // This method is used by the menu framework when a new menu is 
        // selected.
        //---------------------------------------------------------------------
        public void UpdateMenu(uint id)
		{
            // Keep a copy of the error state and command error state.
            var previousMenu = CurrentMenu;

            // NewMenu returns null on failure. In that case the previous menu is restored and the
            // buttons are left as they were.
            CurrentMenu = MenuControl.NewMenu(id);

            if (CurrentMenu == null)
            {
                // If the create of the new menu fail, then restore the previous
                // menu error states.
                UserDialogs.Instance.Alert(TextResource.MenuUpdateErrorTextID, TextResource.MenuUpdateErrorID);
                CurrentMenu = previousMenu;
            } // if (currentMenu == null)
            else
            {
                RebuildMenu();

                // Set the menu buttons 
                _button2 = false;
                _button3 = false;
                _button4 = false;

                if (menuDialogItem.NumEnums == 1) Button1Text = menuDialogItem.EnumItem(0).Description;
                if (menuDialogItem.NumEnums == 2)
                {
                    Button1Text = menuDialogItem.EnumItem(0).Description;
                    Button2Text = menuDialogItem.EnumItem(1).Description;
                    _button2 = true;
                }
                // Example: with three enum entries, buttons 1 to 3 take descriptions 0 to 2.
                // Width1 to Width3 then each report 0.33 star and Width4 reports 0.
                if (menuDialogItem.NumEnums == 3)
                {
                    Button1Text = menuDialogItem.EnumItem(0).Description;
                    Button2Text = menuDialogItem.EnumItem(1).Description;
                    Button3Text = menuDialogItem.EnumItem(2).Description;
                    _button2 = true;
                    _button3 = true;
                }
                if (menuDialogItem.NumEnums == 4)
                {
                    Button1Text = menuDialogItem.EnumItem(0).Description;
                    Button2Text = menuDialogItem.EnumItem(1).Description;
                    Button3Text = menuDialogItem.EnumItem(2).Description;
                    Button4Text = menuDialogItem.EnumItem(3).Description;
                    _button2 = true;
                    _button3 = true;
                    _button4 = true;
                }

                //Update button bindings
                RaisePropertyChanged(() => Button1Text);
                RaisePropertyChanged(() => Button2Text);
                RaisePropertyChanged(() => Button3Text);
                RaisePropertyChanged(() => Button4Text);
                RaisePropertyChanged(() => Button2Visible);
                RaisePropertyChanged(() => Button3Visible);
                RaisePropertyChanged(() => Button4Visible);
                RaisePropertyChanged(() => Width1);
                RaisePropertyChanged(() => Width2);
                RaisePropertyChanged(() => Width3);
                RaisePropertyChanged(() => Width4);
            } // else
        } // public void UpdateMenu(uint id)

        //---------------------------------------------------------------------
        // This method is used by the menu framework when a new WAO menu is 
        // selected.
        //---------------------------------------------------------------------
        void UpdateWaoMenu(uint id) 
		{
			// Works like UpdateMenu but asks for a WAO menu and leaves the buttons and dialog item
			// untouched.
			var previousMenu = CurrentMenu;

			CurrentMenu = MenuControl.NewWAO(id);

            if (CurrentMenu == null)
            {
                // CurrentMenu == null

                // If the create of the new menu fail, then restore the previous
                // menu error states.
                UserDialogs.Instance.Alert(TextResource.WAOUpdateErrorTextID, TextResource.WAOUpdateErrorID);
                CurrentMenu = previousMenu;
            } // CurrentMenu == null
            else
                RebuildMenu();

		} // void UpdateWaoMenu(uint id)

		//---------------------------------------------------------------------
		private void Back()
		{
			// Only a non-zero OldmenuID is reopened. OldmenuID is not cleared, so a second Back
			// reopens the same menu. The button labels still come from the current menuDialogItem,
			// which Back does not change.
			if (OldmenuID != 0 )
				UpdateMenu(OldmenuID);

            // BackVisible always returns false, so this raise has no visible effect on the bound
            // value.
            RaisePropertyChanged(() => BackVisible);

        }   // private void Back()


        //---------------------------------------------------------------------
        private void Action1()
		{
			// The flag is set before MethodEvent so that the method-data side sees which button
			// was pressed when it handles the UIId.
			menuDlgDlgData.AbortPressed = true;
			menuDlgDlgData.MethodEvent(menuDlgDlgData.UIId);
		} // private void Action1()

        private void Action2()
        {
            // Same pattern as Action1, reporting the first non-abort button.
            menuDlgDlgData.ButtonOnePressed = true;
            menuDlgDlgData.MethodEvent(menuDlgDlgData.UIId);
        } // private void Action2()

        private void Action3()
        {
            // Reports the second non-abort button.
            menuDlgDlgData.ButtonTwoPressed = true;
            menuDlgDlgData.MethodEvent(menuDlgDlgData.UIId);
        } // private void Action3()

        private void Action4()
        {
            // Reports the third non-abort button.
            menuDlgDlgData.ButtonTrePressed = true;
            menuDlgDlgData.MethodEvent(menuDlgDlgData.UIId);
        } // private void Action4()

        //---------------------------------------------------------------------
        // HART Status Messages
        //---------------------------------------------------------------------
        private void StatusMessage(string message)
		{
            // Messages arrive as "type|text". A message without a '|' makes statusMessage[1] throw,
            // and a non-numeric type makes Convert throw.
            string[] statusMessage = message.Split('|');
            // A type that is not defined in StatusTypes matches no case and the message is
            // dropped.
            int type = Convert.ToInt32(statusMessage[0]);
            string messageText = statusMessage[1];

            switch ((StatusTypes)type)
			{ 
                case StatusTypes.Generic:
                    // Generic messages go into the "can't find DD" text and appear as a warning
                    // alert; the status bar is not changed.
                    string alert = string.Format(TextResource.CantFindDDErrorID, messageText);
                    UserDialogs.Instance.Alert(alert, TextResource.WarningID);
                    break;

				case StatusTypes.Status:
                    // Known engine prefixes are cut off by a fixed count that equals each prefix's
                    // length, and the remainder goes into a localized format. Example: "Looking
                    // for device...5" has 21 characters removed, leaving "5". Contains ensures the
                    // string is at least as long as the count, but the cut assumes the prefix
                    // starts the string. The first match wins, and unmatched text passes through
                    // unchanged.
                    if (messageText.Contains("Reading Critical Parameters"))
                    {
                        // "Reading Critical Parameters" is 27 characters long.
                        var criticalParam = messageText.Remove(0, 27);
                        messageText = string.Format(TextResource.Message_CriticalParamID, criticalParam);

                    }
                    else if (messageText.Contains("ERROR: No device at address"))
                    {
                        // "ERROR: No device at address" is also 27 characters long.
                        var device = messageText.Remove(0, 27);
                        messageText = string.Format(TextResource.Message_NoDeviceID, device);

                    }
                    else if (messageText.Contains("Looking for device..."))
                   {
                        var device2 = messageText.Remove(0, 21);
                        messageText = string.Format(TextResource.Message_LookingID,device2);

                    }
                    else if (messageText.Contains("Getting Device's Description"))
                    {
                        // "Getting Device's Description" is 28 characters long.
                        var description = messageText.Remove(0, 28);
                        messageText = string.Format(TextResource.Message_GettingDDID, description);

                    }
                    else if (messageText.Contains("Generating device"))
                    {
                        // "Generating device" is 17 characters long.
                        var generating = messageText.Remove(0, 17);
                        messageText = string.Format(TextResource.Message_GeneratingDeviceID, generating);
                    }
                    else if (messageText.Contains("Loading SDC base DD"))
                    {
                        // "Loading SDC base DD" is 19 characters long.
                        var loading = messageText.Remove(0, 19);
                        messageText = string.Format(TextResource.Message_LoadingSDCID, loading);
                    }


                    StatusText = messageText;
                    // Empty text makes the status bar background transparent, so an empty status
                    // clears the bar.
                    StatusBackgroundColor = string.IsNullOrEmpty(messageText) ? Color.Transparent : ColorResources.StatusBackground;

                    RaisePropertyChanged(() => StatusText);
                    RaisePropertyChanged(() => StatusBackgroundColor);
					break;

                // Communication errors are ignored in this view.
                case StatusTypes.CommError:
			        break;
        
			} // switch ((StatusTypes)type)
		} // private void StatusMessage(string message)

        //---------------------------------------------------------------------
        // This method is used to update the menu when the DD menu is 
        // finished.
        //---------------------------------------------------------------------
        private void RebuildMenu()
		{
            // With no menu, the list and title are emptied. The activity indicator is still reset
            // to its first frame.
            if (CurrentMenu == null)
            {
                _menuItems = new ObservableCollection<BaseMenuItemViewModel>();
                _menuText = string.Empty;

                RaisePropertyChanged(() => MenuText);
                RaisePropertyChanged(() => MenuItems);
                RaisePropertyChanged(() => BackVisible);

                _networkActivityImageIndex = 0;
                RaisePropertyChanged(() => ActivityImage);
            }

            else
            {
                // A new collection replaces the old one instead of being cleared, so the MenuItems
                // notification hands the bindings a whole new list. Items are built only while
                // App.ConnectionState is true; otherwise only the title shows. CreateMenuItem may
                // return null, and those entries are skipped.
                _menuItems = new ObservableCollection<BaseMenuItemViewModel>();

                // Send all of the items
                if (App.ConnectionState)
                {
                    for (int i = 0; i < CurrentMenu.ItemCount; ++i)
                    {
                        var menu = CurrentMenu.GetItemByIndex(i);
                        BaseMenuItemViewModel item = BaseMenuItemViewModel.CreateMenuItem(menu, this);
                        if (item != null)
                            _menuItems.Add(item);
                    }

                }


                // A menu labelled "Device Status" gets a localized title instead. Equals throws if
                // Label is null.
                if(CurrentMenu.Label.Equals("Device Status"))
                {
                    _menuText = TextResource.DeviceStatusTitleID;
                }

                else
                    _menuText = CurrentMenu.Label;

                RaisePropertyChanged(() => MenuText);
                RaisePropertyChanged(() => MenuItems);
                RaisePropertyChanged(() => BackVisible);

                // Each rebuild restarts the activity animation at frame 0.
                _networkActivityImageIndex = 0;
                RaisePropertyChanged(() => ActivityImage);

            }
        } // private void RebuildMenu()

        //---------------------------------------------------------------------
        // Increment the network activity indicator.
        //---------------------------------------------------------------------

        private int _networkActivityImageIndex;

        //---------------------------------------------------------------------
        private void BTBurst(bool flag)
        {
            // Stores the Bluetooth burst flag so that the bound indicator shows or hides.
            _burstVisible = flag;

            RaisePropertyChanged(() => BurstVisible);
        }


        private void NetworkActivity()
        {
            // Example: the index goes 0 to 1 to 2, then 2 becomes 3 and is reset to 0.
            _networkActivityImageIndex++;
            if (_networkActivityImageIndex > 2)
                _networkActivityImageIndex = 0;

            RaisePropertyChanged(() => ActivityImage);
        } // private void NetworkActivity()

        //---------------------------------------------------------------------
        public bool MenuVisible
        {
            // Always false, so the menu is never shown through this binding.
            get { return false; }
        }

        //---------------------------------------------------------------------
        public bool StatusVisible
        {
            // Read at binding time; this class raises no change notification for it.
            get { return App.ConnectionState; }
        }

        private bool _burstVisible = false;
        public bool BurstVisible 
		{
			get { return _burstVisible; }
		}

        //---------------------------------------------------------------------
        public IScreenMenu CurrentMenu {get; set;}
              
        //---------------------------------------------------------------------
        public bool BackVisible 
		{
            get { return false; }
		}

        //---------------------------------------------------------------------
        public string DeviceName
        {
            // Formatted from App.Hart on each read, with no change notification raised here; the
            // same holds for DD and Tag.
            get { return string.Format(TextResource.DeviceModelID,App.Hart.DeviceName); }
        }

        //---------------------------------------------------------------------
        public string DD
        {
            get { return string.Format(TextResource.DDID, App.Hart.DD); }
        }

        //---------------------------------------------------------------------
        public string Tag
        {
            get { return string.Format(TextResource.TagID, App.Hart.Tag); }
        }

        //---------------------------------------------------------------------
        public string BTState
        {
            // _connectionStatus is private and only set at its declaration, so this always returns
            // the ConnectedID text.
            get { return _connectionStatus; }
        }

        //---------------------------------------------------------------------
        public ImageSource ActivityImage
        {
            get
            {
                // TCP/IP takes precedence over USB; when neither flag is set, the default image
                // set is used.
                if (bTCPIP)
                {
                    return ImageSource.FromFile(ImageResources.TCPIPActivityImage[_networkActivityImageIndex]);
                }
                else if(bUSB)
                {
                    return ImageSource.FromFile(ImageResources.USBActivityImage[_networkActivityImageIndex]);
                }
                else
                    return ImageSource.FromFile(ImageResources.ActivityImage[_networkActivityImageIndex]);
            }
        }

        /// <summary>
        /// bTCPIP and bUSB are public fields, so setting them raises nothing. The image changes at
        /// the next ActivityImage notification.
        /// </summary>
        public bool bTCPIP;

        public bool bUSB;

        private string _connectionStatus = TextResource.ConnectedID;

        //---------------------------------------------------------------------
        public string MenuText
        {
            get { return _menuText; }
        }

        private string _menuText;

        //---------------------------------------------------------------------
        public ObservableCollection<BaseMenuItemViewModel> MenuItems
        {
            get { return _menuItems; }
        }

        private ObservableCollection<BaseMenuItemViewModel> _menuItems = new ObservableCollection<BaseMenuItemViewModel>();

        //---------------------------------------------------------------------
        public bool AttachedToDevice { get; private set; }

        //---------------------------------------------------------------------
        public bool ReturnFromDownload { get; set; } 

		//---------------------------------------------------------------------
        public override GridLength MainBodyHeight
        {
           // Star ratios: 0.70 of the body on tablets and 0.65 on phones. StatusHeight below uses
           // 0.02 and 0.04 in the same way.
           get { return Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.70, GridUnitType.Star) : new GridLength(0.65, GridUnitType.Star); }
        }

        public GridLength StatusHeight
        {
            get { return Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.02, GridUnitType.Star) : new GridLength(0.04, GridUnitType.Star); }
        }
        /// <summary>
        /// Its enum entries label the buttons. MethodData replaces it when a nested menu dialog
        /// arrives.
        /// </summary>
        public IMenuItem menuDialogItem { get; set; }

        public uint menuID { get; set; } = 0;

        public IMethodData menuDlgDlgData { get; set;}


		//---------------------------------------------------------------------
        public bool Button2Visible
        {
            get { return _button2; }
        }
        private bool _button2 = false;

        //---------------------------------------------------------------------
        public bool Button3Visible
        {
            get { return _button3; }
        }
        private bool _button3 = false;

        //---------------------------------------------------------------------
        public bool Button4Visible
        {
            get { return _button4; }
        }
        private bool _button4 = false;

        //---------------------------------------------------------------------
        public GridLength Width1
        {
            // Widths split the button row evenly: one visible button takes 1 star, two take 0.5
            // each, three 0.33 and four 0.25. Hidden buttons get 0.
            get 
			{
				if (_button4)
				{
					return new GridLength(0.25, GridUnitType.Star);
				}
				else
					if (_button3)
					{
						return new GridLength(0.33, GridUnitType.Star);
					}
					else
						if (_button2)
						{
							return new GridLength(0.5, GridUnitType.Star);
						}
						else
							return new GridLength(1, GridUnitType.Star);
			}
            // The setter discards any value, so a binding cannot change the width. The same holds
            // for Width2 to Width4.
            set
            {
                return;
            }
        }

        //---------------------------------------------------------------------
        public GridLength Width2
        {
            // Button 2 gets 0 when only one button is visible.
            get
			{
				if (_button4)
				{
					return new GridLength(0.25, GridUnitType.Star);
				}
				else
					if (_button3)
					{
						return new GridLength(0.33, GridUnitType.Star);
					}
					else
						if (_button2)
						{
							return new GridLength(0.5, GridUnitType.Star);
						}
						else
							return new GridLength(0, GridUnitType.Star);
			}
            set
            {
                return;
            }
        }

        //---------------------------------------------------------------------
        public GridLength Width3
        {
            // Button 3 is sized only when _button3 or _button4 is set.
            get
            {
                if (_button4)
                {
                    return new GridLength(0.25, GridUnitType.Star);
                }
                else
                    if (_button3)
                    {
                        return new GridLength(0.33, GridUnitType.Star);
                    }
                    else
                        return new GridLength(0, GridUnitType.Star);
            }
            set
            {
                return;
            }
        }

        //---------------------------------------------------------------------
        public GridLength Width4
        {
            // Button 4 is sized only when all four buttons are in use.
            get
            {
                if (_button4)
                {
                    return new GridLength(0.25, GridUnitType.Star);
                }
                else
                    return new GridLength(0, GridUnitType.Star);
            }
            set
            {
                return;

            }
        }

        //---------------------------------------------------------------------
        public string Button1Text { get; set; } = "Button1";

        //---------------------------------------------------------------------
        public string Button2Text { get; set; } = "Button2";

        //---------------------------------------------------------------------
        public string Button3Text { get; set; } = "Button3";

        //---------------------------------------------------------------------
        public string Button4Text { get; set; } = "Button4";

        public bool ButtonEnabled
        {
            get { return true; } 
        }
        public Color ButtonTextColor
        {
            // ButtonEnabled is always true, so this always returns the enabled text color.
            get { return ButtonEnabled ? ColorResources.ButtonEnabledText : ColorResources.ButtonDisabledText; }
        }
        public ICommand Command1 { get; private set; }
        public ICommand Command2 { get; private set; }
        public ICommand Command3 { get; private set; }
        public ICommand Command4 { get; private set; }
        public ICommand BackCommand { get; private set; }

        //---------------------------------------------------------------------
        private void MethodData(IMethodData data)
		{
			// Dispatches method traffic from the engine. DisplayData and unknown codes are
			// ignored.
			switch (data.Op)
			{
				case MethodDlgCodes.MethodDialog:
                    // The data is stored in MethodViewModel's static field before navigation so
                    // that the method page can read it. The navigation runs on the thread pool and
                    // is not awaited.
                    MethodViewModel.methodData = data;
                    UserDialogs.Instance.HideLoading();
                    Task.Run(async () => await HomePage.Instance.SetDetailPageTask(HomePage.MenuPages.Method));

					break;

				case MethodDlgCodes.MessageBox:
                    UserDialogs.Instance.Alert(data.MessageBoxSting, data.Title);

					break;

				case MethodDlgCodes.EndDialog:
                    // Hides the loading indicator shown by ExecuteMethod or ExecuteConfigSave.
                    UserDialogs.Instance.HideLoading();

	                break;

				case MethodDlgCodes.MenuDialog:
                    menuDialogItem = data.MenuItem;
					// The current id is saved before it is replaced, so only one level is kept: a
					// further nested dialog overwrites it, and Back returns just one step.
					OldmenuID = menuID;
					menuID = data.MenuItem.Id;
					UpdateMenu(menuID);

                    RaisePropertyChanged(() => BackVisible);


					break;

				case MethodDlgCodes.DisplayData:
					break;

				default:
					break;

			} // switch (data.Op)
		} // private void MethodData(IMethodData data)

        //---------------------------------------------------------------------
        private void DeviceStatus()
        {
            var previousMenu = CurrentMenu;

            // Asks for the menu with this fixed id. On failure, the previous menu is kept and an
            // alert is shown; on success, the items are rebuilt.
            CurrentMenu = MenuControl.NewMenu(3724541961);

            if (CurrentMenu == null)
            {
                UserDialogs.Instance.Alert(TextResource.DeviceStatusErrorID);
                CurrentMenu = previousMenu;
            } // if (currentMenu == null)
            else
            {
                RebuildMenu();
            }

        } // public void DeviceStatus()

        public void ExecuteConfigSave()
        {
            // Nothing in this method hides the loading indicator. MethodData hides it on
            // MethodDialog and EndDialog messages.
            UserDialogs.Instance.ShowLoading(TextResource.SavingConfigurationID);
            // The command runs on the thread pool and is not awaited, so this method returns at
            // once.
            Task.Run(() => MenuControl.Command(6));
        }

        public void ExecuteNewMenu(uint id)
        {
            // Clears the WAO guard so that a later ExecuteWaoMenu is accepted again.
            _waoActive = false;
            UpdateMenu(id);
        }

        private bool _waoActive = false;
        public bool ExecuteWaoMenu(uint id)
        {
            // A call made while a WAO menu is being built returns false and does nothing. If
            // UpdateWaoMenu throws, the flag stays set until ExecuteNewMenu clears it.
            if (_waoActive) return false;
            _waoActive = true;

            UpdateWaoMenu(id);

            _waoActive = false;

            return true;
        }

        public void ExecuteMethod(uint id)
        {
            UserDialogs.Instance.ShowLoading(TextResource.StartingMethodID);
            // The lambda reads CurrentMenu when it runs on the thread pool, so it uses whichever
            // menu is current at that moment. The loading indicator is hidden later through
            // MethodData.
            Task.Run(() => CurrentMenu.ExecuteMethod(id));
        }

        public void ExecuteEditDisplay(uint id)
        {
            // The id is handled as a menu id and opened through UpdateMenu.
            UpdateMenu(id);
        }


        public async void DisplayPicker(List<string> items, uint index, string title, uint id)
        {
           // OriginalValue and Index both start at the current index. OK reports the id and the
           // chosen index back to PickerOk.
           var pvm = new PickerPopupViewModel()
            {
                ID = id,
                OriginalValue = index,
                Items = items,
                Index = index,
                Title = title,
                OkAction = PickerOk,
                CancelAction = PickerCancel
            };

            var popup = new PickerPopup(pvm);

            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(popup);
        }

        private async void PickerOk(uint id, uint index)
        {
            // The popup is closed first. The item is then looked up by id, and the edit is skipped
            // if the item is gone or read-only.
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();


            var item = _menuItems.SingleOrDefault(z => z.ExternalId == id);
            if (item != null && item.IsReadOnly != true)
            {
                // PostEdit runs on the thread pool and is awaited before the handler ends.
                await Task.Run(()=> item.PostEdit(index));

            }
        }

        private async void PickerCancel()
        {
            // Closes the popup without posting any edit.
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();

        }

        //-------


        public async void DisplayBitEnum(ObservableCollection<EnumItemViewModel> items, uint value, string title, uint id)
        {
            // Same flow as DisplayPicker, but for an enum list. The current value goes in as
            // OriginalValue and comes back through BitEnumOk.
            var pvm = new EnumPopupViewModel()
            {
                ID = id,
                OriginalValue = value,
                Items = items,
                Title = title,
                OkAction = BitEnumOk,
                CancelAction = BitEnumCancel
            };

            var popup = new EnumPopup(pvm);

            await Xamarin.Forms.Application.Current.MainPage.Navigation.PushPopupAsync(popup);
        }

        private async void BitEnumOk(uint id, uint value)
        {
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();

            // Same lookup as PickerOk: SingleOrDefault throws on duplicate ids, and missing or
            // read-only items are left unedited.
            var item = _menuItems.SingleOrDefault(z => z.ExternalId == id);
            if (item != null && item.IsReadOnly != true)
            {
                await Task.Run(() => item.PostEdit(value));

            }
        }

        private async void BitEnumCancel()
        {
            // Closes the popup without posting any edit.
            await Xamarin.Forms.Application.Current.MainPage.Navigation.PopPopupAsync();

        }
    }
}
