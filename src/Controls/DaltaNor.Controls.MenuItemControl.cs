/*
 * Lays out a vertical list of menu entries as a single-column Grid with one row per view model.
 * Each row holds a cell chosen by the view model's runtime type, plus an optional thin separator
 * line at its bottom. Assigning Items, either directly or through a binding that fires
 * ItemsChanged, clears the grid and rebuilds every row, and the summed row heights become
 * HeightRequest. SeparatorVisibility and SeparatorColor are read only during that rebuild, so they
 * must be set before Items for a given value to appear.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DaltaNor.ViewModels;
using DaltaNor.Views.Cells;
using Xamarin.Forms;

namespace DaltaNor.Controls
{
    public class MenuItemControl : Grid
    {
        /// <summary>
        /// Zero spacing keeps HeightRequest equal to the plain sum of the row heights computed when
        /// Items is rebuilt.
        /// </summary>
        public MenuItemControl()
        {
            BackgroundColor = Color.Transparent;
            HorizontalOptions = LayoutOptions.FillAndExpand;
            VerticalOptions = LayoutOptions.FillAndExpand;
            ColumnSpacing = 0;
            RowSpacing = 0;
        }

        /// <summary>
        /// Bindings and styles set this property through SetValue without calling the Items setter,
        /// so ItemsChanged routes each change back into the setter to rebuild the grid.
        /// </summary>
        public static BindableProperty ItemsProperty = BindableProperty.Create("Items",
                                                        typeof(ObservableCollection<BaseMenuItemViewModel>),
                                                        typeof(MenuItemControl),
                                                        new ObservableCollection<BaseMenuItemViewModel>(),
                                                        BindingMode.TwoWay,
                                                        propertyChanged: ItemsChanged);
        public ObservableCollection<BaseMenuItemViewModel> Items
        {
            get { return (ObservableCollection<BaseMenuItemViewModel>)GetValue(ItemsProperty); }
            // Each assignment discards all earlier rows, columns and children, so the rows reflect
            // the collection's contents at the moment of assignment.
            set
            {
                // When reached from ItemsChanged, the stored value already matches, so SetValue
                // raises no further change and the rebuild runs once.
                SetValue(ItemsProperty, value);
                ColumnDefinitions.Clear();
                RowDefinitions.Clear();
                Children.Clear();
                var col0 = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
                ColumnDefinitions.Add(col0);
                double height = 0;
                // Each row height is absolute: the item's Height, plus 20 when the label is longer
                // than RowCutoff, plus 20 more for NotAnItemType. For example, Height 40 with a
                // long label and NotAnItemType gives 80, while a short label of another type keeps
                // 40.
                foreach (var item in value.Select(item => new RowDefinition
                                                           {
                                                               Height =
                                                                  item.LabelText.Length > DaltaNor.Style.AttributeResources.RowCutoff ? (item.Height + 20) +
                                                                  (item.MenuItem.ItemType == HartEngine.ItemType.NotAnItemType ? 20 : 0) :
                                                                  (item.Height +
                                                                   (item.MenuItem.ItemType == HartEngine.ItemType.NotAnItemType ? 20 : 0))
                                                           }))
                {
                    RowDefinitions.Add(item);
                    height += item.Height.Value;
                }
                // The summed height lets the grid size itself to fit all rows; for example, rows
                // of 80 and 40 request 120.
                HeightRequest = height;
                var row = 0;
                // Both loops walk the collection in the same order, so the counter places each
                // cell in the row whose height was computed for that same item.
                foreach (var item in value)
                {
                    var cell = GetCell(item);
                    cell.BindingContext = item;
                    Children.Add(cell, 0, row);
                    // The separator shares the cell's row and aligns to its end, so it overlays
                    // the bottom of that row instead of taking a row of its own.
                    if (SeparatorVisibility)
                    {
                        var b = new BoxView()
                        {
                            HorizontalOptions = LayoutOptions.FillAndExpand,
                            VerticalOptions = LayoutOptions.End,
                            HeightRequest = 1,
                            Color = SeparatorColor
                        };
                        Children.Add(b,0,row);
                    }
                    row++;
                }
            }
        }

        public static readonly BindableProperty SeparatorVisibilityProperty = BindableProperty.Create("SeparatorVisibility",
                                                                                                      typeof(bool), 
                                                                                                      typeof(MenuItemControl), 
                                                                                                      true, BindingMode.Default,
                                                                                                      propertyChanged:SeparatorVisibilityChanged);
        public bool SeparatorVisibility
        {
            get { return (bool)GetValue(SeparatorVisibilityProperty); }
            set { SetValue(SeparatorVisibilityProperty,value); }
        }
        public static readonly BindableProperty SeparatorColorProperty = BindableProperty.Create("SeparatorColor",
                                                                                                      typeof(Color),
                                                                                                      typeof(MenuItemControl),
                                                                                                      Color.Gray, BindingMode.Default,
                                                                                                      propertyChanged: SeparatorColorChanged);
        public Color SeparatorColor
        {
            get { return (Color)GetValue(SeparatorColorProperty); }
            set { SetValue(SeparatorColorProperty, value); }
        }

        /// <summary>
        /// Checks the runtime type in this fixed order and returns the first match, so a view model
        /// matching more than one check gets the earliest cell.
        /// </summary>
        private static Grid GetCell(Object item)
        {
            if (item is BitItemViewModel)
                return new BitItemCell();
            if (item is BitEnumItemViewModel)
                return new BitEnumItemCell();
            if (item is ButtonItemViewModel)
                return new ButtonItemCell();
            if (item is DateTimeItemViewModel)
                return new DateTimeItemCell();
            if (item is EditTextItemViewModel)
                return new EditTextItemCell();
            if (item is PickerItemViewModel)
                return new PickerItemCell();
            if (item is StringItemViewModel)
                return new StringItemCell();

            // Any view model type outside this list aborts the rebuild with an exception.
            throw new Exception("Unknown Cell");
        }

        private static void ItemsChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as MenuItemControl;
            if (control == null) throw new NullReferenceException();
            control.Items = (ObservableCollection<BaseMenuItemViewModel>)newValue;
        }

        /// <summary>
        /// Storing the value again leaves existing separators untouched; a new visibility or color
        /// applies only on the next Items rebuild.
        /// </summary>
        private static void SeparatorVisibilityChanged(BindableObject bindable,object oldValue,object newValue)
        {
            var control = bindable as MenuItemControl;
            if (control == null) throw new NullReferenceException();
            control.SeparatorVisibility = (bool)newValue;
        }

        private static void SeparatorColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            var control = bindable as MenuItemControl;
            if (control == null) throw new NullReferenceException();
            control.SeparatorColor = (Color)newValue;
        }
    }


}
