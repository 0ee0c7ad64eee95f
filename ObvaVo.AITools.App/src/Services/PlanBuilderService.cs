using System;
using System.Collections.Generic;
using System.Linq;

namespace ObvaVo.AITools.App.Services
{
    /// <summary>
    /// Represents an item being assembled for a takeoff plan.
    /// </summary>
    internal class PlannedTakeoffItem
    {
        /// <summary>
        /// The name of the takeoff region in the plan.
        /// </summary>
        public required string Name { get; init; }
        /// <summary>
        /// The ObvaVo item type (e.g. "TakeOffLinear", "TakeOff").
        /// </summary>
        public required string PsItemType { get; init; }
        /// <summary>
        /// The folder path to create / navigate to in the Assemblies tree.
        /// </summary>
        public required string[] FolderPath { get; init; }
        /// <summary>
        /// The sections/unit costs to attach to this takeoff.
        /// </summary>
        public List<PlannedSection> Sections { get; } = new();
        /// <summary>
        /// Custom item properties (e.g. Notes, ConstructionTime).
        /// </summary>
        public Dictionary<string, string>? ItemProperties { get; set; }
    }

    /// <summary>
    /// Builds a hierarchical takeoff plan from AI-generated assembly hints.
    /// </summary>
    internal class TakeoffPlanBuilder
    {
        /// <summary>
        /// Keys compare ignoring case, so "Wall" and "wall" in the same folder and type map to one
        /// item.
        /// </summary>
        private readonly Dictionary<string, PlannedTakeoffItem> _items = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Gets or creates a takeoff item with the given name and folder path.
        /// </summary>
        public PlannedTakeoffItem GetOrCreateItem(string name, string psItemType, params string[] folderPath)
        {
            // The key joins folder path, item type and name with backslashes, so the same name
            // under another folder or type becomes a separate item. Example: folders "A","B", type
            // "TakeOff", name "Wall" give "A\B\TakeOff\Wall". An empty folder path still yields a
            // leading backslash.
            var key = $"{string.Join("\\", folderPath)}\\{psItemType}\\{name}";
            if (!_items.TryGetValue(key, out var item))
            {
                item = new PlannedTakeoffItem
                {
                    Name = name,
                    PsItemType = psItemType,
                    FolderPath = folderPath,
                };
                // The first caller's casing of name and path is kept; later calls with other
                // casing return this same item unchanged.
                _items[key] = item;
            }
            // Callers add sections to the returned item, which the builder shares rather than
            // copies.
            return item;
        }

        /// <summary>
        /// Builds the final list of plan items.
        /// </summary>
        public IReadOnlyList<PlannedTakeoffItem> Build() => _items.Values.ToList();

        /// <summary>
        /// Total number of items across all folders.
        /// </summary>
        public int ItemCount => _items.Count;

        /// <summary>
        /// Total number of sections attached across all items.
        /// </summary>
        public int SectionCount => _items.Values.Sum(i => i.Sections.Count);
    }
}
