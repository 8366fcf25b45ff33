namespace DaltaNor.HartEngine
{
    /// <summary>
    /// One step of a running method
    /// </summary>
    public interface IMethodData
    {
        MethodDlgCodes Op { get; }
        string Title { get; }
        string MessageBoxSting { get; }
        string Status { get; }
        string TextMessage { get; }
        string Help { get; }
        bool HasOK { get; }
        IMenuItem MenuItem { get; }
        bool IsMenuItemGood { get; }
        uint UIId { get; }
        bool NextPressed { set; }
        bool AbortPressed { set; }
        bool ButtonOnePressed { set; }
        bool ButtonTwoPressed { set; }
        bool ButtonTrePressed { set; }
        /// <summary>
        /// Hands the pressed button back to the method
        /// </summary>
        void MethodEvent(uint uiId);
    }
}
