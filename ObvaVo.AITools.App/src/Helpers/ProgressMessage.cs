namespace ObvaVo.AITools.App.Helpers;

public static class ProgressMessage
{
    /// <summary>Appends the step count to a progress text: ("Uploading page images…", 2, 5) gives "Uploading page images… (2/5)".</summary>
    public static string Format(string message, int completed, int total) => $"{message} ({completed}/{total})";
}
