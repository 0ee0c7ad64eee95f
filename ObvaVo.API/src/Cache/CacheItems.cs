/*
 * Keeps an in-memory copy of a job's items keyed by GUID, built from the XML files under the job
 * folder and then kept in step with the application's item events. Initialize must run first. It
 * clears any old state, resolves the job folder, parses every XML file in parallel through
 * ObvaVoXmlItem, and derives parent links from folder nesting. Only then does it subscribe to the
 * change, new-item, delete and job-close events. File-loaded entries have no live object;
 * ResolveItemRef attaches one on demand, and UpdateProperty writes through it while ignoring
 * change events for that item. Additions, changes and removals reported by the application are
 * re-raised as the cache's own events.
 */
using ObvaVo.API.Implementation;
using ObvaVo.API.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace ObvaVo.API.Cache
{
    /// <summary>
    /// Snapshot of one item. File-loaded entries start with an empty FullPath and no ItemRef, and
    /// their ParentGuid is filled in after the whole folder is read; ResolveItemRef and the change
    /// handler fill in the rest later.
    /// </summary>
    public class CachedItem
    {
        public string Guid { get; set; } = string.Empty;

        public string Name { get; set; } = string.Empty;

        public string FullPath { get; set; } = string.Empty;

        public string ItemType { get; set; } = string.Empty;

        public string ItemClass { get; set; } = string.Empty;

        public string ParentGuid { get; set; } = string.Empty;

        public string DataXMLPath { get; set; } = string.Empty;

        public Dictionary<string, string> Properties { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null until ResolveItemRef or a change event supplies the live object, and set back to
        /// null when the item is removed.
        /// </summary>
        public IItem? ItemRef { get; set; }
    }

    public class CacheItemEventArgs : EventArgs
    {
        public string Guid { get; }

        public string ItemPath { get; }

        /// <summary>
        /// For removals this is the entry just taken out of the cache, with its ItemRef already
        /// cleared.
        /// </summary>
        public CachedItem? CachedItem { get; }

        public CacheItemEventArgs(string guid, string itemPath, CachedItem? cachedItem = null)
        {
            Guid = guid;
            ItemPath = itemPath;
            CachedItem = cachedItem;
        }
    }

    public class JobCache : IJobCache, IDisposable
    {
        /// <summary>
        /// Primary store, keyed by item GUID and compared case-insensitively.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedItem> _items = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps the normalized XML file path to the same entry objects held in _items. Only entries
        /// with a DataXMLPath are listed, so items built from live objects never appear here.
        /// </summary>
        private readonly ConcurrentDictionary<string, CachedItem> _pathIndex = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// GUIDs that UpdateProperty is currently writing to; only the presence of a key matters,
        /// and the byte value is unused.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _suppressedGuids = new(StringComparer.OrdinalIgnoreCase);
        private readonly IObvaVo _obvaVo;
        private bool _disposed;
        /// <summary>
        /// Stops the handlers being subscribed twice, which would make every application event be
        /// processed twice.
        /// </summary>
        private bool _eventsHooked;

        public string JobFolderPath { get; private set; } = string.Empty;

        public JobCache(IObvaVo obvaVo)
        {
            _obvaVo = obvaVo ?? throw new ArgumentNullException(nameof(obvaVo));
        }

        public bool IsInitialized { get; private set; }

        /// <summary>
        /// Exposes the live concurrent dictionary, so readers see later additions and removals as
        /// they happen.
        /// </summary>
        public IReadOnlyDictionary<string, CachedItem> Items => _items;

        public event EventHandler<CacheItemEventArgs>? ItemAdded;

        public event EventHandler<CacheItemEventArgs>? ItemChanged;

        public event EventHandler<CacheItemEventArgs>? ItemRemoved;

        public event EventHandler? CacheLoaded;

        public event EventHandler? CacheCleared;

        public void Initialize(IItem jobItem)
        {
            ArgumentNullException.ThrowIfNull(jobItem);

            // Clearing first unhooks any earlier subscription and raises CacheCleared, so a second
            // Initialize starts empty and never doubles the handlers.
            Clear();

            string? jobPath = jobItem.GetPropertyResultAsString("JobPath");
            if (string.IsNullOrWhiteSpace(jobPath))
            {
                // When JobPath has no result, the job item itself is given the formula
                // [!FolderLocation] and JobPath is read again, so this step writes a property into
                // the job.
                jobItem.SetPropertyFormula("JobPath", "[!FolderLocation]");
                jobPath = jobItem.GetPropertyResultAsString("JobPath");
            }

            if (string.IsNullOrWhiteSpace(jobPath))
            {
                // Throwing here leaves the cache cleared, with IsInitialized still false.
                throw new InvalidOperationException("Unable to resolve job folder path from ObvaVo FolderLocation property.");
            }

            JobFolderPath = jobPath;
            // A missing or unreadable job folder makes the file enumeration throw outside the
            // per-file catches, so Initialize fails before any events are hooked.
            LoadFromFilesystem(jobPath);

            // Events are hooked only after the load, so changes made while the files are being
            // read are not applied to the cache.
            HookEvents();
            IsInitialized = true;
            CacheLoaded?.Invoke(this, EventArgs.Empty);
        }

        public void Clear()
        {
            UnhookEvents();
            _items.Clear();
            _pathIndex.Clear();
            _suppressedGuids.Clear();
            JobFolderPath = string.Empty;
            IsInitialized = false;
            CacheCleared?.Invoke(this, EventArgs.Empty);
        }

        public CachedItem? GetItem(string guid)
        {
            return _items.TryGetValue(guid, out var item) ? item : null;
        }

        public CachedItem? GetItemByPath(string path)
        {
            // The argument is normalized the same way the index keys are, so a relative path is
            // resolved against the process's current directory before the lookup.
            string normalized = NormalizePath(path);
            return _pathIndex.TryGetValue(normalized, out var item) ? item : null;
        }

        public bool UpdateProperty(string guid, string propertyName, string value)
        {
            // Returns false without touching the application when the GUID is not cached or no
            // live object can be found for it.
            if (!_items.TryGetValue(guid, out var cached))
            {
                return false;
            }

            IItem? item = cached.ItemRef ?? ResolveItemRef(guid);
            if (item == null)
            {
                return false;
            }

            // Marks the GUID so that OnObvaVoItemChange ignores change events for this item during
            // the write; the cached entry is updated below instead.
            _suppressedGuids[guid] = 0;
            try
            {
                bool setResult = item.SetPropertyFormula(propertyName, value);
                if (!setResult)
                {
                    // If setting the formula fails, the property is created as Text with the value
                    // as its formula, and a non-null result from NewProperty counts as success.
                    setResult = item.NewProperty(propertyName, value, PropertyTypes.Text) != null;
                }

                if (setResult)
                {
                    // Stores the application's computed result, falling back to the raw value when
                    // that result is null. Apart from Name, no other cached field is refreshed
                    // here.
                    cached.Properties[propertyName] = item.GetPropertyResultAsString(propertyName) ?? value;
                    cached.Name = item.Name;
                }

                return setResult;
            }
            finally
            {
                // Removing the mark in finally means an exception from the application cannot
                // leave the GUID ignored for good.
                _suppressedGuids.TryRemove(guid, out _);
            }
        }

        public IItem? ResolveItemRef(string guid)
        {
            if (!_items.TryGetValue(guid, out var cached))
            {
                return null;
            }

            if (cached.ItemRef != null)
            {
                return cached.ItemRef;
            }

            // Only reached for a cached GUID that has no live object yet; the result is stored so
            // later calls skip the application lookup.
            IItem? item = _obvaVo.GetItem(guid);
            if (item != null)
            {
                cached.ItemRef = item;
                // A FullPath filled in here also changes how OnObvaVoItemDelete matches this
                // entry, since PathOf prefers it over the path built from parent names.
                if (string.IsNullOrEmpty(cached.FullPath))
                {
                    cached.FullPath = item.FullPath();
                }
            }

            return item;
        }

        private void LoadFromFilesystem(string jobPath)
        {
            // Every .xml file at any depth is taken, not only Data.xml, and each path is
            // normalized here so the index keys agree with NormalizePath lookups.
            var filePaths = Directory
                .EnumerateFiles(jobPath, "*.xml", SearchOption.AllDirectories)
                .Select(NormalizePath)
                .ToList();

            // Leaves one core free but always uses at least one worker: 8 processors give 7
            // threads, and 1 processor gives 1.
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
            };

            Parallel.ForEach(filePaths, parallelOptions, filePath =>
            {
                // Each file is parsed on its own, and any exception drops just that file, so one
                // bad file never stops the load.
                try
                {
                    CachedItem? cachedItem = LoadCachedItemFromXml(filePath);
                    if (cachedItem != null)
                    {
                        // If two files carry the same GUID, whichever thread writes last keeps the
                        // _items slot, while both paths stay in _pathIndex.
                        _items[cachedItem.Guid] = cachedItem;
                        _pathIndex[NormalizePath(cachedItem.DataXMLPath)] = cachedItem;
                    }
                }
                catch (System.Xml.XmlException)
                {
                    // Skip malformed XML files
                }
                catch (IOException)
                {
                    // Skip files that can't be read
                }
                catch (UnauthorizedAccessException)
                {
                    // Skip inaccessible files
                }
                catch (Exception)
                {
                    // Unknown error; don't cache this item
                }
            });

            // Runs after the parallel loop, because finding a parent needs every loaded entry to
            // be in place.
            SetParentGuids();
        }

        private static CachedItem? LoadCachedItemFromXml(string filePath)
        {
            // XmlException and IO errors thrown here are caught per file in LoadFromFilesystem.
            var document = XDocument.Load(filePath);
            var xmlItem = new ObvaVoXmlItem(document);
            string guid = xmlItem.ItemGuid;
            // A file whose root has no GUID attribute, or an empty one, is not cached.
            if (string.IsNullOrEmpty(guid))
            {
                return null;
            }

            var properties = xmlItem.GetAllProperties();
            string classAttr = xmlItem.ItemClass;

            // The class comparison is exact and case-sensitive.
            if (classAttr == "Page")
            {
                string? imagePath = ResolveImagePath(filePath, properties);
                properties["ImagePath"] = imagePath ?? string.Empty;
            }

            return new CachedItem
            {
                Guid = guid,
                Name = xmlItem.ItemName,
                FullPath = string.Empty,
                ItemType = properties.TryGetValue("Type", out string? type) ? type ?? string.Empty : string.Empty,
                ItemClass = classAttr,
                ParentGuid = string.Empty,
                DataXMLPath = filePath,
                Properties = properties,
                ItemRef = null
            };
        }

        private static string? ResolveImagePath(string xmlFilePath, Dictionary<string, string> properties)
        {
            // A missing or blank image GUID, or a missing or blank Type, yields an empty path
            // rather than null.
            if (!properties.TryGetValue("Image@GUID", out var imageName) || string.IsNullOrWhiteSpace(imageName))
            {
                return string.Empty;
            }

            if (!properties.TryGetValue("Type", out var pageType) || string.IsNullOrWhiteSpace(pageType))
            {
                return string.Empty;
            }

            // Drops a trailing " Page" (5 characters) and uses the rest, lower-cased and dotted,
            // as the extension. For example, Type "PNG Page" with Image@GUID "abc" looks for
            // abc.png next to the XML file.
            string type = pageType.EndsWith(" Page", StringComparison.OrdinalIgnoreCase)
                ? pageType[..^5]
                : pageType;
            var extension = type.Trim().ToLowerInvariant();
            if (!extension.StartsWith('.'))
            {
                extension = "." + extension;
            }

            var filePath = Path.Combine(Path.GetDirectoryName(xmlFilePath) ?? string.Empty, imageName + extension);
            // Only an image file that exists is returned; otherwise the entry gets an empty
            // string.
            return File.Exists(filePath) ? filePath : string.Empty;
        }

        private void SetParentGuids()
        {
            // Maps each normalized XML path to its GUID so that parents are found without
            // rescanning the entries.
            var pathLookup = _items.Values
                .ToDictionary(item => NormalizePath(item.DataXMLPath), item => item.Guid, StringComparer.OrdinalIgnoreCase);

            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount - 1)
            };

            Parallel.ForEach(_items.Values, parallelOptions, cached =>
            {
                // The parent is the Data.xml one folder up. For C:\Job\Pages\A1\Data.xml the
                // lookup key is C:\Job\Pages\Data.xml, so a file with any other name can have a
                // parent but cannot be one.
                string ownDir = Path.GetDirectoryName(cached.DataXMLPath) ?? string.Empty;
                var parentDir = Directory.GetParent(ownDir);
                // A file directly under a drive root has no parent folder and gets an empty
                // ParentGuid.
                if (parentDir != null)
                {
                    string parentDataPath = NormalizePath(Path.Combine(parentDir.FullName, "Data.xml"));
                    // Each thread writes only its own entry's field and reads only the prebuilt
                    // lookup, so the writes never overlap.
                    cached.ParentGuid = pathLookup.TryGetValue(parentDataPath, out var parentGuid) ? parentGuid : string.Empty;
                }
                else
                {
                    cached.ParentGuid = string.Empty;
                }
            });
        }

        private static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            try
            {
                // FileInfo.FullName makes the path absolute and folds "." and ".." segments, so
                // C:\Job\.\A\..\Data.xml becomes C:\Job\Data.xml. A path that FileInfo rejects is
                // returned unchanged.
                return new FileInfo(path).FullName;
            }
            catch
            {
                return path;
            }
        }

        private void HookEvents()
        {
            if (_eventsHooked)
            {
                return;
            }

            _obvaVo.OnItemChange += OnObvaVoItemChange;
            _obvaVo.OnNewItem += OnObvaVoNewItem;
            _obvaVo.OnItemDelete += OnObvaVoItemDelete;
            // OnJobClose clears the cache, and clearing also removes all four subscriptions.
            _obvaVo.OnJobClose += OnObvaVoJobClose;
            _eventsHooked = true;
        }

        private void UnhookEvents()
        {
            if (!_eventsHooked)
            {
                return;
            }

            _obvaVo.OnItemChange -= OnObvaVoItemChange;
            _obvaVo.OnNewItem -= OnObvaVoNewItem;
            _obvaVo.OnItemDelete -= OnObvaVoItemDelete;
            _obvaVo.OnJobClose -= OnObvaVoJobClose;
            _eventsHooked = false;
        }

        private void OnObvaVoItemChange(object? sender, ItemEventArgs e)
        {
            try
            {
                // The live item is looked up by the event's path; if it cannot be found, the event
                // is dropped.
                var item = _obvaVo.GetItem(e.ItemPath);
                if (item == null)
                {
                    return;
                }

                string itemGuid = item.Guid;

                // Changes caused by UpdateProperty are skipped here, because that method updates
                // the entry itself.
                if (_suppressedGuids.ContainsKey(itemGuid))
                {
                    return;
                }

                if (_items.TryGetValue(itemGuid, out var existing))
                {
                    existing.Name = item.Name;
                    existing.FullPath = item.FullPath();
                    existing.ItemType = item.ItemType;
                    existing.ItemClass = item.ItemClass;
                    existing.ItemRef = item;
                    // Properties are rebuilt from the live item, so ones deleted in the
                    // application also disappear here. The entries the file load adds (a
                    // property's "@GUID", a page's ImagePath) are rebuilt from the live values too.
                    var guidNames = existing.Properties.Keys
                        .Where(key => key.EndsWith("@GUID", StringComparison.OrdinalIgnoreCase))
                        .Select(key => key[..^5])
                        .ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // The GUID-bearing names must be collected before this Clear, because the old
                    // keys are the only record of which properties had one. For example,
                    // "Image@GUID" yields "Image".
                    existing.Properties.Clear();

                    int count = item.PropertyCount();
                    for (int i = 0; i < count; i++)
                    {
                        var propertyObj = item.PropertyItem(i);
                        if (propertyObj != null && !string.IsNullOrEmpty(propertyObj.Name))
                        {
                            existing.Properties[propertyObj.Name] = propertyObj.ResultAsString;
                            if (guidNames.Contains(propertyObj.Name) && !string.IsNullOrEmpty(propertyObj.Guid))
                            {
                                existing.Properties[propertyObj.Name + "@GUID"] = propertyObj.Guid;
                            }
                        }
                    }

                    // ImagePath is recomputed after the rebuild because it reads the fresh Type
                    // and Image@GUID entries. Entries without a DataXMLPath get no ImagePath.
                    if (existing.ItemClass == "Page" && !string.IsNullOrEmpty(existing.DataXMLPath))
                    {
                        existing.Properties["ImagePath"] = ResolveImagePath(existing.DataXMLPath, existing.Properties) ?? string.Empty;
                    }

                    ItemChanged?.Invoke(this, new CacheItemEventArgs(itemGuid, e.ItemPath, existing));
                }
                else
                {
                    // A GUID that is not yet cached is treated as an addition and raises
                    // ItemAdded, not ItemChanged.
                    var cached = CreateCachedItemFromCom(item);
                    _items[cached.Guid] = cached;
                    // Entries built from live objects have no DataXMLPath, so this index step is
                    // skipped for them.
                    if (!string.IsNullOrEmpty(cached.DataXMLPath))
                    {
                        _pathIndex[NormalizePath(cached.DataXMLPath)] = cached;
                    }

                    ItemAdded?.Invoke(this, new CacheItemEventArgs(cached.Guid, e.ItemPath, cached));
                }
            }
            catch (Exception)
            {
                // COM event on RCW; don't crash if item lookup fails
            }
        }

        private void OnObvaVoNewItem(object? sender, ItemEventArgs e)
        {
            try
            {
                var item = _obvaVo.GetItem(e.ItemPath);
                if (item == null)
                {
                    return;
                }

                var cached = CreateCachedItemFromCom(item);
                // The indexer replaces any entry already cached under the same GUID.
                _items[cached.Guid] = cached;
                if (!string.IsNullOrEmpty(cached.DataXMLPath))
                {
                    _pathIndex[NormalizePath(cached.DataXMLPath)] = cached;
                }

                ItemAdded?.Invoke(this, new CacheItemEventArgs(cached.Guid, e.ItemPath, cached));
            }
            catch (Exception)
            {
                // COM event on RCW; don't crash if item lookup fails
            }
        }

        private void OnObvaVoItemDelete(object? sender, ItemEventArgs e)
        {
            try
            {
                CachedItem? match = null;
                string? guidMatch = null;

                // Matching is by FullPath; a file-loaded item that was never resolved or changed
                // has none yet, so its path is built from the cached names up its parents.
                foreach (var pair in _items)
                {
                    // A linear scan over all entries that recomputes PathOf for each one. The
                    // first case-insensitive match is removed, and no event fires when nothing
                    // matches.
                    if (string.Equals(PathOf(pair.Value), e.ItemPath, StringComparison.OrdinalIgnoreCase))
                    {
                        match = pair.Value;
                        guidMatch = pair.Key;
                        break;
                    }
                }

                if (match != null && guidMatch != null)
                {
                    _items.TryRemove(guidMatch, out _);
                    if (!string.IsNullOrEmpty(match.DataXMLPath))
                    {
                        _pathIndex.TryRemove(NormalizePath(match.DataXMLPath), out _);
                    }

                    // ItemRef is cleared before ItemRemoved is raised, so handlers receive the
                    // entry without its live object.
                    match.ItemRef = null;
                    ItemRemoved?.Invoke(this, new CacheItemEventArgs(guidMatch, e.ItemPath, match));
                }
            }
            catch (Exception)
            {
                // COM event on RCW; don't crash if item lookup fails
            }
        }

        /// <summary>
        /// The item's FullPath, or for one without it the names from the top cached item down,
        /// joined with backslashes as the application's paths are ("Job\Pages\A1.01").
        /// </summary>
        private string PathOf(CachedItem item) =>
            !string.IsNullOrEmpty(item.FullPath) ? item.FullPath
            : _items.TryGetValue(item.ParentGuid, out var parent) ? PathOf(parent) + "\\" + item.Name
            : item.Name;

        private void OnObvaVoJobClose(object? sender, EventArgs e)
        {
            // Because Clear also unhooks the events, the cache stays empty until Initialize runs
            // again.
            Clear();
        }

        private static CachedItem CreateCachedItemFromCom(IItem item)
        {
            var parentItem = item.ParentItem();

            // Unlike file-loaded entries, these have no DataXMLPath, no "@GUID" keys and no
            // ImagePath. Their property values are the current results read as strings.
            var cached = new CachedItem
            {
                Guid = item.Guid,
                Name = item.Name,
                FullPath = item.FullPath(),
                ItemType = item.ItemType,
                ItemClass = item.ItemClass,
                ParentGuid = parentItem?.Guid ?? string.Empty,
                ItemRef = item
            };

            int count = item.PropertyCount();
            for (int i = 0; i < count; i++)
            {
                var propertyObj = item.PropertyItem(i);
                if (propertyObj != null && !string.IsNullOrEmpty(propertyObj.Name))
                {
                    cached.Properties[propertyObj.Name] = propertyObj.ResultAsString;
                }
            }

            return cached;
        }

        public void Dispose()
        {
            // Repeat calls do nothing. The first call unhooks the application events through
            // Clear, which also raises CacheCleared.
            if (_disposed)
            {
                return;
            }

            Clear();
            _disposed = true;
        }
    }

    /// <summary>
    /// Reads one item file: the root element's Class, Name and GUID attributes, plus the Property
    /// elements under a Properties child. A missing attribute or element reads as an empty string.
    /// </summary>
    internal class ObvaVoXmlItem
    {
        private readonly XElement _root;
        private readonly XElement? _properties;

        public ObvaVoXmlItem(XDocument document)
        {
            // A document with no root element throws here, and the general catch in
            // LoadFromFilesystem absorbs it.
            _root = document.Root ?? throw new InvalidOperationException("XML document has no root element");
            _properties = _root.Element("Properties");
        }

        public string ItemClass => _root.Attribute("Class")?.Value ?? string.Empty;

        public string ItemName => _root.Attribute("Name")?.Value ?? string.Empty;

        public string ItemGuid => _root.Attribute("GUID")?.Value ?? string.Empty;

        public string GetPropertyValue(string propertyName)
        {
            if (_properties == null)
            {
                return string.Empty;
            }

            // Names are compared here ordinally and case-sensitively, and the first match wins,
            // unlike the case-insensitive dictionary that GetAllProperties returns.
            return _properties.Elements("Property")
                .FirstOrDefault(p => p.Attribute("Name")?.Value == propertyName)?.Value ?? string.Empty;
        }

        public string GetPropertyGuid(string propertyName)
        {
            return GetPropertyAttribute(propertyName, "GUID");
        }

        public string GetPropertyAttribute(string propertyName, string attributeName)
        {
            if (_properties == null)
            {
                return string.Empty;
            }

            return _properties.Elements("Property")
                .FirstOrDefault(p => p.Attribute("Name")?.Value == propertyName)?.Attribute(attributeName)?.Value ?? string.Empty;
        }

        public Dictionary<string, string> GetAllProperties()
        {
            if (_properties == null)
            {
                return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in _properties.Elements("Property"))
            {
                string? name = element.Attribute("Name")?.Value;
                if (!string.IsNullOrEmpty(name))
                {
                    // Element.Value is the element's concatenated text. When names repeat
                    // (compared case-insensitively), the last one wins.
                    result[name] = element.Value;
                    string? guid = element.Attribute("GUID")?.Value;
                    if (!string.IsNullOrEmpty(guid))
                    {
                        // A GUID attribute is kept under an extra key, so Name="Image" with
                        // GUID="x1" also adds Image@GUID = x1.
                        result[name + "@GUID"] = guid;
                    }
                }
            }

            return result;
        }
    }
}
