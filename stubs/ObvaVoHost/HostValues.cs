// Stand-ins for the ObvaVo host's point, line and selection-list automation objects, with the
// members ObvaVo.API's wrappers and ObvaVoService use.

using System.Dynamic;

namespace ObvaVoHost;

/// <summary>A point in page units.</summary>
public class HostPoint(double x, double y)
{
    public double X { get; set; } = x;

    public double Y { get; set; } = y;
}

/// <summary>A line or rectangle given by two corner points in page units.</summary>
public class HostLine(HostPoint point1, HostPoint point2)
{
    public HostPoint Point1 { get; } = point1;

    public HostPoint Point2 { get; } = point2;
}

/// <summary>
/// The selection at the time SelectionList was called. ObvaVoService reads Count as a property
/// and indexes the list; SelectionListWrapper calls Count() and GetItem(int). Count cannot be both
/// a property and a method in C#, so the call form is answered through the dynamic binder, which
/// tries the real members first.
/// </summary>
public class HostSelectionList(IReadOnlyList<HostItem> items) : DynamicObject
{
    public int Count => items.Count;

    public HostItem this[int index] => items[index];

    public HostItem? GetItem(int index) => (uint)index < (uint)items.Count ? items[index] : null;

    public override bool TryInvokeMember(InvokeMemberBinder binder, object?[]? args, out object? result)
    {
        result = Count;
        return binder.Name == nameof(Count) && args is not { Length: > 0 };
    }
}
