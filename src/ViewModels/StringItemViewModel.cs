using DaltaNor.HartEngine;
using GalaSoft.MvvmLight;
using Xamarin.Forms;
using System;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// This class creates a viewmodel node that holds all the information that describes how to draw
    /// a string item in the workarea. 
    /// </summary>
    public class StringItemViewModel : BaseMenuItemViewModel
    {
        #region Construction

        /// <summary>
        /// Class Constructor
        /// Set the model for the viewmodel node
        /// </summary>
        /// <param name="mi">The Model for this viewmodel node</param>
        /// <param name="deviceExplorerServices"></param>
        public StringItemViewModel(IMenuItem mi, IDeviceExplorerServices deviceExplorerServices) : base(mi, deviceExplorerServices)
        {
            DisableKeyboard = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// This method is called to update the viewmodel and trigger a broadcast to all subscribers indicating
        /// an update has been performed for this node.
        /// </summary>
        public override void Refresh()
        {
            base.Refresh();
            RaisePropertyChanged(() => EditText);
        }

        #endregion

        #region Properties

        /// <summary>
        /// This method gets the string value and formats it according to the format method. 
        /// </summary>
        public string EditText => GetValue();

        /// <summary>
        /// Get the max width property for this string 
        /// </summary>
        public int MaxWidth
        {
            get
            {
                // A FormatMaxWidth of 0 means no limit was given, so 1024 characters is used
                // instead.
                return _mi.FormatMaxWidth == 0 ? 1024 : _mi.FormatMaxWidth;
            }
        }

        /// <summary>
        /// Get the value of the IsPassword property
        /// </summary>
        public bool IsPassword => _mi.FormatType == FieldType.Password;

        /// <summary>
        /// This method returns the Specific type of keyboard required for the edit ctrl
        /// </summary>
        public Keyboard Keyboard => GetKeyboard();

        /// <summary>
        /// Get the DeviceServices for this stringItem
        /// </summary>
        public IDeviceExplorerServices VmDeviceExplorerServices => _deviceExplorerServices;

        public GridLength LabelWidth => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.2, GridUnitType.Star) : new GridLength(0.3, GridUnitType.Star);
        public GridLength DataWidth => Device.Idiom == TargetIdiom.Tablet ? new GridLength(0.6, GridUnitType.Star) : new GridLength(0.5, GridUnitType.Star);
        /// <summary>
        /// Property used to disable the onscreen keyboard when launching many edit ctrls for a global variable
        /// </summary>
        public bool DisableKeyboard { get; set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// This method returns the String value
        /// </summary>
        /// <returns>The Value for this Widget</returns>
        private string GetValue()
        {
            switch (_mi.FormatType)
            {
                case FieldType.String:
                    // Only plain strings are trimmed. Passwords keep their spaces, since they may
                    // be part of the value.
                    return string.IsNullOrEmpty(_mi.Value) ? string.Empty : _mi.Value.Trim();
                case FieldType.Password:
                    return string.IsNullOrEmpty(_mi.Value) ? string.Empty : _mi.Value;
                case FieldType.UnsignedInt:
                case FieldType.SignedInt:
                case FieldType.Float:
                case FieldType.Double:
                case FieldType.Hex:
                    // Numeric and hex values have every space removed, for example "12 34" gives
                    // "1234".
                    return string.IsNullOrEmpty(_mi.Value) ? string.Empty : _mi.Value.Replace(" ", "");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// This method returns the Specific type of keyboard required for the edit ctrl
        /// </summary>
        /// <returns>The Specific type of keyboard required for the edit control</returns>
        private Keyboard GetKeyboard()
        {
            // A non-zero WaoId turns off the onscreen keyboard. Reading Keyboard therefore has the
            // side effect of resetting DisableKeyboard.
            if (_mi.WaoId != 0)
                DisableKeyboard = true;
            else
                DisableKeyboard = false;

            switch (_mi.FormatType)
            {
                case FieldType.String:
                case FieldType.Password:
                    return Keyboard.Default;
                case FieldType.UnsignedInt:
                case FieldType.SignedInt:
                case FieldType.Float:
                case FieldType.Double:
                    return Keyboard.Numeric;
                case FieldType.Hex:
                    // Hex needs letters A to F, so it uses the default keyboard rather than the
                    // numeric one.
                    return Keyboard.Default;
                default:
                    // Any FieldType not listed throws when the Keyboard property is read. GetValue
                    // returns an empty string for such types instead.
                    throw new ArgumentOutOfRangeException();
            }
        }
        #endregion
    }
}
