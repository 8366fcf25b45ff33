/*
 * Renders navigation-style menu items as a labelled button whose colors follow the item's drawing
 * style. A click passes the item's internal id to the device explorer service call that matches
 * its item type. Menu items open a new menu, while edit displays and methods each run through
 * their own service call; any other item type throws. Refresh re-raises the text, text color and
 * background together.
 */
using System;
using System.Windows.Input;
using DaltaNor.HartEngine;
using DaltaNor.Style;
using GalaSoft.MvvmLight;
using Xamarin.Forms;

namespace DaltaNor.ViewModels
{
    public class ButtonItemViewModel : BaseMenuItemViewModel
    {
        public ButtonItemViewModel(IMenuItem mi, IDeviceExplorerServices deviceExplorerServices)
            : base(mi, deviceExplorerServices)
        {
            ClickCommand = new Command(Click);
        }

        public override void Refresh()
        {
            base.Refresh();
            RaisePropertyChanged(() => ButtonText);
            RaisePropertyChanged(() => ButtonTextColor);
            RaisePropertyChanged(() => ButtonBackground);
        }

        /// <summary>
        /// The button shows the item's label, not its value.
        /// </summary>
        public string ButtonText => _mi.Label;

        public GridLength LabelWidth =>
            Device.Idiom == TargetIdiom.Tablet
                ? new GridLength(0.2, GridUnitType.Star)
                : new GridLength(0.3, GridUnitType.Star);

        public GridLength DataWidth =>
            Device.Idiom == TargetIdiom.Tablet
                ? new GridLength(0.6, GridUnitType.Star)
                : new GridLength(0.5, GridUnitType.Star);

        public Color ButtonTextColor
        {
            get
            {
                // Method and EditDisplay styles get their own text colors; every other style falls
                // back to the general button text color.
                switch (_mi.Style)
                {
                    case DrawingStyles.Method:
                        return ColorResources.MethodText;
                    case DrawingStyles.EditDisplay:
                        return ColorResources.EditDisplayText;
                    default:
                        return ColorResources.ButtonText;
                }
            }
        }

        public Color ButtonBackground
        {
            get
            {
                // Uses the same cases as ButtonTextColor, so each style's background pairs with
                // its text color.
                switch (_mi.Style)
                {
                    case DrawingStyles.Method:
                        return ColorResources.MethodBackground;
                    case DrawingStyles.EditDisplay:
                        return ColorResources.EditDisplayBackground;
                    default:
                        return ColorResources.ButtonBackground;
                }
            }
        }

        public ICommand ClickCommand { get; private set; }

        private void Click()
        {
            // The action is chosen by ItemType, separately from the Style that sets the colors.
            switch (_mi.ItemType)
            {
                case ItemType.Menu:
                    _deviceExplorerServices.ExecuteNewMenu(InternalId);
                    break;
                case ItemType.EditDisplay:
                    _deviceExplorerServices.ExecuteEditDisplay(InternalId);
                    break;
                case ItemType.Method:
                    _deviceExplorerServices.ExecuteMethod(InternalId);
                    break;
                default:
                    // Reached when a button exists for an item type with no handler here; the
                    // message names that type.
                    throw new Exception("Invalid type " + _mi.ItemType.ToString() + " in Button Click");
            }
        }
    }
}
