using System.IO;

namespace ObvaVo.AITools.App.Helpers;

/// <summary>
/// The unlock code and edition the licence server returned at activation, kept in the user's local
/// app data: deactivation must send back exactly these, even after a restart.
/// </summary>
public static class ActivationStateStore
{
    private const string UnlockCodeFile = "UnlockCode";
    private const string EditionFile = "Edition";

    /// <summary>The folder the values live in; tests point it elsewhere.</summary>
    internal static string Folder { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ObvaVo", "AITools", "Activation");

    public static bool HasUnlockCode() => !string.IsNullOrEmpty(GetUnlockCode());

    public static string? GetUnlockCode() => Read(UnlockCodeFile);

    public static void SaveUnlockCode(string unlockCode) => Write(UnlockCodeFile, unlockCode);

    public static void DeleteUnlockCode() => Delete(UnlockCodeFile);

    public static string? GetEdition() => Read(EditionFile);

    public static void SaveEdition(string edition) => Write(EditionFile, edition);

    public static void DeleteEdition() => Delete(EditionFile);

    private static string? Read(string name)
    {
        var path = Path.Combine(Folder, name);
        if (!File.Exists(path)) return null;
        var value = File.ReadAllText(path).Trim();
        return value.Length == 0 ? null : value;
    }

    private static void Write(string name, string value)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(Path.Combine(Folder, name), value);
    }

    private static void Delete(string name)
    {
        var path = Path.Combine(Folder, name);
        if (File.Exists(path)) File.Delete(path);
    }
}
