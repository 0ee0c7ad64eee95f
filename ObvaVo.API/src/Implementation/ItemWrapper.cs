/*
 * Exposes a late-bound object through the IItem interface by forwarding each call, by name, to the
 * dynamic object held in ComObject, with member lookup done at runtime. When ComObject is null,
 * each query yields a fixed default (empty string, zero, false or null) and each action does
 * nothing. Any object a call returns is wrapped again in ItemWrapper, PropertyObjectWrapper or
 * PointWrapper, so callers move through items, properties and points only by interface. DeleteItem
 * unwraps its argument back to the held object.
 */
using System;
using ObvaVo.API.Interfaces;

namespace ObvaVo.API.Implementation;

/// <summary>
/// Implementation wrapper for ObvaVo Item object
/// </summary>
internal class ItemWrapper : IItem
{
    /// <summary>
    /// Held object that every member forwards to; it is internal so DeleteItem can pass another
    /// wrapper's underlying object back to the late-bound call.
    /// </summary>
    internal dynamic? ComObject { get; }

    /// <summary>
    /// Accepts null; the wrapper then acts as an empty item rather than throwing.
    /// </summary>
    public ItemWrapper(dynamic? comObject)
    {
        this.ComObject = comObject;
    }

    #region IItem Implementation

    /// <summary>
    /// This method and the Guid property both call the same GUID member.
    /// </summary>
    public string? GUID() => ComObject?.GUID() ?? string.Empty;
    public string? Guid => ComObject?.GUID() ?? string.Empty;
    /// <summary>
    /// Unlike the other text members, this falls back to "Unknown" rather than an empty string when
    /// there is no object or the result is null.
    /// </summary>
    public string? Name => ComObject?.GetPropertyResultAsString("Name") ?? "Unknown";
    public string? FullPath() => ComObject?.FullPath() ?? string.Empty;
    public string? ItemType => ComObject?.ItemType ?? string.Empty;
    public string? ItemClass => ComObject?.GetClassName() ?? string.Empty;


    /// <summary>
    /// A null result stays null instead of becoming a wrapper around nothing, so callers can test
    /// for a missing parent; the same pattern recurs for every member that returns an item,
    /// property or point.
    /// </summary>
    public IItem? ParentItem()
    {
        var parentObj = ComObject?.ParentItem();
        return parentObj != null ? new ItemWrapper(parentObj) : null;
    }

    public int ChildCount() => ComObject?.ChildCount() ?? 0;

    public IItem? ChildItem(int index)
    {
        var childObj = ComObject?.ChildItem(index);
        return childObj != null ? new ItemWrapper(childObj) : null;
    }

    public IItem? GetItem(string path)
    {
        var itemObj = ComObject?.GetItem(path);
        return itemObj != null ? new ItemWrapper(itemObj) : null;
    }

    public IItem? GetItemByGUID(string guid)
    {
        var itemObj = ComObject?.GetItemByGUID(guid);
        return itemObj != null ? new ItemWrapper(itemObj) : null;
    }

    public IItem? NewItem(string itemType, string itemName = "")
    {
        var newItemObj = ComObject?.NewItem(itemType, itemName);
        return newItemObj != null ? new ItemWrapper(newItemObj) : null;
    }

    public IItem? NewItemEx(string itemType, string itemName, string templatePath)
    {
        var newItemObj = ComObject?.NewItemEx(itemType, itemName, templatePath);
        return newItemObj != null ? new ItemWrapper(newItemObj) : null;
    }

    public void Delete()
    {
        ComObject?.Delete();
    }

    /// <summary>
    /// The cast throws InvalidCastException for an IItem not built by this class, and a null item
    /// leads to a NullReferenceException on reading ComObject; both, and any exception from the
    /// forwarded call, are caught and reported as false.
    /// </summary>
    public bool DeleteItem(IItem item)
    {
        try
        {
            var itemWrapper = (ItemWrapper)item;
            return ComObject?.DeleteItem(itemWrapper.ComObject) ?? false;
        }
        catch
        {
            return false;
        }
    }

    public int PropertyCount() => ComObject?.PropertyCount() ?? 0;

    public IPropertyObject? PropertyItem(int index)
    {
        var propObj = ComObject?.PropertyItem(index);
        return propObj != null ? new PropertyObjectWrapper(propObj) : null;
    }

    public IPropertyObject? GetProperty(string propertyName)
    {
        var propObj = ComObject?.GetProperty(propertyName);
        return propObj != null ? new PropertyObjectWrapper(propObj) : null;
    }

    /// <summary>
    /// There is no fallback here, so this returns null when there is no object, unlike Name.
    /// </summary>
    public string? GetPropertyResultAsString(string propertyName) =>
        ComObject?.GetPropertyResultAsString(propertyName);

    public double GetPropertyResultAsFloat(string propertyName) =>
        ComObject?.GetPropertyResultAsFloat(propertyName) ?? 0.0;

    public int GetPropertyResultAsInteger(string propertyName) =>
        ComObject?.GetPropertyResultAsInteger(propertyName) ?? 0;

    public bool GetPropertyResultAsBoolean(string propertyName) =>
        ComObject?.GetPropertyResultAsBoolean(propertyName) ?? false;

    /// <summary>
    /// Any exception from the forwarded call becomes false, as does a missing object.
    /// </summary>
    public bool SetPropertyFormula(string propertyName, string formula)
    {
        try
        {
            return ComObject?.SetPropertyFormula(propertyName, formula) ?? false;
        }
        catch
        {
            return false;
        }
    }

    public string? GetPropertyFormula(string propertyName) =>
        ComObject?.GetPropertyFormula(propertyName);

    public IPropertyObject? NewProperty(string propertyName, string propertyFormula, PropertyTypes propertyType)
    {
        // The enum is passed as its integer value, so the PropertyTypes numbering must match what
        // the held object expects.
        var propObj = ComObject?.NewProperty(propertyName, propertyFormula, (int)propertyType);
        return propObj != null ? new PropertyObjectWrapper(propObj) : null;
    }

    public void DeleteProperty(string propertyName)
    {
        ComObject?.DeleteProperty(propertyName);
    }

    public bool CanRecord() => ComObject?.CanRecord() ?? false;

    public void DoRecord()
    {
        ComObject?.DoRecord();
    }

    public int PointCount() => ComObject?.PointCount() ?? 0;

    /// <summary>
    /// The index is passed through unchecked; its valid range is whatever the held object accepts,
    /// with PointCount as the natural bound.
    /// </summary>
    public IPoint? GetPoint(int index)
    {
        var pointObj = ComObject?.GetPoint(index);
        return pointObj != null ? new PointWrapper(pointObj) : null;
    }

    public IPoint? NewPoint(double x, double y)
    {
        var pointObj = ComObject?.NewPoint(x, y);
        return pointObj != null ? new PointWrapper(pointObj) : null;
    }

    public void SetPoint(int index, double x, double y)
    {
        ComObject?.SetPoint(index, x, y);
    }

    public IItem? NewSection()
    {
        var sectionObj = ComObject?.NewSection();
        return sectionObj != null ? new ItemWrapper(sectionObj) : null;
    }

    public void Edit()
    {
        ComObject?.Edit();
    }

    #endregion
}
