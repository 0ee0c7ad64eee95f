using System.IO;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Interfaces;

namespace ObvaVo.AITools.App.Services;

/// <summary>
/// Turns ObvaVo's on-disk item folders (a job's Takeoff folder or a template storage) into the
/// Change Takeoff trees. Each item lives in its own folder with its record xml; sections sit in
/// sub-folders of their item, so an item is a leaf of the tree.
/// </summary>
public static class TemplateLoader
{
    /// <summary>
    /// Builds the node for <paramref name="folder"/>: an item node when the folder's record is of
    /// <paramref name="itemClassFilter"/>, a folder node holding the matching items beneath it,
    /// or null when nothing beneath it matches, so empty branches never reach the picker.
    /// </summary>
    /// <param name="obvaVoPath">ObvaVo path of the parent, handed to the factory with the name appended.</param>
    /// <param name="cancellationToken">Lets a storage load be abandoned when the dialog closes.</param>
    internal static TakeoffNode? BuildTemplateNode(
        string folder,
        IReadOnlyDictionary<string, ObvaVoService.ItemMeta> metasByFolder,
        string itemClassFilter,
        string obvaVoPath,
        Func<ObvaVoService.ItemMeta, string, string, TakeoffNode> itemFactory,
        CancellationToken? cancellationToken)
    {
        cancellationToken?.ThrowIfCancellationRequested();

        metasByFolder.TryGetValue(folder, out var meta);
        var name = meta?.Name ?? Path.GetFileName(folder);
        var path = string.IsNullOrEmpty(obvaVoPath) ? name : $"{obvaVoPath}\\{name}";

        // A folder without a record is a plain directory (as in a storage) and is walked like a
        // Folder item; any other class is an item, kept only when it is of the asked class.
        var metaClass = meta is null ? "Folder" : ObvaVoService.NormalizeItemClass(meta.ItemClass);
        if (!string.Equals(metaClass, "Folder", StringComparison.OrdinalIgnoreCase))
        {
            return string.Equals(metaClass, ObvaVoService.NormalizeItemClass(itemClassFilter), StringComparison.OrdinalIgnoreCase)
                ? itemFactory(meta!, folder, path)
                : null;
        }

        var children = new List<TakeoffNode>();
        foreach (var sub in Directory.EnumerateDirectories(folder))
        {
            var child = BuildTemplateNode(sub, metasByFolder, itemClassFilter, path, itemFactory, cancellationToken);
            if (child is not null) children.Add(child);
        }

        if (children.Count == 0) return null;

        var node = new TakeoffNode { Name = name, ItemGuid = meta?.Guid, Kind = NodeKind.Folder, IconBase64 = meta?.IconBase64 };
        foreach (var child in SortNodes(children)) node.Children.Add(child);
        return node;
    }

    /// <summary>
    /// The templates source of Change Takeoff: one lazy root per ObvaVo storage, whose items of
    /// <paramref name="itemClass"/> are read from disk only when the root is expanded, since a
    /// storage can hold thousands of records.
    /// </summary>
    public static Task<IReadOnlyList<TakeoffNode>> LoadTemplatesAsync(
        IObvaVoService obvaVo, string itemClass, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The storages are read here, on the caller's thread, because they come from the host;
        // only the disk walk moves to the pool.
        IReadOnlyList<TakeoffNode> roots = obvaVo.GetStorages()
            .Select(storage => new TakeoffNode
            {
                Name = storage.Name,
                Kind = NodeKind.Folder,
                IsLazyRoot = true,
                LazyLoader = ct => Task.Run(() => LoadStorage(storage, itemClass, ct), ct),
            })
            .ToList();
        return Task.FromResult(roots);
    }

    /// <summary>The matching items of one storage, as the children of its root.</summary>
    private static IReadOnlyList<TakeoffNode> LoadStorage(StorageInfo storage, string itemClass, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(storage.Folder)) return [];

        var byFolder = new Dictionary<string, ObvaVoService.ItemMeta>(StringComparer.OrdinalIgnoreCase);
        foreach (var metaPath in Directory.EnumerateFiles(storage.Folder, "*.xml", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var meta = ObvaVoService.TryReadItemMeta(metaPath, 3);
            if (meta is not null) byFolder[Path.GetDirectoryName(metaPath)!] = meta;
        }

        var result = new List<TakeoffNode>();
        foreach (var folder in Directory.EnumerateDirectories(storage.Folder))
        {
            var node = BuildTemplateNode(folder, byFolder, itemClass, storage.Name, TemplateItemFactory, cancellationToken);
            if (node is not null) result.Add(node);
        }

        return SortNodes(result).ToList();
    }

    /// <summary>
    /// A template item carries the record file it came from, which is what tells the command and
    /// the orchestrator that a new item has to be made rather than an existing one used.
    /// </summary>
    private static TakeoffNode TemplateItemFactory(ObvaVoService.ItemMeta meta, string directory, string obvaVoPath) => new()
    {
        Name = meta.Name,
        ItemClass = meta.ItemClass,
        ItemGuid = meta.Guid,
        Kind = NodeKind.Item,
        IconBase64 = meta.IconBase64,
        TemplateFilePath = Path.Combine(directory, "Data.xml"),
    };

    /// <summary>Folders before items, then by name, as in the job tree.</summary>
    private static IEnumerable<TakeoffNode> SortNodes(IEnumerable<TakeoffNode> nodes) =>
        nodes.OrderBy(n => n.Kind == NodeKind.Folder ? 0 : 1)
            .ThenBy(n => n.Name, StringComparer.OrdinalIgnoreCase);
}
