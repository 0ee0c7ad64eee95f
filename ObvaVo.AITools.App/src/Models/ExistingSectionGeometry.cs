using BelveRia.SDK.Models.Common;

namespace ObvaVo.AITools.App.Models;

/// <summary>The vertices of a section already on a page (normalised 0..1) and the item it belongs to.</summary>
public sealed record ExistingSectionGeometry(string ParentItemGuid, string ParentItemName, List<Vector> Points);
