/*
 * Declares the operations on one application item: identity, name and path, parent and child
 * navigation, creation and deletion, typed property reads, formula writes, recording, point
 * editing and sections.
 */
using ObvaVo.API.Implementation;
using System;

namespace ObvaVo.API.Interfaces
{
    public interface IItem
    {
        string GUID();

        string Guid { get; }

        string Name { get; }

        string FullPath();

        string ItemType { get; }

        string ItemClass { get; }

        IItem? ParentItem();

        int ChildCount();

        IItem? ChildItem(int index);

        IItem? GetItem(string path);

        IItem? GetItemByGUID(string guid);

        IItem? NewItem(string itemType, string itemName = "");

        IItem? NewItemEx(string itemType, string itemName, string templatePath);

        void Delete();

        bool DeleteItem(IItem item);

        int PropertyCount();

        IPropertyObject? PropertyItem(int index);

        IPropertyObject? GetProperty(string propertyName);

        /// <summary>
        /// May return null; JobCache.UpdateProperty then caches the value it wrote instead.
        /// </summary>
        string? GetPropertyResultAsString(string propertyName);

        double GetPropertyResultAsFloat(string propertyName);

        int GetPropertyResultAsInteger(string propertyName);

        bool GetPropertyResultAsBoolean(string propertyName);

        /// <summary>
        /// JobCache.UpdateProperty takes a false result as the cue to create the property with
        /// NewProperty.
        /// </summary>
        bool SetPropertyFormula(string propertyName, string formula);

        string GetPropertyFormula(string propertyName);

        /// <summary>
        /// The type defaults to Number, which is why JobCache.UpdateProperty passes Text
        /// explicitly.
        /// </summary>
        IPropertyObject? NewProperty(string propertyName, string propertyFormula, PropertyTypes propertyType = PropertyTypes.Number);

        void DeleteProperty(string propertyName);

        bool CanRecord();

        void DoRecord();

        int PointCount();

        IPoint? GetPoint(int index);

        IPoint? NewPoint(double x, double y);

        void SetPoint(int index, double x, double y);

        IItem NewSection();

        void Edit();
    }
}
