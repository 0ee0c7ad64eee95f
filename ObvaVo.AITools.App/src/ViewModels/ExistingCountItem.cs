/*
 * Holds one existing count item's identifier, name and display color, gray unless set.
 */
using System.Windows.Media;

namespace ObvaVo.AITools.App.ViewModels;

public class ExistingCountItem
{
    public required string Guid { get; init; }
    public required string Name { get; init; }
    public Color Color { get; init; } = Colors.Gray;
}
