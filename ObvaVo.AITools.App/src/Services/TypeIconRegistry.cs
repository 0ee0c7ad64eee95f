using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Interfaces;
using System.IO;
using System.Xml.Linq;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Builds an <c>itemClass → IconBase64</c> registry from the ObvaVo install's
/// <c>_Types/*.xml</c> files.
///
/// The local data folder ships with a <c>_Types/</c> subtree containing per-type
/// XML files with their icon bytes baked in. The registry is built lazily on
/// first lookup.
/// </summary>
public class TypeIconRegistry
{
    private readonly IObvaVoService _obvaVo;
    private readonly ILogger<TypeIconRegistry> _logger;
    private readonly Lazy<IReadOnlyDictionary<string, string>> _icons;

    public TypeIconRegistry(
        IObvaVoService obvaVo,
        ILogger<TypeIconRegistry>? logger = null)
    {
        _obvaVo = obvaVo;
        _logger = logger ?? NullLogger<TypeIconRegistry>.Instance;
        // ExecutionAndPublication runs the scan at most once even under concurrent first lookups;
        // a failure inside LoadFromInstall is cached and rethrown on every later lookup.
        _icons = new Lazy<IReadOnlyDictionary<string, string>>(
            LoadFromInstall,
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    /// <summary>
    /// Returns the icon PNG (base64) for a given item class, or null if
    /// nothing's available or the item class is null or empty.
    /// </summary>
    public virtual string? GetIcon(string? itemClass)
    {
        // Guards the dictionary lookup, which would throw on a null key.
        if (string.IsNullOrEmpty(itemClass)) return null;
        return _icons.Value.TryGetValue(itemClass, out var b64) ? b64 : null;
    }

    /// <summary>
    /// One-shot pass to fill in icons for an entire tree. Useful when callers want
    /// every node to have an icon before renderer code runs.
    /// </summary>
    public void ApplyFallbackIcons(IEnumerable<TakeoffNode> roots)
    {
        foreach (var node in roots)
            ApplyRecursive(node);
    }

    private void ApplyRecursive(TakeoffNode node)
    {
        if (string.IsNullOrEmpty(node.IconBase64))
        {
            // Folders are keyed by the literal "Folder" regardless of ItemClass, so they rely on a
            // type file named "Folder" or "_Folder".
            var key = node.Kind == NodeKind.Folder ? "Folder" : node.ItemClass;
            var icon = GetIcon(key);
            // A miss leaves the node untouched rather than clearing it, so repeated passes are
            // harmless.
            if (!string.IsNullOrEmpty(icon))
                node.IconBase64 = icon;
        }
        // Children are visited even when the parent already had an icon.
        foreach (var child in node.Children)
            ApplyRecursive(child);
    }

    private IReadOnlyDictionary<string, string> LoadFromInstall()
    {
        var localData = _obvaVo.GetLocalDataPath();
        if (string.IsNullOrEmpty(localData))
        {
            _logger.LogInformation("TypeIconRegistry: LocalDataPath unset.");
            // Returning an empty map instead of throwing means every lookup yields null and the
            // empty result is cached for the registry's lifetime.
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        var typesDir = Path.Combine(localData, "_Types");
        if (!Directory.Exists(typesDir))
        {
            _logger.LogInformation("TypeIconRegistry: _Types dir missing at '{Dir}'", typesDir);
            return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        // When several files share an item class, the last one enumerated wins.
        return BuildRegistry(typesDir);
    }

    /// <summary>
    /// Walks the given directory recursively, indexes each file's icon by its
    /// <c>Name</c> attribute (with a leading <c>_</c> stripped). Files that fail
    /// to load or lack a name or icon are skipped.
    /// </summary>
    internal static IReadOnlyDictionary<string, string> BuildRegistry(string typesDir)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(typesDir, "*.xml", SearchOption.AllDirectories))
        {
            XDocument doc;
            // Any load failure, including malformed XML or an unreadable file, skips just that
            // file.
            try { doc = XDocument.Load(file); }
            catch { continue; }

            var rawName = (string?)doc.Root?.Attribute("Name");
            if (string.IsNullOrEmpty(rawName)) continue;

            var icon = ObvaVoService.ExtractIconBase64(doc);
            if (string.IsNullOrEmpty(icon)) continue;

            // Underscore-prefixed types are indexed under their un-prefixed name.
            var lookupKey = rawName.StartsWith('_') ? rawName[1..] : rawName;
            result[lookupKey] = icon;
        }
        return result;
    }
}
