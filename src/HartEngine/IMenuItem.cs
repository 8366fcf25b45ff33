namespace DaltaNor.HartEngine
{
    /// <summary>
    /// A row of a menu: a sub-menu, method or variable
    /// </summary>
    public interface IMenuItem
    {
        uint Id { get; }
        uint ExternalId { get; }
        uint WaoId { get; }
        string Label { get; }
        ItemType ItemType { get; }
        DrawingStyles Style { get; }
        FieldType FormatType { get; }
        int FormatMaxWidth { get; }
        bool IsValid { get; }
        bool HasChanged { get; }
        bool IsReadOnly { get; }
        uint Val { get; set; }
        string Value { get; set; }
        int NumEnums { get; }
        IEnumItem EnumItem(int index);
    }
}
