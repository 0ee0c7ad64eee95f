using System;

namespace ObvaVo.API.Interfaces
{
    /// <summary>
    /// Event arguments for item-related events.
    /// </summary>
    public class ItemEventArgs : EventArgs
    {
        /// <summary>
        /// Set only by the constructor; the path cannot change after the event is raised.
        /// </summary>
        public string ItemPath { get; }

        /// <summary>
        /// The path is stored as given, with no check for null or empty.
        /// </summary>
        public ItemEventArgs(string itemPath)
        {
            ItemPath = itemPath;
        }
    }
}
