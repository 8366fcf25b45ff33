/*
 * Checks that BaseMenuItemViewModel.CreateMenuItem picks a row view model for each kind of menu
 * item, and that MenuItemControl then builds the matching cell for each row. A stub Item supplies
 * only the fields the mapping reads. The rows are handed to the control through its Items
 * collection. The test then compares, in order, the row types, the cell types and each cell's
 * binding context.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using DaltaNor.Controls;
using DaltaNor.HartEngine;
using DaltaNor.ViewModels;
using DaltaNor.Views.Cells;
using Xamarin.Forms;
using Xunit;

namespace HART_Communicator_II.Tests
{
    public class MenuItemMappingTests : AppTest
    {
        /// <summary>
        /// Minimal IMenuItem whose defaults describe a valid, writable variable with no
        /// enumerations, so each case sets only the one property meant to steer the mapping.
        /// </summary>
        internal class Item : IMenuItem
        {
            public uint Id { get; set; }
            public uint ExternalId { get; set; }
            public uint WaoId { get; set; }
            public string Label { get; set; } = "Row";
            public ItemType ItemType { get; set; } = ItemType.Variable;
            public DrawingStyles Style { get; set; }
            public FieldType FormatType { get; set; }
            public int FormatMaxWidth { get; set; }
            public bool IsValid { get; set; } = true;
            public bool HasChanged { get; set; }
            public bool IsReadOnly { get; set; }
            public uint Val { get; set; }
            public string Value { get; set; } = "";
            public int NumEnums => 0;
            public IEnumItem EnumItem(int index) => null;
        }

        [Fact]
        public void EachKindOfItemGetsItsRowAndCell()
        {
            // The first three cases vary ItemType and all expect the button row. The rest keep the
            // default ItemType.Variable and vary FormatType: Float and Hex share the edit-text
            // row, and String and Password share the string row.
            var cases = new (Item item, Type row, Type cell)[]
            {
                (new Item { ItemType = ItemType.Menu }, typeof(ButtonItemViewModel), typeof(ButtonItemCell)),
                (new Item { ItemType = ItemType.EditDisplay }, typeof(ButtonItemViewModel), typeof(ButtonItemCell)),
                (new Item { ItemType = ItemType.Method }, typeof(ButtonItemViewModel), typeof(ButtonItemCell)),
                (new Item { FormatType = FieldType.Bit }, typeof(BitItemViewModel), typeof(BitItemCell)),
                (new Item { FormatType = FieldType.BitEnumerated }, typeof(BitEnumItemViewModel), typeof(BitEnumItemCell)),
                (new Item { FormatType = FieldType.Enumerated }, typeof(PickerItemViewModel), typeof(PickerItemCell)),
                (new Item { FormatType = FieldType.Date }, typeof(DateTimeItemViewModel), typeof(DateTimeItemCell)),
                (new Item { FormatType = FieldType.Float }, typeof(EditTextItemViewModel), typeof(EditTextItemCell)),
                (new Item { FormatType = FieldType.Hex }, typeof(EditTextItemViewModel), typeof(EditTextItemCell)),
                (new Item { FormatType = FieldType.String }, typeof(StringItemViewModel), typeof(StringItemCell)),
                (new Item { FormatType = FieldType.Password }, typeof(StringItemViewModel), typeof(StringItemCell)),
            };

            var rows = cases.Select(c => BaseMenuItemViewModel.CreateMenuItem(c.item, null)).ToList();
            var control = new MenuItemControl { Items = new ObservableCollection<BaseMenuItemViewModel>(rows) };
            // Children that are BoxView are dropped, so only cell views remain and can be matched
            // to the rows by position.
            var cells = control.Children.Where(v => !(v is BoxView)).ToList();

            // Assert.Equal on sequences checks both count and order, so a missing, extra or
            // reordered row or cell fails here.
            Assert.Equal(cases.Select(c => c.row), rows.Select(r => r.GetType()));
            Assert.Equal(cases.Select(c => c.cell), cells.Select(v => v.GetType()));
            // Each cell's BindingContext must equal the row at the same position, which shows the
            // control binds every cell to the row it was built from.
            Assert.Equal(rows, cells.Select(v => v.BindingContext));
        }
    }
}
