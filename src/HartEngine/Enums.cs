/*
 * Declares the enums shared by the engine and the view models: status codes of engine messages,
 * menu item kinds, method dialog codes, drawing styles and value formats.
 */
namespace DaltaNor.HartEngine
{
    /// <summary>
    /// The code before the "|" of a "HARTStatusMessage"
    /// </summary>
    public enum StatusTypes
    {
        Status,
        Name,
        NameDD,
        NameDevice,
        DeviceId,
        Generic,
        DeviceChange,
        DeviceSame,
        CommitDone,
        DeviceReadDone,
        CommError,
        CommErrorStartup,
        CommErrorMsg,
        KillMe,
        ConfigStart,
        ConfigHeader,
        ConfigData,
        ConfigWriteData,
        ConfigEnd,
        ConfigWriteMsg,
        DDListStart,
        DDListData,
        DDListDone,
        DDFileData,
        CalStart,
        CalHeader,
        CalData,
        CalVarStart,
        CalVarData,
        CalVarRange
    }

    /// <summary>
    /// CreateMenuItem makes a button of Menu, EditDisplay and Method; other kinds, NotAnItemType
    /// included, go by FieldType.
    /// </summary>
    public enum ItemType
    {
        NotAnItemType,
        Menu,
        EditDisplay,
        Method,
        Variable
    }

    public enum MethodDlgCodes
    {
        MethodDialog,
        MessageBox,
        MenuDialog,
        MethodUpdate,
        DisplayData,
        EndDialog,
        EndDialogRedrawMenu
    }

    public enum DrawingStyles
    {
        Method,
        EditDisplay,
        Menu
    }

    /// <summary>
    /// Numeric and Hex formats get an edit-text row; String, Password and unlisted formats get a
    /// string row.
    /// </summary>
    public enum FieldType
    {
        String,
        Password,
        UnsignedInt,
        SignedInt,
        Float,
        Double,
        Hex,
        Enumerated,
        BitEnumerated,
        Bit,
        Date
    }
}
