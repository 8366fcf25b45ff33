using System.Collections.Generic;
using System.Collections.ObjectModel;
using DaltaNor.HartEngine;

namespace DaltaNor.ViewModels
{
    /// <summary>
    /// What a menu row asks of the page that shows it
    /// </summary>
    public interface IDeviceExplorerServices
    {
        IScreenMenu CurrentMenu { get; }
        void ExecuteNewMenu(uint id);
        void ExecuteEditDisplay(uint id);
        void ExecuteMethod(uint id);
        bool ExecuteWaoMenu(uint id);
        void DisplayPicker(List<string> items, uint index, string title, uint id);
        void DisplayBitEnum(ObservableCollection<EnumItemViewModel> items, uint value, string title, uint id);
    }
}
