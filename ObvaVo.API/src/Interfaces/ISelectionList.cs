namespace ObvaVo.API.Interfaces
{
    /// <summary>
    /// Represents a list of selected ObvaVo items.
    /// </summary>
    public interface ISelectionList
    {
        /// <summary>
        /// Gets the count of selected items.
        /// </summary>
        int Count();

        /// <summary>
        /// Gets an item at the specified index.
        /// </summary>
        IItem? GetItem(int index);
    }
}
