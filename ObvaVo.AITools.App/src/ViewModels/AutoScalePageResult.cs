/*
 * Wraps one page's scale result for display, deriving text and flags from the optional
 * TakeoffScale; only IsSelected changes after creation.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRia.SDK.Models.Project;

namespace ObvaVo.AITools.App.ViewModels;

public partial class AutoScalePageResult : ObservableObject
{
    public string PageGuid { get; init; } = string.Empty;
    public string PageName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public TakeoffScale? Scale { get; init; }
    public string? ErrorMessage { get; init; }

    /// <summary>
    /// A null or empty formatter result fails the Length pattern, so it falls back to the dash,
    /// just as a missing scale does.
    /// </summary>
    public string ScaleDisplay => Scale is null ? "—"
        : Helpers.ScaleTextFormatter.Format(Scale) is { Length: > 0 } f ? f : "—";

    /// <summary>
    /// A null Scale or a null IsMetric both give the dash.
    /// </summary>
    public string MeasurementType => Scale?.IsMetric is true ? "Metric" : Scale?.IsMetric is false ? "English" : "—";

    /// <summary>
    /// A missing scale counts as zero, so it reports false.
    /// </summary>
    public bool HasScale => (Scale?.FloatValue ?? 0) > 0;

    /// <summary>
    /// Scale cannot be null once SanityCheck is non-empty, which makes the null-forgiving operator
    /// hold.
    /// </summary>
    public string? SanityWarning => string.IsNullOrEmpty(Scale?.SanityCheck) ? null : "⚠ " + Scale!.SanityCheck;

    [ObservableProperty] private bool _isSelected;
}
