namespace DaltaNor.HartEngine
{
    /// <summary>
    /// A menu on the screen and its pending edits
    /// </summary>
    public interface IScreenMenu
    {
        uint Id { get; }
        string Label { get; }
        int ItemCount { get; }
        IMenuItem GetItemByIndex(int index);
        void CommitChanges();
        void CancelChanges();
        int ExecuteMethod(uint id);
        /// <summary>
        /// 0 when the item may be edited
        /// </summary>
        int PreEdit(uint externalId);
        int PostEdit(uint externalId, uint value);
        int PostEdit(uint externalId, string text, int length);
    }
}
