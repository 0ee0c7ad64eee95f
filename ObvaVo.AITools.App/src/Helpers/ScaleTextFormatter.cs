using System.Globalization;
using BelveRia.SDK.Models.Project;

namespace ObvaVo.AITools.App.Helpers;

public static class ScaleTextFormatter
{
    /// <summary>
    /// Display text for a detected scale: the scale text as the AI read it from the page, else a
    /// metric ratio built from the numeric value. Null when neither is there, so the caller shows a dash.
    /// </summary>
    public static string? Format(TakeoffScale scale)
    {
        if (!string.IsNullOrWhiteSpace(scale.Scale))
            return scale.Scale.Trim();

        if (scale.IsMetric == true && scale.FloatValue is > 0 and var value)
            return "1:" + value.ToString("0.##", CultureInfo.InvariantCulture);

        return null;
    }
}
