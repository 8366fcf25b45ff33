namespace DaltaNor.HartEngine
{
    /// <summary>
    /// One choice of an enumerated or bit-enumerated variable
    /// </summary>
    public interface IEnumItem
    {
        uint Value { get; }
        string Description { get; }
    }
}
