/*
 * Immutable row describing one auto-bookmark result. It pairs display text, where LinkedTo and
 * PageLink default to a dash, with the source section or symbol, the image size and the source and
 * target page guids.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRia.SDK.Models.AutoLinking;

namespace ObvaVo.AITools.App.ViewModels;

public partial class AutoBookmarkResultItem : ObservableObject
{
    public string PageFileId { get; init; } = string.Empty;
    public string PageName { get; init; } = string.Empty;
    public string ItemType { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string LinkedTo { get; init; } = "—";
    public string PageLink { get; init; } = "—";

    /// <summary>The bookmark's target page guid.</summary>
    public string TargetPageGuid { get; init; } = string.Empty;

    /// <summary>
    /// Marks that the target page link was not resolved; it can be set only at construction.
    /// </summary>
    public bool TargetPageLinkUnresolved { get; init; }

    public AutoLinkingFileSection? Section { get; init; }

    public AutoLinkingSymbol? Symbol { get; init; }

    public int ImageWidth { get; init; }
    public int ImageHeight { get; init; }

    public string SourcePageGuid { get; init; } = string.Empty;
}
