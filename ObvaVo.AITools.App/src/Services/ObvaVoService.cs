using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using ObvaVo.AITools.App.Helpers;
using ObvaVo.AITools.App.Models;
using ObvaVo.AITools.App.Services.Interfaces;
using ObvaVo.API;
using ObvaVo.API.Implementation;
using ObvaVo.API.Interfaces;
using BelveRia.SDK.Models.Common;

namespace ObvaVo.AITools.App.Services;

public class ObvaVoService : IObvaVoService
{
    private IObvaVo _obvaVo;
    private readonly ILogger<ObvaVoService> _logger;
    private IItem _settings;
    private bool _drawCrossHairsInitialState;

    /// <summary>
    /// Captured on first colorize so restoration writes back the value we found.
    /// </summary>
    private int? _originalMarkupColor;

    // ObvaVo user-setting keys holding the Reassign Takeoff copy options, persisted across restarts.
    private const string ReassignDeleteOriginalSetting = "Boost.ReassignTakeoff.DeleteOriginalItem";
    private const string ReassignOnlySelectedSetting = "Boost.ReassignTakeoff.OnlySelectedSections";

    /// <summary>
    /// Cached resolved ObvaVo viewer window handle. <c>IntPtr.Zero</c> until first resolved.
    /// </summary>
    private IntPtr _resolvedWindowHandle;

    /// <summary>
    /// Cached resolved ObvaVo page-viewer dock handle. <c>IntPtr.Zero</c> until first resolved;
    /// cleared when the connection is re-established.
    /// </summary>
    private IntPtr _pageDockHandle;

    // Name of the Bookmark property holding the ';'-joined guids of AutoLink highlighters
    // hosted on a bookmark.
    private const string AutoLinkHighlightersProp = "AutoLinkHighlighters";

    // Item name for ObvaVo highlighters created by the per-sheet AutoLink Symbol.
    private const string AutoLinkSymbolHighlighterName = "AutoLink Symbol";
    private static readonly Lazy<ObvaVoXmlReflection> XmlReflection = new(ObvaVoXmlReflection.Create);

    // PropertyObjectWrapper wraps the raw COM object in a private `_comObject` field.
    // Reflect once to fish the raw pointer out for late-bound SimpleList access.
    private static readonly FieldInfo? _propComObjectField = typeof(IPropertyObject).Assembly
        .GetType("ObvaVo.API.Implementation.PropertyObjectWrapper")
        ?.GetField("_comObject", BindingFlags.NonPublic | BindingFlags.Instance);

    // Raw COM application object behind the ObvaVo.API wrapper, cached after the first reflection.
    private object? _rawCom;

    // Same pointer, used for late-bound dynamic COM calls.
    private object? _dynCom;

    // Initial cursor state, captured on connect for restore
    private bool _cursorInitialState = true;

    // Per-page caches for dimension and guid lookups made while creating sections.
    // Cleared via InvalidatePageCaches.
    private readonly Dictionary<string, (int Width, int Height)> _pageDimensionCache = new();
    private readonly Dictionary<string, string> _pageGuidCache = new();

    public ObvaVoService(ILogger<ObvaVoService>? logger = null)
    {
        _obvaVo = null;
        _settings = null;
        _logger = logger ?? NullLogger<ObvaVoService>.Instance;
        Connect();
    }

    /// <summary>
    /// Test-only constructor that accepts a fake IObvaVo proxy and skips the real COM connection.
    /// Leaves <c>_settings = null</c>.
    /// </summary>
    internal ObvaVoService(IObvaVo obvaVo, ILogger<ObvaVoService>? logger = null)
    {
        _obvaVo = obvaVo;
        _settings = null!;
        _logger = logger ?? NullLogger<ObvaVoService>.Instance;
        // No Connect() — caller-supplied proxy is already wired.
    }

    private void Connect()
    {
        try
        {
            _obvaVo = new ObvaVoApplication((Action<string>?)null, true);
            _settings = _obvaVo.GetItem("Settings") ?? throw new InvalidOperationException("Unable to access ObvaVo settings.");
            // The cursor state is captured on every connect, so a reconnect records whatever state
            // ObvaVo has at that moment.
            SetInitalCursorState();

            // A new connection means a new ObvaVo instance; force re-resolution of cached handles
            // and of the raw COM object behind the new wrapper.
            _resolvedWindowHandle = IntPtr.Zero;
            _pageDockHandle = IntPtr.Zero;
            _rawCom = null;
            _dynCom = null;
        }
        catch (Exception ex)
        {
            throw WrapAndLogConnectFailure(ex, _logger);
        }
    }

    /// <summary>
    /// Logs a COM-activation failure (with HResult when available) and returns the wrapped
    /// <see cref="InvalidOperationException"/> that <see cref="Connect"/> throws.
    /// </summary>
    internal static InvalidOperationException WrapAndLogConnectFailure(Exception ex, ILogger logger)
    {
        if (ex is COMException comEx)
        {
            logger.LogError(ex, "ObvaVo COM activation failed (HResult=0x{HResult:X8})", comEx.HResult);
        }
        else
        {
            logger.LogError(ex, "ObvaVo COM activation failed");
        }

        return new InvalidOperationException(
            "Unable to connect to ObvaVo. Please ensure ObvaVo is installed and running.", ex);
    }

    /// <summary>
    /// Cheap liveness probe for the cached COM proxy; any failure counts as unhealthy.
    /// </summary>
    public bool IsComHealthy()
    {
        try
        {
            // Reading the version makes a round-trip to ObvaVo. Any exception, including a dead
            // RPC server, counts as unhealthy.
            _ = _obvaVo.CurrentVersion;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Re-attempts COM activation against a running ObvaVo instance.
    /// Returns <c>false</c> if ObvaVo is still gone; <c>true</c> if the new
    /// connection came back healthy.
    /// </summary>
    public bool TryReconnect()
    {
        try
        {
            Connect();
            // Connect succeeding does not prove the proxy answers, so a version read confirms it.
            return IsComHealthy();
        }
        catch
        {
            return false;
        }
    }

    public string? ObvaVoEdition => _obvaVo.Edition;
    public string ObvaVoVersion => _obvaVo.CurrentVersion;

    /// <summary>
    /// The false argument makes this check silent. PromptActivation passes true for the same check.
    /// </summary>
    public bool IsActivated => _obvaVo.IsUnlocked("Professional", 11, 0, false);

    public bool PromptActivation() => _obvaVo.IsUnlocked("Professional", 11, 0, true);

    public EncryptedActivationCredentials? GetEncryptedActivationCredentials()
    {
        try
        {
            var encryptedCustomer = InvokeComMethod("GetEncryptedCustomerForActivation") as string;
            var encryptedPin = InvokeComMethod("GetEncryptedPinForActivation") as string;

            // Both encrypted values are required; if either is missing, no credentials are
            // returned.
            if (string.IsNullOrEmpty(encryptedCustomer) || string.IsNullOrEmpty(encryptedPin))
            {
                return null;
            }

            return new EncryptedActivationCredentials(
                encryptedCustomer,
                encryptedPin,
                ObvaVoVersion,
                ObvaVoEdition);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetEncryptedActivationCredentials COM call failed");
            return null;
        }
    }

    /// <summary>
    /// Hides the ObvaVo full-screen cursor and disables crosshairs for clean overlay mode.
    /// </summary>
    public void HideFullScreenCursor()
    {
        _settings.SetPropertyFormula("FullScreenCursor", "False");
        _settings.SetPropertyFormula("Draw CrossHairs Cursor", "False");
    }

    /// <summary>
    /// Restores the cursor state captured when connecting.
    /// </summary>
    public void RestoreCursorState()
    {
        // Values are written back as "True" or "False" strings from bool.ToString.
        _settings.SetPropertyFormula("FullScreenCursor", _cursorInitialState.ToString());
        _settings.SetPropertyFormula("Draw CrossHairs Cursor", _drawCrossHairsInitialState.ToString());
    }

    /// <summary>
    /// Sets the Delphi-encoded color value on ObvaVo's default markup color
    /// user setting, remembering the original value on first call.
    /// </summary>
    public void SetDefaultMarkupColor(int delphiColor)
    {
        // The ??= assignment captures the original only on the first call. Repeated colourising
        // keeps the value the user had, not the previous override.
        _originalMarkupColor ??= _settings.GetPropertyResultAsInteger("DEFAULT_MARKUP_COLOR");
        _settings.SetPropertyFormula("DEFAULT_MARKUP_COLOR", delphiColor.ToString());
    }

    /// <summary>
    /// Restores the markup color captured at the first <see cref="SetDefaultMarkupColor"/>
    /// call. Subsequent calls no-op once the original has been consumed.
    /// </summary>
    public void RestoreDefaultMarkupColor()
    {
        if (_originalMarkupColor is { } original)
        {
            _settings.SetPropertyFormula("DEFAULT_MARKUP_COLOR", original.ToString());
            // The field is cleared after restoring, so a second restore is a no-op and a later
            // SetDefaultMarkupColor captures a fresh original.
            _originalMarkupColor = null;
        }
    }

    /// <summary>
    /// Reads the Reassign Belveria's persistent copy-option preferences.
    /// Missing or unparseable settings default to deleteOriginal = <c>true</c>, onlySelected = <c>false</c>.
    /// </summary>
    public (bool DeleteOriginalItem, bool OnlySelectedSections) GetReassignTakeoffPreferences()
    {
        // The default is to delete the original item and to copy all sections, not only the
        // selected ones.
        var deleteOriginal = ReadBoolSettingOrDefault(ReassignDeleteOriginalSetting, defaultValue: true);
        var onlySelected = ReadBoolSettingOrDefault(ReassignOnlySelectedSetting, defaultValue: false);
        return (deleteOriginal, onlySelected);
    }

    /// <summary>
    /// Persists the user's Reassign Takeoff copy-option choice. Failures are logged and swallowed
    /// so the boost flow is not blocked.
    /// </summary>
    public void SetReassignTakeoffPreferences(bool deleteOriginalItem, bool onlySelectedSections)
    {
        try
        {
            // Both values are written as "True" or "False", which ReadBoolSettingOrDefault parses
            // back.
            _settings.SetPropertyFormula(ReassignDeleteOriginalSetting, deleteOriginalItem.ToString());
            _settings.SetPropertyFormula(ReassignOnlySelectedSetting, onlySelectedSections.ToString());
        }
        catch (Exception ex)
        {
            _logger.LogWarning(
                ex,
                "Failed to persist Reassign Takeoff preferences (deleteOriginal={DeleteOriginal}, onlySelected={OnlySelected}) — preferences will reset on next invocation",
                deleteOriginalItem, onlySelectedSections);
        }
    }

    /// <summary>
    /// Reads a "True" / "False" / "1" / "0" setting, returning <paramref name="defaultValue"/>
    /// when the property is missing, empty, or unparseable.
    /// </summary>
    private bool ReadBoolSettingOrDefault(string name, bool defaultValue)
    {
        try
        {
            var raw = _settings.GetPropertyFormula(name);
            if (string.IsNullOrEmpty(raw))
            {
                return defaultValue;
            }

            // bool.TryParse handles case-insensitive "true" / "false".
            if (bool.TryParse(raw, out var parsed))
            {
                return parsed;
            }

            // "1" and "0" are accepted in addition to the case-insensitive true or false.
            if (raw == "1")
            {
                return true;
            }

            if (raw == "0")
            {
                return false;
            }

            return defaultValue;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to read ObvaVo Setting {Name} — falling back to default {Default}",
                name, defaultValue);
            return defaultValue;
        }
    }

    private void SetInitalCursorState()
    {
        _cursorInitialState = _settings.GetPropertyResultAsBoolean("FullScreenCursor");
        _drawCrossHairsInitialState = _settings.GetPropertyResultAsBoolean("Draw CrossHairs Cursor");
    }
    public IntPtr WindowHandle => _obvaVo.Handle;

    /// <summary>
    /// Parent handle of ObvaVo's page viewer, which the assistant window docks beside.
    /// Lazily resolved and cached (see <see cref="ObvaVoWindowHelper.ResolvePageDock"/>).
    /// </summary>
    public IntPtr PageDockHandle
    {
        get
        {
            // The cached handle is passed back in, so the helper can reuse it or resolve it
            // afresh.
            _pageDockHandle = ObvaVoWindowHelper.ResolvePageDock(_pageDockHandle, ResolvedWindowHandle);
            return _pageDockHandle;
        }
    }

    /// <summary>
    /// ObvaVo window handle translated by <see cref="WindowHandleResolver"/>; resolved lazily and cached.
    /// </summary>
    public IntPtr ResolvedWindowHandle
    {
        get
        {
            // IntPtr.Zero means unresolved, so a resolver that returns zero is retried on every
            // read.
            if (_resolvedWindowHandle == IntPtr.Zero)
            {
                _resolvedWindowHandle = WindowHandleResolver.Resolve(_obvaVo.Handle);
            }
            return _resolvedWindowHandle;
        }
        set => _resolvedWindowHandle = value;
    }

    public void BeginUpdate() => _obvaVo.BeginUpdate();
    public void EndUpdate() => _obvaVo.EndUpdate();
    public void BeginFormulaUpdate() => _obvaVo.BeginFormulaUpdate();
    public void EndFormulaUpdate() => _obvaVo.EndFormulaUpdate();

    public void StartChangeGroup(string groupName)
    {
        try
        {
            // Change-group and post calls are late-bound on the raw COM object. Failures are
            // ignored so that the edit itself still goes ahead.
            InvokeComMethod("NewChangeGroup", groupName);
        }
        catch { /* best effort */ }
    }

    public void PostChanges()
    {
        try
        {
            InvokeComMethod("PostChanges");
        }
        catch { /* best effort */ }
    }

    public string? CurrentPageFilePath
    {
        get
        {
            var page = _obvaVo.SelectedPage() ?? throw new InvalidOperationException("No page is currently selected in ObvaVo.");
            var pageGuid = page.Guid;

            // 1. The page's own ImagePath property.
            try
            {
                var direct = page.GetPropertyResultAsString("ImagePath");
                if (!string.IsNullOrEmpty(direct) && File.Exists(direct))
                {
                    return direct;
                }
            }
            catch (Exception)
            {
            }

            // 2. Resolve the path from the page's Image property and Type extension.
            try
            {
                var resolved = LoadImagePath(page);
                if (!string.IsNullOrEmpty(resolved) && File.Exists(resolved))
                {
                    return resolved;
                }
            }
            catch (Exception)
            {
            }

            // 3. The image path read from the job's Data.xml records.
            var xmlPath = LoadJobPages().FirstOrDefault(p =>
                string.Equals(p.Guid, pageGuid, StringComparison.OrdinalIgnoreCase))?.ImagePath;
            if (xmlPath != null && File.Exists(xmlPath))
            {
                return xmlPath;
            }

            return null;
        }
    }

    public string? CurrentJobId
    {
        get
        {
            if (!_obvaVo.IsJobOpen)
            {
                return null;
            }

            return _obvaVo.GetItem("Job")?.Guid;
        }
    }

    public string? CurrentPageId => _obvaVo.SelectedPage()?.Guid;

    public string? CurrentJobFolder => GetJobFolderFromCom();

    public int CurrentPagePdfPageIndex
    {
        get
        {
            var pageId = CurrentPageId;
            return pageId != null ? GetPdfPageIndex(pageId) : 0;
        }
    }

    /// <summary>
    /// Reads the page's "Page #" property; 0 when missing or unparseable.
    /// </summary>
    public int GetPdfPageIndex(string pageGuid)
    {
        // A missing page, a blank value or a non-numeric value all give 0.
        return int.TryParse(_obvaVo.GetItem(pageGuid)?.GetPropertyResultAsString("Page #"), out var index)
            ? index
            : 0;
    }

    /// <summary>
    /// Resolves the image path for <paramref name="page"/>. For multipage children the Image
    /// property and document Type live on the parent item. The resolved formula is written back
    /// to the item's <c>ImagePath</c> property. Returns an empty string when no Image property exists.
    /// </summary>
    private string? LoadImagePath(IItem page)
    {
        // A non-empty "Page #" marks a page that is one page of a multi-page document. Its Image
        // and Type live on the parent item.
        var isMultipage = !string.IsNullOrEmpty(page.GetPropertyResultAsString("Page #"));
        IItem imageOwner;
        if (isMultipage)
        {
            imageOwner = page.ParentItem() ?? throw new InvalidOperationException("Multipage child page has no parent item");
        }
        else
        {
            imageOwner = page;
        }

        var typeStr = imageOwner.GetPropertyResultAsString("Type");
        if (string.IsNullOrWhiteSpace(typeStr))
        {
            throw new InvalidOperationException("Page Type property is not set or is empty");
        }

        // Only the leading token of Type is used as the extension, lowercased and given a dot. For
        // example, "PDF #2" gives ".pdf".
        var typeParts = typeStr.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (typeParts.Length == 0)
        {
            throw new InvalidOperationException("Invalid Type property format: '" + typeStr + "'");
        }

        var extension = typeParts[0].Trim().ToLowerInvariant();
        if (!extension.StartsWith('.'))
        {
            extension = "." + extension;
        }

        var imageProperty = imageOwner.GetProperty("Image");
        if (imageProperty == null)
        {
            return string.Empty;
        }

        // The image file is named after the Image property's GUID plus that extension.
        var imagePath = imageProperty.Guid + extension;

        var cacheOnto = isMultipage ? imageOwner : page;
        // The formula is written to the parent for multipage children, so every page of one
        // document shares a single ImagePath. Reading it back yields the folder-resolved path.
        cacheOnto.SetPropertyFormula("ImagePath", "[!FolderLocation]\\" + imagePath);
        var resolved = cacheOnto.GetPropertyResultAsString("ImagePath");
        if (string.IsNullOrWhiteSpace(resolved))
        {
            throw new InvalidOperationException("Failed to resolve ImagePath property after setting formula");
        }
        return resolved;
    }

    public string CreateTakeoffItem(string jobId, string name, string type, params string[] folderPath)
    {
        IItem? job = null;
        IItem? subfolder = null;
        IItem? item = null;

        try
        {
            job = _obvaVo.GetItem(jobId);
            if (job is null)
            {
                throw new InvalidOperationException($"Job with ID '{jobId}' not found in ObvaVo.");
            }

            // The Takeoff folder and every folder on folderPath are created when missing. An
            // existing item with the same name is returned instead of creating a duplicate,
            // whatever its type.
            subfolder = job.GetItem("Takeoff") ?? job.NewItem("Folder", "Takeoff");
            if (subfolder is null)
            {
                throw new InvalidOperationException($"Failed to get or create Takeoff folder in job '{jobId}'.");
            }

            foreach (var folderName in folderPath)
            {
                var next = subfolder.GetItem(folderName);
                if (next is null)
                {
                    next = subfolder.NewItem("Folder", folderName)
                           ?? throw new InvalidOperationException($"Failed to get or create '{folderName}' folder in job '{jobId}'.");
                }

                // Each folder level is released as soon as the walk moves past it. The finally
                // block releases only the last one.
                TryReleaseComObject(subfolder);
                subfolder = next;
            }

            item = subfolder.GetItem(name) ?? subfolder.NewItem(type, name);
            if (item is null)
            {
                throw new InvalidOperationException($"Failed to create new takeoff item of type '{type}' with name '{name}' in job '{jobId}'.");
            }

            return item.GUID();
        }
        finally
        {
            TryReleaseComObject(item);
            TryReleaseComObject(subfolder);
            TryReleaseComObject(job);
        }
    }

    public string CreateTakeoffSection(string takeoffItemId, string pageId, List<Vector> points, int pageWidth, int pageHeight, List<double>? rotations = null)
    {
        IItem? takeoffItem = null;
        IItem? sectionItem = null;

        try
        {
            takeoffItem = _obvaVo.GetItem(takeoffItemId);
            if (takeoffItem is null)
            {
                throw new InvalidOperationException($"Takeoff item with ID '{takeoffItemId}' not found in ObvaVo.");
            }

            // Derive the section typename from the parent takeoff item's ItemType.
            var parentItemType = takeoffItem.ItemType;
            if (string.IsNullOrWhiteSpace(parentItemType))
            {
                throw new InvalidOperationException(
                    $"Takeoff item '{takeoffItemId}' has no ItemType; cannot determine section class.");
            }
            var sectionType = ResolveSectionTypeForParent(parentItemType);

            sectionItem = takeoffItem.NewItem(sectionType, string.Empty);
            if (sectionItem is null)
            {
                throw new InvalidOperationException($"Failed to create new '{sectionType}' in takeoff item '{takeoffItemId}' for page '{pageId}'.");
            }

            // The section stays hidden until its geometry and page are set. ShowSections reveals
            // it later.
            sectionItem.SetPropertyFormula("Visible", "False");

            // Dimensions are cached per page ID on first use, including any fallback. Later calls
            // ignore their own fallback until InvalidatePageCaches runs.
            var (effectiveWidth, effectiveHeight) = ResolvePageDimensionsCached(pageId, pageWidth, pageHeight);

            var resolvedPageGuid = ResolvePageGuidCached(pageId);

            var digData = BuildDigitizerDataXml(points, effectiveWidth, effectiveHeight, rotations);
            sectionItem.SetPropertyFormula("DigitizerData", digData);
            sectionItem.SetPropertyFormula("PageGuid", resolvedPageGuid);

            return sectionItem.GUID();
        }
        finally
        {
            TryReleaseComObject(sectionItem);
            TryReleaseComObject(takeoffItem);
        }
    }

    public string CreateBackoutSection(string parentSectionGuid, string pageId, List<Vector> points, int pageWidth, int pageHeight)
    {
        IItem? parentSection = null;
        IItem? backoutSection = null;

        try
        {
            parentSection = _obvaVo.GetItem(parentSectionGuid);
            if (parentSection is null)
            {
                throw new InvalidOperationException($"Parent section with ID '{parentSectionGuid}' not found in ObvaVo.");
            }

            backoutSection = parentSection.NewItem("Area Subtract Section", "Area Subtract Section");
            if (backoutSection is null)
            {
                throw new InvalidOperationException($"Failed to create backout section under parent section '{parentSectionGuid}'.");
            }

            backoutSection.SetPropertyFormula("Visible", "False");

            var (effectiveWidth, effectiveHeight) = ResolvePageDimensionsCached(pageId, pageWidth, pageHeight);
            var resolvedPageGuid = ResolvePageGuidCached(pageId);
            var digData = BuildDigitizerDataXml(points, effectiveWidth, effectiveHeight);
            backoutSection.SetPropertyFormula("DigitizerData", digData);
            backoutSection.SetPropertyFormula("PageGuid", resolvedPageGuid);

            return backoutSection.GUID();
        }
        finally
        {
            TryReleaseComObject(backoutSection);
            TryReleaseComObject(parentSection);
        }
    }

    /// <summary>
    /// Wall Area items take Linear sections. Every other type appends " Section", so "Area" becomes
    /// "Area Section".
    /// </summary>
    internal static string ResolveSectionTypeForParent(string parentItemType) => parentItemType switch
    {
        "Wall Area" => "Linear Section",
        _           => $"{parentItemType} Section"
    };

    /// <summary>
    /// Resolves the page dimensions that normalized section coordinates are scaled into.
    /// Falls back to the caller's dimensions when the lookup yields nothing usable.
    /// </summary>
    private (int Width, int Height) ResolvePageDimensions(string pageId, int fallbackWidth, int fallbackHeight)
    {
        var dims = GetPageDimensions(pageId);
        // Both dimensions must be positive; otherwise the caller's fallback is used as a whole
        // pair.
        if (dims is { Width: > 0, Height: > 0 })
        {
            return dims.Value;
        }

        return (fallbackWidth, fallbackHeight);
    }

    /// <summary>
    /// Drops the per-page dimension and guid caches.
    /// </summary>
    public void InvalidatePageCaches()
    {
        _pageDimensionCache.Clear();
        _pageGuidCache.Clear();
    }

    internal (int Width, int Height) ResolvePageDimensionsCached(string pageId, int fallbackWidth, int fallbackHeight)
    {
        // The cache is a plain Dictionary and has no locking, so calls must come from one thread.
        if (_pageDimensionCache.TryGetValue(pageId, out var cached))
        {
            return cached;
        }

        var resolved = ResolvePageDimensions(pageId, fallbackWidth, fallbackHeight);
        // A 0x0 result is not cached, so a later caller's own dimensions still count.
        if (resolved.Width > 0 && resolved.Height > 0)
            _pageDimensionCache[pageId] = resolved;
        return resolved;
    }

    private string ResolvePageGuidCached(string pageId)
    {
        if (_pageGuidCache.TryGetValue(pageId, out var cached))
        {
            return cached;
        }

        IItem? pageItem = null;
        try
        {
            pageItem = _obvaVo.GetItem(pageId);
            if (pageItem is null)
            {
                throw new InvalidOperationException($"Page with ID '{pageId}' not found in ObvaVo.");
            }

            var resolvedGuid = pageItem.GUID();
            _pageGuidCache[pageId] = resolvedGuid;
            return resolvedGuid;
        }
        finally
        {
            TryReleaseComObject(pageItem);
        }
    }

    public void ShowSections(IEnumerable<string> sectionGuids)
    {
        foreach (var guid in sectionGuids)
        {
            IItem? item = null;
            try
            {
                item = _obvaVo.GetItem(guid);
                if (item is null)
                {
                    continue;
                }

                item.SetPropertyFormula("Visible", "True");
            }
            finally
            {
                TryReleaseComObject(item);
            }
        }
    }

    internal static string BuildDigitizerDataXml(List<Vector> points, int pageWidth, int pageHeight, List<double>? rotations = null)
    {
        var builder = new StringBuilder();
        builder.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        builder.Append("<Points>");

        for (var i = 0; i < points.Count; i++)
        {
            // Normalized 0..1 points are scaled into page units. For example, (0.5, 0.25) on
            // 2000x1000 becomes X 1000, Y 250. The text is written invariant so that a decimal
            // comma cannot corrupt the XML.
            var point = DenormalizePoint(points[i], pageWidth, pageHeight);
            var pointXText = point.X.ToString(System.Globalization.CultureInfo.InvariantCulture);
            var pointYText = point.Y.ToString(System.Globalization.CultureInfo.InvariantCulture);
            builder.Append($"<Point X=\"{pointXText}\" Y=\"{pointYText}\" PointType=\"Normal\"");
            // A missing or short rotations list simply leaves SymbolRotate off for the remaining
            // points.
            if (rotations != null && i < rotations.Count)
            {
                var rotateText = rotations[i].ToString(System.Globalization.CultureInfo.InvariantCulture);
                builder.Append($" SymbolRotate=\"{rotateText}\"");
            }
            builder.Append("/>");
        }

        builder.Append("</Points>");

        return builder.ToString();
    }

    private static System.Drawing.PointF DenormalizePoint(Vector point, int pageWidth, int pageHeight) => new(
        (float)(point.X * pageWidth),
        (float)(point.Y * pageHeight));

    internal static List<(double X, double Y)> ParseDigitizerDataXml(string? digitizerDataXml)
    {
        var result = new List<(double X, double Y)>();
        if (string.IsNullOrWhiteSpace(digitizerDataXml))
        {
            return result;
        }

        XDocument doc;
        try
        {
            doc = XDocument.Parse(digitizerDataXml);
        }
        catch
        {
            // Malformed XML yields an empty list. Points whose X or Y fails to parse are dropped
            // one by one.
            return result;
        }

        foreach (var pointEl in doc.Root?.Elements("Point") ?? Enumerable.Empty<XElement>())
        {
            var xAttr = pointEl.Attribute("X")?.Value;
            var yAttr = pointEl.Attribute("Y")?.Value;
            if (double.TryParse(xAttr, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var x)
                && double.TryParse(yAttr, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var y))
            {
                result.Add((x, y));
            }
        }

        return result;
    }

    public bool SaveScreenShot(string fileName, bool prompt = false) => _obvaVo.SaveScreenShot(fileName, prompt);

    /// <summary>
    /// Screenshot wrapper that forwards <paramref name="maxPixelDim"/> to ObvaVo's
    /// resize-clamped screenshot helper.
    /// </summary>
    public bool SaveScreenShotEx(string fileName, bool prompt = false, int maxPixelDim = 0)
    {
        return _obvaVo.SaveScreenShotEx(fileName, prompt, maxPixelDim);
    }

    public string? GetPageProperty(string pageGuid, string group, string propertyName)
    {
        var page = _obvaVo.GetItem(pageGuid);
        if (page == null) return null;

        // The property must exist and belong to the requested group.
        var prop = page.GetProperty(propertyName);
        // A property in a different group is treated as absent.
        if (prop == null || prop.Group != group) return null;

        var value = prop.ResultAsString;
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public void SetPageProperty(string pageGuid, string group, string propertyName, string value)
    {
        var page = _obvaVo.GetItem(pageGuid)
                   ?? throw new InvalidOperationException($"Page with GUID '{pageGuid}' not found.");

        // An existing property keeps its own group; the group is applied only to a newly created
        // property.
        if (page.GetProperty(propertyName) is not null)
        {
            page.SetPropertyFormula(propertyName, value);
        }
        else
        {
            var newProp = page.NewProperty(propertyName, value, PropertyTypes.ptString)
                          ?? throw new InvalidOperationException(
                              $"Failed to create property '{propertyName}' on page '{pageGuid}'.");
            newProp.Group = group;
        }
    }

    /// <summary>
    /// Resolve the current job's folder path. First probes a temporary formula property
    /// carrying <c>[!FolderLocation]</c> on the Job item, then falls back to reading the
    /// Job's <c>FolderLocation</c> property directly. Returns null when no job is open or
    /// neither path yields a value.
    /// </summary>
    private string? GetJobFolderFromCom()
    {
        if (!_obvaVo.IsJobOpen)
        {
            return null;
        }

        var jobItem = _obvaVo.GetItem("Job");
        if (jobItem == null)
        {
            return null;
        }

        try
        {
            // A temporary formula property resolves [!FolderLocation] in the job's context. The
            // finally block removes it whether or not the read succeeds, so the job is not left
            // with the probe.
            jobItem.SetPropertyFormula("__AIToolsJobFolderProbe", "[!FolderLocation]");
            var probed = jobItem.GetPropertyResultAsString("__AIToolsJobFolderProbe");
            if (!string.IsNullOrWhiteSpace(probed))
            {
                return probed;
            }
        }
        catch (Exception)
        {
            // Fall back to the FolderLocation property read below.
        }
        finally
        {
            try
            {
                jobItem.DeleteProperty("__AIToolsJobFolderProbe");
            }
            catch
            {
                // Best-effort cleanup of the temporary probe property.
            }
        }

        // Fallback: read the FolderLocation property directly.
        try
        {
            var folder = jobItem.GetPropertyResultAsString("FolderLocation");
            if (!string.IsNullOrWhiteSpace(folder))
            {
                return folder;
            }
        }
        catch (Exception)
        {
        }

        return null;
    }

    public List<PageEntry> LoadJobPages()
    {
        var docFolder = GetJobFolderFromCom();
        if (docFolder == null)
        {
            return [];
        }

        var pagesFolder = Path.Combine(docFolder, "Pages");
        if (!Directory.Exists(pagesFolder))
        {
            return [];
        }

        var metaPaths = Directory.EnumerateFiles(pagesFolder, "Data.xml", SearchOption.AllDirectories).ToList();

        // Parse every Data.xml in parallel, keyed by the folder that holds it.
        var metas = new ConcurrentDictionary<string, ItemMeta>(StringComparer.OrdinalIgnoreCase);

        Parallel.ForEach(metaPaths, path =>
        {
            var meta = TryReadItemMeta(path);
            if (meta is null) return;

            // Entries are keyed by folder without regard to case, because WalkPages looks metas up
            // by directory path.
            metas[Path.GetDirectoryName(path)!] = meta;
        });

        // The COM walk looks metas up by item GUID.
        var metasByGuid = new Dictionary<string, ItemMeta>(StringComparer.OrdinalIgnoreCase);
        foreach (var meta in metas.Values)
        {
            // When GUIDs repeat, the last one processed wins. Parallel.ForEach gives no fixed
            // order for that.
            metasByGuid[meta.Guid] = meta;
        }

        // Prefer ObvaVo's own "Job\Pages" tree; fall back to the local folder walk.
        var comPages = TryEnumeratePagesViaCom(metasByGuid);
        // An empty COM walk is treated like a failed one, so the local folder walk is also used
        // when ObvaVo lists no pages.
        if (comPages != null && comPages.Count > 0)
        {
            return comPages;
        }

        var pages = new List<PageEntry>();
        WalkPages(pagesFolder, metas, pages, ResolveImagePath);
        return pages;
    }

    /// <summary>
    /// Enumerates every Page descendant of ObvaVo's <c>Job\Pages</c> item in tree order.
    /// Returns null if the Pages item can't be reached or the walk throws.
    /// </summary>
    private List<PageEntry>? TryEnumeratePagesViaCom(IReadOnlyDictionary<string, ItemMeta> metasByGuid)
    {
        IItem? pagesFolder = null;
        try
        {
            pagesFolder = _obvaVo.GetItem(@"Job\Pages");
            if (pagesFolder is null)
            {
                return null;
            }

            // Touch a child lookup first so ObvaVo loads the folder's children.
            try
            {
                // Looking up a name that does not exist makes ObvaVo load the folder's children
                // before they are walked.
                pagesFolder.GetItem("__force_load_children__");
            }
            catch
            {
                // Expected — the item doesn't exist.
            }

            var proxy = new ComPageTreeNode(pagesFolder);
            var result = new List<PageEntry>();
            WalkPagesComTree(proxy, metasByGuid, ResolveImagePathForComPage, result);

            return result;
        }
        catch (Exception)
        {
            return null;
        }
        finally
        {
            TryReleaseComObject(pagesFolder);
        }
    }

    /// <summary>
    /// Resolves the image path for a COM-walk page node, using the disk meta when available
    /// and otherwise the live ObvaVo item. Returns <c>null</c> when neither resolves.
    /// </summary>
    private string? ResolveImagePathForComPage(ItemMeta? meta, IItem? liveItem)
    {
        if (meta is not null) return ResolveImagePath(meta);
        if (liveItem is null) return null;
        try
        {
            var live = LoadImagePath(liveItem);
            return string.IsNullOrEmpty(live) ? null : live;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Resolve a page's source image path: the Data.xml <c>ImagePath</c>, then the path derived
    /// from the page's Image property on disk, then a live ObvaVo query.
    /// Returns <c>null</c> if none produces a usable answer.
    /// </summary>
    internal string? ResolveImagePath(ItemMeta meta)
    {
        if (!string.IsNullOrEmpty(meta.ImagePath) && File.Exists(meta.ImagePath))
        {
            return meta.ImagePath;
        }

        if (!string.IsNullOrEmpty(meta.DiskImagePath) && File.Exists(meta.DiskImagePath))
        {
            return meta.DiskImagePath;
        }

        try
        {
            var page = _obvaVo.GetItem(meta.Guid);
            if (page == null) return null;
            var resolved = LoadImagePath(page);
            return string.IsNullOrEmpty(resolved) ? null : resolved;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Depth-first walk over a page tree: every Page node is emitted in child order and
    /// every node with children is descended into.
    /// </summary>
    internal static void WalkPagesComTree(
        IPageTreeNode parent,
        IReadOnlyDictionary<string, ItemMeta> metasByGuid,
        Func<ItemMeta?, IItem?, string?> resolveImagePath,
        List<PageEntry> result)
    {
        var childCount = parent.ChildCount;
        for (var i = 0; i < childCount; i++)
        {
            var node = parent.GetChild(i);
            if (node is null) continue;

            try
            {
                // The class is normalized, so "tpsPage" also counts as a Page.
                if (string.Equals(NormalizeItemClass(node.ItemClass), "Page", StringComparison.OrdinalIgnoreCase))
                {
                    var refGuid = node.Guid;
                    // A page with no disk meta still gets an entry. The resolver then falls back
                    // to the live item.
                    metasByGuid.TryGetValue(refGuid, out var meta);
                    var resolved = resolveImagePath(meta, node.LiveItem);
                    result.Add(new PageEntry(refGuid, node.Name, resolved));
                }

                if (node.ChildCount > 0)
                {
                    WalkPagesComTree(node, metasByGuid, resolveImagePath, result);
                }
            }
            finally
            {
                // Every child node is released after use, including its subtree. The LiveItem
                // passed to the resolver must not be kept beyond this call.
                node.Release();
            }
        }
    }

    private sealed class ComPageTreeNode(IItem item) : IPageTreeNode
    {
        public int ChildCount
        {
            // Each accessor swallows COM failures and returns 0 or an empty string, so one bad
            // node cannot abort the whole walk.
            get { try { return item.ChildCount(); } catch { return 0; } }
        }

        public IPageTreeNode? GetChild(int index)
        {
            IItem? child;
            try
            {
                child = item.ChildItem(index);
            }
            catch
            {
                return null;
            }

            return child is null ? null : new ComPageTreeNode(child);
        }

        public string Guid
        {
            get { try { return item.Guid ?? string.Empty; } catch { return string.Empty; } }
        }

        public string Name
        {
            get { try { return item.Name ?? string.Empty; } catch { return string.Empty; } }
        }

        public string ItemClass
        {
            get { try { return item.ItemClass ?? string.Empty; } catch { return string.Empty; } }
        }

        public IItem? LiveItem => item;
        public void Release() => TryReleaseComObject(item);
    }

    internal interface IPageTreeNode
    {
        int ChildCount { get; }
        IPageTreeNode? GetChild(int index);
        string Guid { get; }
        string Name { get; }
        string ItemClass { get; }
        IItem? LiveItem { get; }
        void Release();
    }

    /// <summary>
    /// Folder-children walk over <c>docfolder/Pages/</c>: siblings are sorted by OrderIndex then
    /// name, every <c>ItemClass=Page</c> record yields a <see cref="PageEntry"/>, and every
    /// folder is recursed into.
    /// </summary>
    internal static void WalkPages(string directory, IReadOnlyDictionary<string, ItemMeta> metas, List<PageEntry> result, Func<ItemMeta, string?>? resolveImagePath)
    {
        // Items without a readable Data.xml sort last.
        var children = new List<(string Path, ItemMeta? Meta)>();
        foreach (var childDir in Directory.EnumerateDirectories(directory))
        {
            metas.TryGetValue(childDir, out var meta);
            children.Add((childDir, meta));
        }

        // Siblings sort by OrderIndex and then by name, ignoring case. A folder with no readable
        // Data.xml gets int.MaxValue, so it sorts after every indexed sibling. For example,
        // indexes 2, none and 0 come out in the order 0, 2, none.
        children.Sort((a, b) =>
        {
            var ao = a.Meta?.OrderIndex ?? int.MaxValue;
            var bo = b.Meta?.OrderIndex ?? int.MaxValue;
            var orderCmp = ao.CompareTo(bo);
            if (orderCmp != 0) return orderCmp;

            var an = a.Meta?.Name ?? Path.GetFileName(a.Path);
            var bn = b.Meta?.Name ?? Path.GetFileName(b.Path);
            return string.Compare(an, bn, StringComparison.OrdinalIgnoreCase);
        });

        foreach (var (childPath, meta) in children)
        {
            if (meta is { } &&
                string.Equals(meta.ItemClass, "Page", StringComparison.OrdinalIgnoreCase))
            {
                var imagePath = resolveImagePath?.Invoke(meta);
                result.Add(new PageEntry(meta.Guid, meta.Name, imagePath));
            }

            // The walk recurses into every child folder, Page or not. Pages nested inside folders
            // or multipage parents are still emitted, depth-first after their parent.
            WalkPages(childPath, metas, result, resolveImagePath);
        }
    }

    /// <summary>
    /// Meta info extracted from a single ObvaVo <c>Data.xml</c> record.
    /// </summary>
    /// <param name="IconBase64">
    /// The <c>ImageData</c> attribute of the record's <c>Icon</c> property, when present.
    /// </param>
    /// <param name="DiskImagePath">
    /// Source-image path derived from the record's <c>Image</c> property GUID and <c>Type</c>
    /// extension, rooted at the record's folder. Null for multipage children.
    /// </param>
    internal sealed record ItemMeta(string ItemClass, string Guid, string Name, int OrderIndex, string? ImagePath, bool IsMultipageChild, string? IconBase64 = null, string? DiskImagePath = null);

    /// <summary>
    /// Read a <c>Data.xml</c> for a single item and extract its <see cref="ItemMeta"/> via
    /// reflection onto ObvaVo.API's internal <c>ObvaVoXmlItem</c> parser.
    /// Transient I/O failures are retried with a short linear backoff.
    /// </summary>
    internal static ItemMeta? TryReadItemMeta(string dataXmlPath, int maxAttempts = 3)
    {
        // ObvaVo may still be writing the file; retry IOExceptions a few times.
        XDocument? doc = null;
        // Only IOException is retried. For example, with maxAttempts 3 the sleeps are 10 ms and
        // then 20 ms, and the third failure returns null. Missing files and malformed XML return
        // null at once.
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            try
            {
                doc = XDocument.Load(dataXmlPath);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (IOException)
            {
                if (attempt == maxAttempts - 1) return null;
                Thread.Sleep(10 * (attempt + 1));
                continue;
            }
            catch
            {
                return null;
            }
            break;
        }
        if (doc is null) return null;

        object xml;
        ObvaVoXmlReflection refl;
        try
        {
            refl = XmlReflection.Value;
            xml = refl.Ctor.Invoke([doc]);
        }
        catch
        {
            return null;
        }

        // These reflected reads sit outside the try, so an exception from the parser's getters
        // propagates to the caller instead of yielding null.
        var rootClass = (string?)refl.ItemClass.GetValue(xml);

        // Generic "Item" records carry their concrete class on the Type property.
        var typeProp = (string?)refl.GetPropertyValue.Invoke(xml, ["Type"]);
        var itemClass = ResolveEffectiveItemClass(rootClass, typeProp);

        var itemGuid = (string?)refl.ItemGuid.GetValue(xml);
        var itemName = (string?)refl.ItemName.GetValue(xml);

        // An item with no GUID or no name cannot be keyed or shown, so it is dropped. An empty
        // name is still accepted.
        if (string.IsNullOrEmpty(itemGuid) || itemName is null)
        {
            return null;
        }

        // Names may contain [Property] references; substitute their values.
        if (itemName.Contains('['))
        {
            itemName = ResolveNameFormula(
                itemName,
                propName => (string?)refl.GetPropertyValue.Invoke(xml, [propName]));
        }

        var orderProp = (string?)refl.GetPropertyValue.Invoke(xml, ["OrderIndex"]);
        // A missing or unparseable OrderIndex becomes int.MaxValue, so the item sorts last in
        // WalkPages.
        var orderIndex = int.TryParse(orderProp, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ? parsed : int.MaxValue;

        var imagePath = (string?)refl.GetPropertyValue.Invoke(xml, ["ImagePath"]);
        var isMultipageChild = !string.IsNullOrEmpty((string?)refl.GetPropertyValue.Invoke(xml, ["Page #"]));

        var iconBase64 = ExtractIconBase64(doc);

        // Only computed for non-multipage pages.
        var diskImagePath = isMultipageChild
            ? null
            : ExtractDiskImagePath(doc, dataXmlPath, typeProp);

        return new ItemMeta(itemClass, itemGuid, itemName, orderIndex, string.IsNullOrEmpty(imagePath) ? null : imagePath, isMultipageChild, iconBase64, diskImagePath);
    }

    /// <summary>
    /// Extract the <c>ImageData</c> attribute of the top-level
    /// <c>&lt;Properties&gt;/&lt;Property Name="Icon"&gt;</c> element, if any.
    /// Returns null when no Icon property or no <c>ImageData</c> attribute is present.
    /// </summary>
    internal static string? ExtractIconBase64(XDocument doc)
    {
        var iconProp = doc.Root?
            .Element("Properties")?
            .Elements("Property")
            .FirstOrDefault(p => string.Equals((string?)p.Attribute("Name"), "Icon", StringComparison.OrdinalIgnoreCase));

        var imageData = iconProp?.Attribute("ImageData")?.Value;
        if (!string.IsNullOrEmpty(imageData)) return imageData;

        return null;
    }

    /// <summary>
    /// Build the source-image path from the record's <c>Image</c> property GUID and the
    /// leading extension token of <paramref name="typeProp"/>, rooted at the Data.xml's folder.
    /// </summary>
    internal static string? ExtractDiskImagePath(XDocument doc, string dataXmlPath, string? typeProp)
    {
        if (string.IsNullOrEmpty(typeProp)) return null;

        var itemFolder = Path.GetDirectoryName(dataXmlPath);
        if (itemFolder is null) return null;

        // Type can carry more than the extension (e.g. ".pdf #2"); use the leading token only.
        var typeParts = typeProp.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (typeParts.Length == 0) return null;

        var extension = typeParts[0].Trim().ToLowerInvariant();
        if (!extension.StartsWith('.')) extension = "." + extension;

        var imageProp = doc.Root?
            .Element("Properties")?
            .Elements("Property")
            .FirstOrDefault(p => string.Equals((string?)p.Attribute("Name"), "Image", StringComparison.OrdinalIgnoreCase));
        if (imageProp is null) return null;

        var imageGuid = (string?)imageProp.Attribute("GUID") ?? (string?)imageProp.Attribute("Guid");
        if (string.IsNullOrEmpty(imageGuid)) return null;

        // Unlike the live path, this is rooted at the Data.xml's own folder and not at the job
        // folder. GUID and Guid attribute spellings are both accepted.
        return Path.Combine(itemFolder, imageGuid + extension);
    }

    private static readonly Regex PropertyReferencePattern = new(@"\[([^\]]+)\]", RegexOptions.Compiled);

    /// <summary>
    /// Enumerate every Count-class item in the active job by reading the Takeoff folder's
    /// Data.xml files. Returns one (GUID, Name, Color) tuple per item; Color is the raw
    /// property string, or null when missing or blank.
    /// </summary>
    public List<(string Guid, string Name, string? Color)> GetAllCountItems()
    {
        var docFolder = GetJobFolderFromCom();
        if (docFolder == null)
        {
            return [];
        }

        var takeoffFolder = Path.Combine(docFolder, "Takeoff");
        if (!Directory.Exists(takeoffFolder))
        {
            return [];
        }

        var metaPaths = Directory.EnumerateFiles(takeoffFolder, "Data.xml", SearchOption.AllDirectories)
            .ToList();

        var bag = new ConcurrentBag<(string Guid, string Name, string? Color)>();
        Parallel.ForEach(metaPaths, path =>
        {
            var countItem = TryReadCountItem(path);
            if (countItem is not null)
            {
                bag.Add(countItem.Value);
            }
        });

        // The order of the returned items is not defined.
        return [.. bag];
    }

    /// <summary>
    /// Parse a single Data.xml and return a (Guid, Name, Color) tuple if it's a Count-class item,
    /// else null. Used by the parallel scan in <see cref="GetAllCountItems"/>.
    /// </summary>
    internal static (string Guid, string Name, string? Color)? TryReadCountItem(string dataXmlPath)
    {
        XDocument doc;
        try { doc = XDocument.Load(dataXmlPath); }
        catch { return null; }

        var refl = XmlReflection.Value;
        var xml = refl.Ctor.Invoke([doc]);

        if (!string.Equals((string?)refl.ItemClass.GetValue(xml), "Count", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var colorRaw = (string?)refl.GetPropertyValue.Invoke(xml, ["Color"]);

        // The GUID and name are cast non-null here. A Count record missing them yields null
        // members rather than being skipped.
        return (
            Guid: (string)refl.ItemGuid.GetValue(xml)!,
            Name: (string)refl.ItemName.GetValue(xml)!,
            Color: string.IsNullOrWhiteSpace(colorRaw) ? null : colorRaw);
    }

    /// <summary>
    /// Enumerate every section of a given item class on a single page, returning its parent
    /// item's identity and its vertices normalized to the page's dimensions. Page dimensions
    /// are looked up once via <see cref="GetPageDimensions"/>; unreadable or non-matching
    /// Data.xml records are skipped.
    /// </summary>
    public IReadOnlyList<ExistingSectionGeometry> GetExistingSectionGeometry(string pageGuid, string sectionItemClass)
    {
        var docFolder = GetJobFolderFromCom();
        if (docFolder == null)
        {
            _logger.LogInformation("[GetExistingSectionGeometry] job folder unresolved");
            return [];
        }

        var takeoffFolder = Path.Combine(docFolder, "Takeoff");
        if (!Directory.Exists(takeoffFolder))
        {
            _logger.LogInformation("[GetExistingSectionGeometry] takeoff folder missing: '{Folder}'", takeoffFolder);
            return [];
        }

        var dims = GetPageDimensions(pageGuid);
        // Normalizing needs positive dimensions, so a page without them yields no geometry at all.
        if (dims is not { Width: > 0, Height: > 0 })
        {
            _logger.LogInformation(
                "[GetExistingSectionGeometry] page {PageGuid} has no dimensions (dims={Dims})",
                pageGuid, dims);
            return [];
        }

        var sectionFiles = Directory.EnumerateFiles(takeoffFolder, "Data.xml", SearchOption.AllDirectories).ToList();

        var bag = new ConcurrentBag<ExistingSectionGeometry>();
        Parallel.ForEach(sectionFiles, path =>
        {
            var geom = TryReadSectionGeometry(path, sectionItemClass, pageGuid, dims.Value.Width, dims.Value.Height);
            // The result order follows the parallel scan, not the folder order.
            if (geom is not null) bag.Add(geom);
        });

        _logger.LogInformation(
            "[GetExistingSectionGeometry] page={PageGuid} class='{Class}' found {Result} existing section(s)",
            pageGuid,
            sectionItemClass,
            bag.Count);
        return [.. bag];
    }

    internal static ExistingSectionGeometry? TryReadSectionGeometry(
        string dataXmlPath,
        string sectionItemClass,
        string pageGuid,
        int pageWidth,
        int pageHeight)
    {
        XDocument doc;
        try { doc = XDocument.Load(dataXmlPath); }
        catch { return null; }

        var refl = XmlReflection.Value;
        // Class/page checks run before the geometry parse so irrelevant records are rejected cheaply.
        var xml = refl.Ctor.Invoke([doc]);
        if (!string.Equals((string?)refl.ItemClass.GetValue(xml), sectionItemClass, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var sectionPageGuid = (string?)refl.GetPropertyValue.Invoke(xml, ["PageGuid"]);
        // The section has to reference this exact page. The comparison ignores case.
        if (!string.Equals(sectionPageGuid, pageGuid, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var digitizerData = (string?)refl.GetPropertyValue.Invoke(xml, ["DigitizerData"]);
        if (string.IsNullOrWhiteSpace(digitizerData))
        {
            return null;
        }

        var pts = ParseDigitizerDataXml(digitizerData);
        if (pts.Count == 0)
        {
            return null;
        }

        var parent = ReadParentItemIdentity(dataXmlPath);

        // Scale the page-space section vertices into 0..1 normalized page space.
        var normalized = pts
            .Select(p => new BelveRia.SDK.Models.Common.Vector
            {
                X = p.X / pageWidth,
                Y = p.Y / pageHeight
            })
            .ToList();

        return new ExistingSectionGeometry(parent.Guid, parent.Name, normalized);
    }

    /// <summary>
    /// Reads the GUID and name of a section's parent item from the Data.xml one folder up.
    /// Returns empty strings when the file can't be read.
    /// </summary>
    internal static (string Guid, string Name) ReadParentItemIdentity(string sectionDataXmlPath)
    {
        var sectionFolder = Path.GetDirectoryName(sectionDataXmlPath);
        // The parent item is assumed to be one folder above the section's folder.
        var parentFolder = sectionFolder == null ? null : Path.GetDirectoryName(sectionFolder);
        if (parentFolder == null)
        {
            return (string.Empty, string.Empty);
        }

        var parentDataXml = Path.Combine(parentFolder, "Data.xml");
        try
        {
            var doc = XDocument.Load(parentDataXml);
            var refl = XmlReflection.Value;
            var xml = refl.Ctor.Invoke([doc]);
            var guid = (string?)refl.ItemGuid.GetValue(xml);
            var name = (string?)refl.ItemName.GetValue(xml);
            return (guid ?? string.Empty, name ?? string.Empty);
        }
        catch
        {
            return (string.Empty, string.Empty);
        }
    }

    public bool MakePageActive(string pageGuid) => _obvaVo.MakePageActive(pageGuid);

    /// <summary>
    /// Creates a bookmark on <paramref name="pageGuid"/> covering the normalized rectangle.
    /// Coordinates are scaled to the page dimensions, capped so the long edge is at most 10800.
    /// The name is made unique within the target folder by appending " (n)".
    /// </summary>
    public (string Guid, string FullPath) CreateBookmark(string pageGuid, string name, double x1Norm, double y1Norm, double x2Norm, double y2Norm, int fallbackImageWidth, int fallbackImageHeight, string folderName = "")
    {
        var (pageWidth, pageHeight) = ResolvePageDimensionsCached(pageGuid, fallbackImageWidth, fallbackImageHeight);
        var longEdge = Math.Max(pageWidth, pageHeight);
        // The long edge is capped at 10800 and the aspect ratio is kept. For example, 21600x14400
        // gives scale 0.5 and becomes 10800x7200, so a normalized x of 0.25 maps to 2700.
        if (longEdge > 10800)
        {
            var scale = 10800d / longEdge;
            pageWidth = (int)Math.Round(pageWidth * scale);
            pageHeight = (int)Math.Round(pageHeight * scale);
        }

        var left = x1Norm * pageWidth;
        var top = y1Norm * pageHeight;
        var right = x2Norm * pageWidth;
        var bottom = y2Norm * pageHeight;

        // The Bookmarks folder is created under Job when absent. The job lookup throws when no job
        // is open, so no orphan folder is made.
        var folder = _obvaVo.GetItem(@"Job\Bookmarks");
        if (folder is null)
        {
            var job = _obvaVo.GetItem("Job") ?? throw new InvalidOperationException("No job is currently open in ObvaVo.");
            folder = job.NewItem("Folder", "Bookmarks");
        }

        if (!string.IsNullOrWhiteSpace(folderName))
        {
            folder = folder.GetItem(folderName) ?? folder.NewItem("Folder", folderName);
        }

        var uniqueName = name;
        var suffix = 2;
        // The name is made unique by appending " (n)", starting at 2. For example, "Plan", "Plan
        // (2)" and "Plan (3)" follow each other. Only the target folder is checked, so the same
        // name may exist in other folders.
        while (folder.GetItem(uniqueName) is not null)
        {
            uniqueName = $"{name} ({suffix})";
            suffix++;
        }
        name = uniqueName;

        var bookmark = folder.NewItem("Bookmark", name);
        // The Name property is set explicitly after NewItem, so the stored name matches the
        // deduplicated one.
        bookmark.SetPropertyFormula("Name", name);
        CreateNewProperty(bookmark, "Page", pageGuid, PropertyTypes.ptString);
        CreateNewProperty(bookmark, "LocationLeft", left.ToString(System.Globalization.CultureInfo.InvariantCulture), PropertyTypes.ptNumber);
        CreateNewProperty(bookmark, "LocationTop", top.ToString(System.Globalization.CultureInfo.InvariantCulture), PropertyTypes.ptNumber);
        CreateNewProperty(bookmark, "LocationRight", right.ToString(System.Globalization.CultureInfo.InvariantCulture), PropertyTypes.ptNumber);
        CreateNewProperty(bookmark, "LocationBottom", bottom.ToString(System.Globalization.CultureInfo.InvariantCulture), PropertyTypes.ptNumber);

        _logger.LogInformation(
            "CreateBookmark '{Name}': pageDims={W}x{H} -> L={Left:F0} T={Top:F0} R={Right:F0} B={Bottom:F0}",
            name, pageWidth, pageHeight, left, top, right, bottom);

        return (bookmark.GUID(), bookmark.FullPath());
    }

    /// <summary>
    /// Creates an AutoLink symbol highlighter on the page centred at the normalized point,
    /// hyperlinked to <paramref name="bookmarkFullPath"/>, and records it on that bookmark.
    /// </summary>
    public string CreateSymbolHighlighter(string pageGuid, double centerXNorm, double centerYNorm, int fallbackImageWidth, int fallbackImageHeight, string bookmarkFullPath, int delphiColor, int transparency, string shape = "Box", int size = 32)
    {
        var halfSize = size / 2d;
        var pageWidth = fallbackImageWidth;
        var pageHeight = fallbackImageHeight;
        // The caller's dimensions win here, unlike in CreateBookmark. The page lookup runs only
        // when either of them is zero or negative, and then with a 0x0 fallback.
        if (pageWidth <= 0 || pageHeight <= 0)
        {
            (pageWidth, pageHeight) = ResolvePageDimensionsCached(pageGuid, 0, 0);
        }

        var longEdge = Math.Max(pageWidth, pageHeight);
        // This is the same long-edge cap as CreateBookmark, so a highlighter lines up with a
        // bookmark made from the same normalized coordinates on the same page.
        if (longEdge > 10800)
        {
            var scale = 10800d / longEdge;
            pageWidth = (int)Math.Round(pageWidth * scale);
            pageHeight = (int)Math.Round(pageHeight * scale);
        }

        var centerX = centerXNorm * pageWidth;
        var centerY = centerYNorm * pageHeight;

        var page = _obvaVo.GetItem(pageGuid)
                   ?? throw new InvalidOperationException($"Page with GUID '{pageGuid}' not found in ObvaVo.");
        // The highlighter is created under the page item and carries the fixed AutoLink name.
        // CleanupOrphanedHighlighters recognises it by that type and name.
        var highlighter = page.NewItem("Highlighter", AutoLinkSymbolHighlighterName);
        highlighter.SetPropertyFormula("PageGUID", pageGuid);
        CreateNewProperty(highlighter, "Color", delphiColor.ToString(), PropertyTypes.ptColor);
        CreateNewProperty(highlighter, "Transparency", transparency.ToString(), PropertyTypes.ptNumber);

        foreach (var (x, y) in GetShapePoints(centerX, centerY, halfSize, shape))
        {
            highlighter.NewPoint(x, y);
        }

        CreateNewProperty(highlighter, "HyperLinkType", "BOOKMARK", PropertyTypes.ptString);
        CreateNewProperty(highlighter, "HYPERLINKBOOKMARK", bookmarkFullPath, PropertyTypes.ptString);
        CreateNewProperty(highlighter, "Locked", "True", PropertyTypes.ptBoolean);

        // The highlighter is recorded on the bookmark by its full path, the same path the
        // hyperlink uses. Later cleanups find it through the bookmark.
        TrackHighlighterOnBookmark(bookmarkFullPath, highlighter.GUID());
        return highlighter.GUID();
    }

    /// <summary>
    /// Builds the outline for <paramref name="shape"/> around the origin, then moves it so its
    /// vertex centroid sits at (<paramref name="cx"/>, <paramref name="cy"/>). Unknown shapes
    /// fall back to a box.
    /// </summary>
    private static List<(double X, double Y)> GetShapePoints(double cx, double cy, double halfSize, string shape)
    {
        var points = shape switch
        {
            "Arrow" => GenerateArrowPoints(0, 0, halfSize),
            "Circle" => GenerateCirclePoints(0, 0, halfSize, 24),
            "Triangle" => GenerateTrianglePoints(0, 0, halfSize),
            "Star" => GenerateStarPoints(0, 0, halfSize),
            "Diamond" => GenerateDiamondPoints(0, 0, halfSize),
            "Shield" => GenerateShieldPoints(0, 0, halfSize),
            "Plus" => GeneratePlusPoints(0, 0, halfSize),
            "Tag" => GenerateTagPoints(0, 0, halfSize),
            "Flag" => GenerateFlagPoints(0, 0, halfSize),
            "TrafficCone" => GenerateTrafficConePoints(0, 0, halfSize),
            _ => GenerateBoxPoints(0, 0, halfSize),
        };

        var centroidX = 0d;
        var centroidY = 0d;
        foreach (var (x, y) in points)
        {
            centroidX += x;
            centroidY += y;
        }
        // The shape is centred on the mean of its vertices, not on its bounding box. For the
        // arrow, the 7 vertices average to y = -h/7 rather than 0, so the whole arrow shifts by
        // +h/7. Every generator returns at least three points, so the division never sees zero.
        centroidX /= points.Count;
        centroidY /= points.Count;

        var offsetX = cx - centroidX;
        var offsetY = cy - centroidY;
        for (var i = 0; i < points.Count; i++)
        {
            points[i] = (points[i].X + offsetX, points[i].Y + offsetY);
        }

        return points;
    }

    private static List<(double X, double Y)> GenerateBoxPoints(double cx, double cy, double h) =>
    [
        (cx - h, cy - h),
        (cx + h, cy - h),
        (cx + h, cy + h),
        (cx - h, cy + h),
    ];

    private static List<(double X, double Y)> GenerateArrowPoints(double cx, double cy, double h) =>
    [
        (cx, cy + h),
        (cx - h, cy),
        (cx - h / 3, cy),
        (cx - h / 3, cy - h),
        (cx + h / 3, cy - h),
        (cx + h / 3, cy),
        (cx + h, cy),
    ];

    private static List<(double X, double Y)> GenerateCirclePoints(double cx, double cy, double radius, int segments)
    {
        var points = new List<(double X, double Y)>(segments);
        for (var i = 0; i < segments; i++)
        {
            // There are 24 segments at 15° steps. The polygon is open, and the first vertex sits
            // at angle 0 on the right.
            var angle = 2 * Math.PI * i / segments;
            points.Add((cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle)));
        }
        return points;
    }

    private static List<(double X, double Y)> GenerateTrianglePoints(double cx, double cy, double h) =>
    [
        (cx, cy - h),
        (cx + h, cy + h),
        (cx - h, cy + h),
    ];

    private static List<(double X, double Y)> GenerateStarPoints(double cx, double cy, double h)
    {
        var points = new List<(double X, double Y)>(10);
        var innerRadius = h * 0.38;
        for (var i = 0; i < 10; i++)
        {
            // The star starts at -π/2, which puts the first outer point straight up in screen
            // coordinates where y grows downward. It then alternates outer radius h and inner
            // radius 0.38h every 36°.
            var angle = -Math.PI / 2 + i * Math.PI / 5;
            var radius = i % 2 == 0 ? h : innerRadius;
            points.Add((cx + radius * Math.Cos(angle), cy + radius * Math.Sin(angle)));
        }
        return points;
    }

    private static List<(double X, double Y)> GenerateDiamondPoints(double cx, double cy, double h) =>
    [
        (cx, cy - h),
        (cx + h, cy),
        (cx, cy + h),
        (cx - h, cy),
    ];

    private static List<(double X, double Y)> GenerateShieldPoints(double cx, double cy, double h) =>
    [
        (cx - h, cy - h),
        (cx + h, cy - h),
        (cx + h, cy + h * 0.2),
        (cx, cy + h),
        (cx - h, cy + h * 0.2),
    ];

    private static List<(double X, double Y)> GeneratePlusPoints(double cx, double cy, double h)
    {
        var arm = h * 0.35;
        return
        [
            (cx - arm, cy - h),
            (cx + arm, cy - h),
            (cx + arm, cy - arm),
            (cx + h, cy - arm),
            (cx + h, cy + arm),
            (cx + arm, cy + arm),
            (cx + arm, cy + h),
            (cx - arm, cy + h),
            (cx - arm, cy + arm),
            (cx - h, cy + arm),
            (cx - h, cy - arm),
            (cx - arm, cy - arm),
        ];
    }

    private static List<(double X, double Y)> GenerateTagPoints(double cx, double cy, double h) =>
    [
        (cx - h, cy - h * 0.6),
        (cx + h * 0.4, cy - h * 0.6),
        (cx + h, cy),
        (cx + h * 0.4, cy + h * 0.6),
        (cx - h, cy + h * 0.6),
    ];

    private static List<(double X, double Y)> GenerateFlagPoints(double cx, double cy, double h) =>
    [
        (cx - h, cy + h),
        (cx - h, cy - h),
        (cx + h, cy - h),
        (cx + h, cy),
        (cx - h * 0.6, cy),
        (cx - h * 0.6, cy + h),
    ];

    private static List<(double X, double Y)> GenerateTrafficConePoints(double cx, double cy, double h) =>
    [
        (cx - h * 0.25, cy - h),
        (cx + h * 0.25, cy - h),
        (cx + h, cy + h),
        (cx - h, cy + h),
    ];

    private IPropertyObject? CreateNewProperty(IItem item, string propertyName, string formula, PropertyTypes propertyType)
    {
        // NewProperty may return null; callers here ignore the result.
        return item.NewProperty(propertyName, formula, propertyType);
    }

    public string? GetItemProperty(string itemGuid, string propertyName)
    {
        var item = _obvaVo.GetItem(itemGuid);
        if (item is null)
        {
            return null;
        }

        var value = item.GetPropertyResultAsString(propertyName);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    public string? GetSettingValue(string propertyName)
    {
        var value = _settings.GetPropertyResultAsString(propertyName);
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Single-call read of a page item's <c>PageWidth</c> / <c>PageHeight</c> properties.
    /// Returns null when the page can't be found.
    /// </summary>
    public (int Width, int Height)? GetPageDimensions(string pageGuid)
    {
        IItem? page = null;
        try
        {
            page = _obvaVo.GetItem(pageGuid);
            if (page == null) return null;

            var width = page.GetPropertyResultAsInteger("PageWidth");
            var height = page.GetPropertyResultAsInteger("PageHeight");
            return (width, height);
        }
        finally
        {
            TryReleaseComObject(page);
        }
    }

    /// <summary>
    /// Reads the page's <c>Rotate</c> property. Only 90, 180 and 270 are honored; every other
    /// value resolves to 0.
    /// </summary>
    public int GetPageRotation(string pageGuid)
    {
        IItem? page = null;
        try
        {
            page = _obvaVo.GetItem(pageGuid);
            if (page == null)
            {
                _logger.LogWarning(
                    "[TE-9612] GetPageRotation: page not found for guid={PageGuid}", pageGuid);
                return 0;
            }

            var raw = page.GetPropertyResultAsInteger("Rotate");
            _logger.LogInformation(
                "[TE-9612] GetPageRotation: guid={PageGuid}, raw Rotate={RawRotate}, effective={Effective}",
                pageGuid, raw, raw is 90 or 180 or 270 ? raw : 0);

            // Only the quarter turns are honored. For example, 45 or -90 resolves to 0.
            return raw is 90 or 180 or 270 ? raw : 0;
        }
        finally
        {
            TryReleaseComObject(page);
        }
    }

    /// <summary>
    /// Lets the user pick a rectangle in ObvaVo via <see cref="IObvaVo.GetRect"/>, crops
    /// that region from the current page image into a temporary JPEG, and returns the path, the
    /// normalized (center_x, center_y, width, height) bbox and the full page image.
    /// Returns null when the selection is cancelled or empty.
    /// </summary>
    public (string ImagePath, List<double> BBox, BitmapSource SourceImage)? CaptureReferenceRegion(string toolHint)
    {
        if (_obvaVo.GetRect(toolHint, out var line) == 0)
        {
            return null;
        }

        var templateId = CurrentPageId ?? throw new InvalidOperationException("No page is currently selected.");
        var imagePath = CurrentPageFilePath ?? throw new InvalidOperationException("No image path for the current page.");

        var dims = GetPageDimensions(templateId);

        BitmapSource pageImage;
        if (Path.GetExtension(imagePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            var pdfPageIndex = CurrentPagePdfPageIndex;
            // A render size of 0 is passed when a dimension is unknown. The extractor then picks
            // its own size, and the pixel ratio below absorbs the difference.
            var renderWidth = dims is { Width: > 0 } ? dims.Value.Width : 0;
            var renderHeight = dims is { Height: > 0 } ? dims.Value.Height : 0;
            pageImage = PdfImageExtractor.LoadPageImage(imagePath, pdfPageIndex, renderWidth, renderHeight, 0);
        }
        else
        {
            using var fileStream = File.OpenRead(imagePath);
            pageImage = BitmapFrame.Create(fileStream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
            // The image is frozen after an OnLoad decode. Freezing lets the image leave this
            // thread, and OnLoad lets the stream close at the end of the using block.
            pageImage.Freeze();
        }
        // PageWidth and PageHeight are preferred over the image's pixel size, because the
        // rectangle from GetRect is in page units. The pixel size is used only when a dimension is
        // missing or zero.
        var pageWidthF = dims is { Width: > 0 } ? (double)dims.Value.Width : pageImage.PixelWidth;
        var pageHeightF = dims is { Height: > 0 } ? (double)dims.Value.Height : pageImage.PixelHeight;

        var minX = Math.Min(line.Point1.X, line.Point2.X);
        var minY = Math.Min(line.Point1.Y, line.Point2.Y);
        var rectWidth = Math.Abs(line.Point2.X - line.Point1.X);
        var rectHeight = Math.Abs(line.Point2.Y - line.Point1.Y);

        // The bbox is centre-based (cx, cy, w, h) in 0..1 of the page dimensions. For example, a
        // rect at x 100..300 on a 1000-wide page gives cx 0.2 and w 0.2.
        var normX = (minX + rectWidth / 2) / pageWidthF;
        var normY = (minY + rectHeight / 2) / pageHeightF;
        var normWidth = rectWidth / pageWidthF;
        var normHeight = rectHeight / pageHeightF;

        // The ratio of image pixels to page units converts the user's rectangle into crop pixels.
        // For example, a 2448-unit-wide page rendered to 4896 px gives 2.0, so minX 100 crops from
        // pixel 200.
        var pixelPerPdfPtX = pageImage.PixelWidth / pageWidthF;
        var pixelPerPdfPtY = pageImage.PixelHeight / pageHeightF;

        // The origin is clamped at 0 and the size at the remaining image extent, so a drag that
        // runs off the page edge crops only the part that is on the image.
        var cropX = Math.Max(0, (int)(minX * pixelPerPdfPtX));
        var cropY = Math.Max(0, (int)(minY * pixelPerPdfPtY));
        var cropWidth = Math.Min((int)(rectWidth * pixelPerPdfPtX), pageImage.PixelWidth - cropX);
        var cropHeight = Math.Min((int)(rectHeight * pixelPerPdfPtY), pageImage.PixelHeight - cropY);

        // A zero-size drag, or one that lies wholly outside the image, ends up here and is treated
        // as a cancelled selection.
        if (cropWidth <= 0 || cropHeight <= 0)
        {
            return null;
        }

        var cropped = new CroppedBitmap(pageImage, new System.Windows.Int32Rect(cropX, cropY, cropWidth, cropHeight));
        cropped.Freeze();

        var tempPath = Path.Combine(Path.GetTempPath(), $"boost_ref_{Guid.NewGuid()}.jpg");
        using (var fileStream = File.Create(tempPath))
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = 90 };
            encoder.Frames.Add(BitmapFrame.Create(cropped));
            encoder.Save(fileStream);
        }

        List<double> bbox = [normX, normY, normWidth, normHeight];
        return (tempPath, bbox, pageImage);
    }

    /// <summary>
    /// Walk the active job's Takeoff folder and return its folder tree filtered by
    /// <paramref name="itemClassFilter"/>. Returns an empty list when the job folder or
    /// Takeoff subfolder is missing.
    /// </summary>
    public IReadOnlyList<TakeoffNode> EnumerateTakeoffFolder(string itemClassFilter)
    {
        var docFolder = GetJobFolderFromCom();
        if (docFolder == null)
        {
            return [];
        }

        var takeoffFolder = Path.Combine(docFolder, "Takeoff");
        if (!Directory.Exists(takeoffFolder))
        {
            return [];
        }

        return BuildTakeoffTree(
            takeoffFolder,
            itemClassFilter,
            path => TryReadItemMeta(path, 3));
    }

    /// <summary>
    /// Pure folder-walk test seam: takes the takeoff root, the filter, and a per-file parser
    /// delegate. Every xml file in the subtree is parsed once, keyed by its folder, then each
    /// top-level folder is turned into a node by <see cref="TemplateLoader.BuildTemplateNode"/>.
    /// </summary>
    internal static List<TakeoffNode> BuildTakeoffTree(
        string takeoffFolder,
        string itemClassFilter,
        Func<string, ItemMeta?> parseFile)
    {
        var result = new List<TakeoffNode>();
        if (!Directory.Exists(takeoffFolder))
        {
            return result;
        }

        var byFolder = new Dictionary<string, ItemMeta>(StringComparer.OrdinalIgnoreCase);

        // Every *.xml in the subtree is parsed, not just Data.xml. A later file in the same folder
        // overrides an earlier one.
        foreach (var metaPath in Directory.EnumerateFiles(takeoffFolder, "*.xml", SearchOption.AllDirectories))
        {
            try
            {
                var meta = parseFile(metaPath);
                if (meta is null) continue;
                byFolder[Path.GetDirectoryName(metaPath)!] = meta;
            }
            catch
            {
                // Skip unparseable files.
            }
        }

        foreach (var sectionFolder in Directory.EnumerateDirectories(takeoffFolder))
        {
            var sectionNode = TemplateLoader.BuildTemplateNode(
                sectionFolder, byFolder, itemClassFilter, string.Empty,
                JobItemFactory, null);
            if (sectionNode is not null) result.Add(sectionNode);
        }

        // Folders first, then by name.
        result.Sort((a, b) =>
        {
            // Folders sort before items, then by name, without regard to case.
            if (a.Kind != b.Kind)
            {
                return a.Kind == NodeKind.Folder ? -1 : 1;
            }

            return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
        });

        return result;
    }

    /// <summary>
    /// Item factory wired into <see cref="BuildTakeoffTree"/> by <see cref="EnumerateTakeoffFolder"/>.
    /// </summary>
    internal static TakeoffNode JobItemFactory(ItemMeta meta, string directory, string obvaVoPath) => new()
    {
        Name = meta.Name,
        ItemClass = meta.ItemClass,
        ItemGuid = meta.Guid,
        Kind = NodeKind.Item,
        IconBase64 = meta.IconBase64,
    };

    /// <summary>
    /// Reads the currently-selected ObvaVo item. Returns null on no selection or on items
    /// that aren't Area / Linear / Count takeoff items. Section selections resolve to their
    /// parent takeoff item.
    /// </summary>
    public SelectedTakeoffItem? GetCurrentSelection()
    {
        IItem? item;
        try
        {
            item = _obvaVo.SelectedItem();
        }
        catch
        {
            return null;
        }

        if (item is null) return null;

        var itemType = SafeGetItemClass(item);
        if (string.IsNullOrEmpty(itemType)) return null;

        // Section selections route to their parent takeoff item.
        if (itemType.Contains("Section", StringComparison.OrdinalIgnoreCase))
        {
            IItem? parent;
            try { parent = item.ParentItem(); }
            catch { parent = null; }

            if (parent is null) return null;

            var parentType = SafeGetItemClass(parent);
            if (!IsTakeoffItemClass(parentType)) return null;

            return new SelectedTakeoffItem(parent.Guid, parentType, SelectionKind.Item, null, null);
        }

        if (!IsTakeoffItemClass(itemType)) return null;

        return new SelectedTakeoffItem(item.Guid, itemType, SelectionKind.Item, null, null);
    }

    private static bool IsTakeoffItemClass(string itemClass) =>
        itemClass is "Area" or "Linear" or "Count";

    /// <summary>
    /// Read <c>item.ItemClass</c> normalized, with an empty-string fallback on any failure.
    /// </summary>
    private static string SafeGetItemClass(IItem item)
    {
        try
        {
            return NormalizeItemClass(item.ItemClass);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Strips a leading <c>tps</c> prefix (case-insensitive) from a ObvaVo class token,
    /// e.g. "tpsCount" → "Count".
    /// </summary>
    internal static string NormalizeItemClass(string? raw)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        // Only a leading "tps" is stripped, without regard to case. For example, "tpsCount"
        // becomes "Count", while "Count" and "xtpsA" pass through unchanged.
        return raw.StartsWith("tps", StringComparison.OrdinalIgnoreCase)
            ? raw[3..]
            : raw;
    }

    /// <summary>
    /// Generic "Item" records carry their concrete class on the Type property; prefer it when
    /// present. Other classes pass through unchanged; a missing class yields an empty string.
    /// </summary>
    internal static string ResolveEffectiveItemClass(string? rootClass, string? typeProperty)
    {
        if (string.IsNullOrEmpty(rootClass))
        {
            return string.Empty;
        }

        // Only a root class of "Item" defers to Type, and only when Type is non-empty. Every other
        // class passes through unchanged.
        return string.Equals(rootClass, "Item", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(typeProperty)
            ? typeProperty!
            : rootClass;
    }

    /// <summary>
    /// Replaces each <c>[Property]</c> reference in <paramref name="name"/> with that property's
    /// value; references without a value are left as they are.
    /// </summary>
    internal static string ResolveNameFormula(string name, Func<string, string?> getPropertyValue)
    {
        if (!name.Contains('[')) return name;
        return PropertyReferencePattern.Replace(name, m =>
        {
            var propName = m.Groups[1].Value;
            var val = getPropertyValue(propName);
            // A reference with no value keeps its brackets. For example, "Sheet [Missing]" stays
            // as it is, while "[Page #]" with value 3 becomes "3".
            return !string.IsNullOrEmpty(val) ? val : m.Value;
        });
    }

    /// <summary>
    /// Returns the GUID of the item's parent, or null if the lookup fails or there is no parent.
    /// </summary>
    public string? GetItemParentGuid(string itemGuid)
    {
        try
        {
            var parent = _obvaVo.GetItem(itemGuid)?.ParentItem();
            return parent?.Guid;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Verifies that a path or GUID refers to a live ObvaVo item in the open job.
    /// </summary>
    public bool TryResolveItem(string pathOrGuid)
    {
        if (string.IsNullOrEmpty(pathOrGuid)) return false;

        try
        {
            return _obvaVo.GetItem(pathOrGuid) is not null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "[TryResolveItem] GetItem({PathOrGuid}) threw — treating as unresolved",
                pathOrGuid);
            return false;
        }
    }

    /// <summary>
    /// Copies an existing item under <paramref name="targetParentGuid"/> via the raw COM
    /// <c>CopyItem</c> call. Returns the new item's GUID, or null on failure.
    /// </summary>
    public string? CreateItemFromExisting(string sourceItemPathOrGuid, string targetParentGuid)
    {
        try
        {
            // The third CopyItem argument is false here, unlike CopyNonSectionChildren, which
            // passes true. The GUID is read late-bound from the returned COM object.
            var result = InvokeComMethod("CopyItem", sourceItemPathOrGuid, targetParentGuid, false);
            return result is null ? null : InvokeComMember("GUID", result) as string;
        }
        catch
        {
            return null; // caller surfaces a status-bar error rather than crashing
        }
    }

    /// <summary>
    /// Copies every non-section child of the source item onto the target item via COM
    /// <c>CopyItem</c>. Returns the number copied, or -1 on failure.
    /// </summary>
    public int CopyNonSectionChildren(string sourceItemPathOrGuid, string targetItemGuid)
    {
        try
        {
            var src = _obvaVo.GetItem(sourceItemPathOrGuid);
            if (src is null)
            {
                _logger.LogWarning(
                    "[CopyNonSectionChildren] GetItem({Source}) returned null", sourceItemPathOrGuid);
                return -1;
            }

            // Touch a child lookup first so ObvaVo loads the item's children.
            try
            {
                // Looking up a name that does not exist makes ObvaVo load the item's children
                // first, so the ChildCount read below is not stale.
                _ = src.GetItem("__force_load_children__");
            }
            catch
            {
                // Expected — the item doesn't exist.
            }

            // Late-bound call on the raw COM object.
            dynamic com = DynCom();
            var copied = 0;
            var skipped = 0;
            var n = src.ChildCount();
            for (var i = 0; i < n; i++)
            {
                var child = src.ChildItem(i);
                if (child is null) continue;

                var childClass = SafeGetItemClass(child);
                // Section children are left out; ReplicateSectionsFromItem copies those
                // separately. Children are copied one level deep through the raw CopyItem call,
                // with the third argument true.
                if (childClass.Contains("Section", StringComparison.OrdinalIgnoreCase))
                {
                    skipped++;
                    continue;
                }

                com.CopyItem(child.Guid, targetItemGuid, true);
                copied++;
            }

            _logger.LogInformation(
                "[CopyNonSectionChildren] source={Source} target={Target} childCount={ChildCount} copied={Copied} skippedSections={SkippedSections}",
                sourceItemPathOrGuid, targetItemGuid, n, copied, skipped);
            return copied;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[CopyNonSectionChildren] failed for source {Source} target {Target}", sourceItemPathOrGuid, targetItemGuid);
            return -1;
        }
    }

    /// <summary>
    /// Returns the raw COM application object held in the ObvaVo.API wrapper's private
    /// <c>_comObject</c> field, used for methods the wrapper doesn't expose.
    /// </summary>
    private object RawCom()
    {
        if (_rawCom is not null) return _rawCom;
        var field = typeof(ObvaVoApplication).GetField("_comObject",
            BindingFlags.NonPublic | BindingFlags.Instance);
        // The raw COM object is pulled from the wrapper's private field and cached until the next
        // connect resets it.
        _rawCom = field?.GetValue(_obvaVo)
            ?? throw new InvalidOperationException("ObvaVo.API wrapper layout changed — _comObject field not found.");
        return _rawCom;
    }

    private object DynCom() => _dynCom ??= RawCom();

    private object? InvokeComMethod(string methodName, params object[] args)
    {
        var com = RawCom();
        return com.GetType().InvokeMember(
            methodName,
            BindingFlags.InvokeMethod,
            binder: null,
            target: com,
            args: args);
    }

    private static object? InvokeComMember(string memberName, object target, params object[] args) =>
        target.GetType().InvokeMember(
            memberName,
            BindingFlags.GetProperty | BindingFlags.InvokeMethod,
            binder: null,
            target: target,
            args: args);

    public string? CreateItemFromTemplate(string templateFilePath, string targetParentGuid, string itemType, string newItemName)
    {
        try
        {
            // Strip square brackets from the title so ObvaVo doesn't evaluate them as formulas.
            var literalTitle = PropertyReferencePattern
                .Replace(newItemName, m => m.Groups[1].Value).Trim();
            if (string.IsNullOrWhiteSpace(literalTitle)) literalTitle = itemType;

            var createdItem = InvokeComMethod(
                "NewItemEx",
                [targetParentGuid, itemType, literalTitle, false]);
            return createdItem is null ? null : InvokeComMember("GUID", createdItem) as string;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "CreateItemFromTemplate threw unexpectedly");
            return null;
        }
    }

    /// <summary>
    /// For each Section-class child of <paramref name="sourceItemGuid"/>, create a matching
    /// section under the target item and copy its geometry, page and visibility (plus any
    /// subtract sections). Returns the number replicated, or -1 on failure.
    /// </summary>
    public int ReplicateSectionsFromItem(string sourceItemGuid, string targetItemGuid)
    {
        try
        {
            var src = _obvaVo.GetItem(sourceItemGuid);
            if (src is null) return -1;

            var tgt = _obvaVo.GetItem(targetItemGuid);
            if (tgt is null) return -1;

            // The section type comes from the target's ItemType, so sections copied between items
            // of different types take the target's section class.
            var sectionTypeToken = ResolveSectionTypeForParent(tgt.ItemType ?? string.Empty);

            var replicated = 0;
            var childCount = src.ChildCount();
            for (var i = 0; i < childCount; i++)
            {
                var child = src.ChildItem(i);
                if (child is null) continue;

                var classType = SafeGetItemClass(child);
                // Children are matched by a "Section" substring in their normalized class, so any
                // class containing that word qualifies.
                if (!classType.Contains("Section", StringComparison.OrdinalIgnoreCase)) continue;

                var newSection = tgt.NewItem(sectionTypeToken, string.Empty);
                if (newSection is null) continue;

                CopySectionProperties(child, newSection);
                ReplicateSubtractSections(child, newSection);
                replicated++;
            }

            return replicated;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// Same as <see cref="ReplicateSectionsFromItem"/> but for an explicit set of section GUIDs.
    /// </summary>
    public int ReplicateSectionsByGuids(IReadOnlyCollection<string> sectionGuids, string targetItemGuid)
    {
        try
        {
            var tgt = _obvaVo.GetItem(targetItemGuid);
            if (tgt is null) return -1;

            var sectionTypeToken = ResolveSectionTypeForParent(tgt.ItemType ?? string.Empty);

            var replicated = 0;
            foreach (var childGuid in sectionGuids)
            {
                if (string.IsNullOrEmpty(childGuid)) continue;

                var child = _obvaVo.GetItem(childGuid);
                if (child is null) continue;
                var classType = SafeGetItemClass(child);
                if (!classType.Contains("Section", StringComparison.OrdinalIgnoreCase)) continue;

                var newSection = tgt.NewItem(sectionTypeToken, string.Empty);
                if (newSection is null) continue;

                CopySectionProperties(child, newSection);
                ReplicateSubtractSections(child, newSection);
                replicated++;
            }

            return replicated;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    /// <summary>
    /// Returns the GUIDs of every Section-class item in ObvaVo's current <c>SelectionList</c>,
    /// optionally limited to sections whose parent's item type matches
    /// <paramref name="matchingParentItemClass"/>.
    /// </summary>
    public IReadOnlyList<string> GetSelectedSectionGuids(string? matchingParentItemClass = null)
    {
        var result = new List<string>();
        object? selList = null; // COM reference — released in finally
        try
        {
            selList = InvokeComMethodOrProperty("SelectionList");
            if (selList is null)
            {
                _logger.LogInformation("[GetSelectedSectionGuids] SelectionList returned null");
                return result;
            }

            dynamic selDyn = selList;
            int count;
            try { count = (int)selDyn.Count; }
            catch (Exception ex)
            {
                _logger.LogWarning("[GetSelectedSectionGuids] Count read failed: {Ex} {Msg}", ex.GetType().Name, ex.Message);
                return result;
            }
            _logger.LogInformation("[GetSelectedSectionGuids] Count = {Count}", count);
            if (count <= 0) return result;

            _logger.LogInformation("[GetSelectedSectionGuids] Indexing range: 0..{End} (exclusive)", count);
            // Indexing is zero-based up to Count exclusive. A throwing index is logged and skipped
            // rather than ending the loop.
            for (var i = 0; i < count; i++)
            {
                object? item = null;
                object? parent = null;
                try
                {
                    try
                    {
                        item = selDyn[i];
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("[GetSelectedSectionGuids] list[{Index}] threw {Ex}: {Msg}", i, ex.GetType().Name, ex.Message);
                        continue;
                    }
                    if (item is null) continue;

                    // The selection list holds raw COM items, so ItemType and GUID are read
                    // late-bound. Any read failure yields an empty string and the entry is
                    // skipped.
                    var typeRaw = NormalizeItemClass(SafeReadComString(item, "ItemType"));
                    _logger.LogInformation("[GetSelectedSectionGuids] item[{Index}] ItemType='{Type}'", i, typeRaw);
                    if (string.IsNullOrEmpty(typeRaw)) continue;
                    var looksLikeSection = typeRaw.Contains("Section", StringComparison.OrdinalIgnoreCase);
                    if (!looksLikeSection) continue;

                    if (!string.IsNullOrEmpty(matchingParentItemClass))
                    {
                        try { parent = InvokeComMember("ParentItem", item); }
                        catch (Exception ex)
                        {
                            _logger.LogWarning("[GetSelectedSectionGuids] item[{Index}].ParentItem threw {Ex}: {Msg}", i, ex.GetType().Name, ex.Message);
                            continue;
                        }
                        if (parent is null) continue;
                        var parentType = NormalizeItemClass(SafeReadComString(parent, "ItemType"));
                        if (!string.Equals(parentType, matchingParentItemClass, StringComparison.OrdinalIgnoreCase))
                        {
                            _logger.LogInformation("[GetSelectedSectionGuids] item[{Index}] dropped — parent type '{Parent}' does not match filter '{Filter}'", i, parentType, matchingParentItemClass);
                            continue;
                        }
                    }

                    // GUID is tried first and Guid second, because the raw COM member name may
                    // differ in case from the wrapper's.
                    var guid = SafeReadComString(item, "GUID");
                    if (string.IsNullOrEmpty(guid))
                    {
                        guid = SafeReadComString(item, "Guid");
                    }
                    if (!string.IsNullOrEmpty(guid))
                    {
                        result.Add(guid);
                    }
                }
                finally
                {
                    // Parent and item are released on every path, including the continue branches,
                    // because the finally wraps the whole iteration.
                    TryReleaseComObject(parent);
                    TryReleaseComObject(item);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "[GetSelectedSectionGuids] failed");
        }
        finally
        {
            TryReleaseComObject(selList);
        }

        _logger.LogInformation("[GetSelectedSectionGuids] returning {Count} section GUID(s)", result.Count);
        return result;
    }

    /// <summary>
    /// Best-effort final release of a COM object; failures are ignored.
    /// </summary>
    private static void TryReleaseComObject(object? comObject)
    {
        if (comObject is null) return;
        try
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject(comObject))
            {
                // FinalReleaseComObject drops every runtime-callable-wrapper reference at once.
                // The object must not be used again anywhere after this call.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(comObject);
            }
        }
        catch
        {
            // The finalizer will reclaim it instead.
        }
    }

    /// <summary>
    /// Invokes a member on the raw COM application object as either a method or a property getter.
    /// </summary>
    private object? InvokeComMethodOrProperty(string memberName, params object[] args)
    {
        var com = RawCom();
        return com.GetType().InvokeMember(
            memberName,
            BindingFlags.InvokeMethod | BindingFlags.GetProperty,
            binder: null,
            target: com,
            args: args);
    }

    /// <summary>
    /// Reads a string member from a COM object, returning an empty string on null or failure.
    /// </summary>
    private static string SafeReadComString(object target, string memberName)
    {
        try
        {
            return (InvokeComMember(memberName, target) as string) ?? string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Copies the non-empty DigitizerData, PageGuid and Visible values from one section to another.
    /// </summary>
    private static void CopySectionProperties(IItem source, IItem target)
    {
        // Empty values are skipped, so the new section keeps its own defaults for anything the
        // source left blank.
        var digData = source.GetPropertyResultAsString("DigitizerData");
        if (!string.IsNullOrEmpty(digData))
        {
            target.SetPropertyFormula("DigitizerData", digData);
        }

        var pageGuid = source.GetPropertyResultAsString("PageGuid");
        if (!string.IsNullOrEmpty(pageGuid))
        {
            target.SetPropertyFormula("PageGuid", pageGuid);
        }

        var visible = source.GetPropertyResultAsString("Visible");
        if (!string.IsNullOrEmpty(visible))
        {
            target.SetPropertyFormula("Visible", visible);
        }
    }

    private static void ReplicateSubtractSections(IItem sourceSection, IItem targetSection)
    {
        // Copy every subtract child of the source section onto the new target section.
        var n = sourceSection.ChildCount();
        for (var i = 0; i < n; i++)
        {
            var child = sourceSection.ChildItem(i);
            if (child is null) continue;

            var classType = SafeGetItemClass(child);
            // The subtract children are always recreated as Area Subtract Section, whatever their
            // original subtract class was.
            if (!classType.Contains("Subtract", StringComparison.OrdinalIgnoreCase)) continue;

            var newSubtract = targetSection.NewItem("Area Subtract Section", "Area Subtract Section");
            if (newSubtract is not null) CopySectionProperties(child, newSubtract);
        }
    }

    /// <summary>
    /// Reads ObvaVo's <c>LocalDataPath</c> from the 32-bit local-machine registry view.
    /// Returns null if the key or value doesn't exist.
    /// </summary>
    public string? GetLocalDataPath()
    {
        try
        {
            // The 32-bit view is read explicitly, so a 64-bit process sees the same key as a
            // 32-bit ObvaVo install.
            using var lmHive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            using var key = lmHive.OpenSubKey(@"SOFTWARE\ObvaVo11");
            return key?.GetValue("LocalDataPath") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Enumerates the installed storages from ObvaVo's "Storages" item: each child gives a
    /// name and a Folder property, falling back to <c>LocalDataPath\Storages\&lt;name&gt;</c>.
    /// Returns an empty list when the storages can't be read.
    /// </summary>
    public IReadOnlyList<StorageInfo> GetStorages()
    {
        IItem? storagesItem;
        try
        {
            storagesItem = _obvaVo.GetItem("Storages");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "GetItem(\"Storages\") threw — returning empty list");
            return [];
        }

        if (storagesItem is null)
        {
            _logger.LogInformation("ObvaVo returned null for GetItem(\"Storages\") — no storages enumerated");
            return [];
        }

        var result = new List<StorageInfo>();
        int n;
        try
        {
            n = storagesItem.ChildCount();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Storages.ChildCount() threw — returning empty list");
            return [];
        }

        _logger.LogInformation("ObvaVo reports {Count} storage child(ren)", n);

        for (var i = 0; i < n; i++)
        {
            // A failure on one storage skips only that entry.
            try
            {
                var child = storagesItem.ChildItem(i);
                if (child is null)
                {
                    _logger.LogInformation(
                        "Storage at index {Index} returned null — skipping", i);
                    continue;
                }

                var name = child.Name;
                if (string.IsNullOrEmpty(name))
                {
                    _logger.LogInformation(
                        "Storage at index {Index} has empty Name — skipping", i);
                    continue;
                }

                var folder = child.GetPropertyResultAsString("Folder");
                // A blank Folder falls back to LocalDataPath\Storages\<name>. A storage with
                // neither is skipped.
                if (string.IsNullOrWhiteSpace(folder))
                {
                    folder = ResolveDefaultStorageFolder(name);
                    if (string.IsNullOrWhiteSpace(folder))
                    {
                        _logger.LogInformation(
                            "Storage '{Name}' has empty Folder property and no LocalDataPath fallback — skipping", name);
                        continue;
                    }
                    _logger.LogInformation(
                        "Storage '{Name}' Folder property empty — using LocalDataPath fallback '{Folder}'", name, folder);
                }
                else
                {
                    _logger.LogInformation("Enumerated storage '{Name}' → '{Folder}'", name, folder);
                }

                result.Add(new StorageInfo(name, folder));
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to read storage at index {Index} — skipping", i);
            }
        }

        _logger.LogInformation("GetStorages returning {Count} storage(s)", result.Count);
        return result;
    }

    private string? ResolveDefaultStorageFolder(string storageName)
    {
        // Fall back to LocalDataPath\Storages\<name>.
        var localDataPath = GetLocalDataPath();
        if (string.IsNullOrEmpty(localDataPath)) return null;
        return Path.Combine(localDataPath, "Storages", storageName);
    }

    /// <summary>
    /// Cached reflection accessors for ObvaVo.API's internal <c>ObvaVoXmlItem</c>
    /// parser, created lazily on first use.
    /// </summary>
    private sealed class ObvaVoXmlReflection
    {
        public required ConstructorInfo Ctor { get; init; }
        public required PropertyInfo ItemClass { get; init; }
        public required PropertyInfo ItemName { get; init; }
        public required PropertyInfo ItemGuid { get; init; }
        public required MethodInfo GetPropertyValue { get; init; }

        public static ObvaVoXmlReflection Create()
        {
            var ptype = typeof(ObvaVoApplication).Assembly.GetType("ObvaVo.API.Cache.ObvaVoXmlItem")
                ?? throw new InvalidOperationException("ObvaVoXmlItem type not found.");
            return new ObvaVoXmlReflection
            {
                Ctor           = ptype.GetConstructor(new[] { typeof(XDocument) }) ?? throw new InvalidOperationException("ObvaVoXmlItem(XDocument) ctor not found."),
                ItemClass      = ptype.GetProperty("ItemClass") ?? throw new InvalidOperationException("ObvaVoXmlItem.ItemClass not found."),
                ItemName       = ptype.GetProperty("ItemName") ?? throw new InvalidOperationException("ObvaVoXmlItem.ItemName not found."),
                ItemGuid       = ptype.GetProperty("ItemGuid") ?? throw new InvalidOperationException("ObvaVoXmlItem.ItemGuid not found."),
                GetPropertyValue = ptype.GetMethod("GetPropertyValue", [typeof(string)]) ?? throw new InvalidOperationException("ObvaVoXmlItem.GetPropertyValue not found."),
            };
        }
    }

    /// <summary>
    /// Sets each property's formula, creating string properties that don't exist yet.
    /// </summary>
    public void SetItemProperties(string itemGuid, Dictionary<string, string> properties)
    {
        var item = _obvaVo.GetItem(itemGuid)
                   ?? throw new InvalidOperationException($"Item with GUID '{itemGuid}' not found in ObvaVo.");

        foreach (var (propertyName, value) in properties)
        {
            // Existing properties keep their type and only their formula changes. New ones are
            // always string typed.
            if (item.GetProperty(propertyName) is not null)
            {
                item.SetPropertyFormula(propertyName, value);
                continue;
            }

            CreateNewProperty(item, propertyName, value, PropertyTypes.ptString);
        }
    }

    /// <summary>
    /// Registers <paramref name="shapeName"/> in the Count item's Shape list, stores the shape
    /// definition in a property of that name, selects it, and points "Symbol Shape" at Shape.
    /// </summary>
    public void ApplyCountShape(string itemGuid, string shapeName, string shapeXml)
    {
        var item = _obvaVo.GetItem(itemGuid)
                   ?? throw new InvalidOperationException($"Item with GUID '{itemGuid}' not found in ObvaVo.");

        // Shape is a list property: make sure the new name is among its allowed values.
        var shapeProperty = item.GetProperty("Shape");
        if (shapeProperty is not null)
        {
            var simpleList = ReadSimpleList(shapeProperty);
            // The list is rewritten only when the name was actually added, so an unchanged list is
            // not written back.
            var (updatedSimpleList, changed) = CountShapeDefinitions.EnsureNameInSimpleList(simpleList, shapeName);
            if (changed) WriteSimpleList(shapeProperty, updatedSimpleList);
        }

        // An existing shape definition is not overwritten. The first shapeXml stored under a given
        // name is kept.
        if (item.GetProperty(shapeName) is null)
        {
            CreateNewProperty(item, shapeName, shapeXml, PropertyTypes.ptString);
        }

        if (shapeProperty is not null)
        {
            item.SetPropertyFormula("Shape", shapeName);
        }
        else
        {
            CreateNewProperty(item, "Shape", shapeName, PropertyTypes.ptString);
        }

        // Symbol Shape follows whatever Shape points at.
        item.SetPropertyFormula("Symbol Shape", "[[Shape]]");
    }

    private static object GetPropertyComObject(IPropertyObject prop)
    {
        if (_propComObjectField is null)
            throw new InvalidOperationException(
                "PropertyObjectWrapper._comObject not found — ObvaVo.API ABI changed.");
        return _propComObjectField.GetValue(prop)
            ?? throw new InvalidOperationException("PropertyObjectWrapper._comObject is null.");
    }

    /// <summary>
    /// Late-bound read of the property's <c>SimpleList</c> on the raw COM object.
    /// </summary>
    private static string? ReadSimpleList(IPropertyObject prop)
    {
        object comObject = GetPropertyComObject(prop);
        // The read is late-bound because SimpleList is not exposed on IPropertyObject. A
        // non-string result reads as null.
        return ((dynamic)comObject).SimpleList as string;
    }

    private static void WriteSimpleList(IPropertyObject prop, string value)
    {
        object comObject = GetPropertyComObject(prop);
        ((dynamic)comObject).SimpleList = value;
    }

    /// <summary>
    /// Enumerates the job's Bookmarks folder recursively and returns every bookmark keyed by
    /// its page GUID (or its own GUID when it has none) plus its name.
    /// </summary>
    public Dictionary<string, (string Guid, string FullPath)> LoadExistingBookmarks()
    {
        var result = new Dictionary<string, (string Guid, string FullPath)>(StringComparer.OrdinalIgnoreCase);
        var bookmarks = _obvaVo.GetItem(@"Job\Bookmarks");
        if (bookmarks is null)
        {
            return result;
        }

        CollectBookmarks(bookmarks, result);
        return result;
    }

    private static void CollectBookmarks(
        IItem folder,
        Dictionary<string, (string Guid, string FullPath)> result)
    {
        var n = folder.ChildCount();
        for (var i = 0; i < n; i++)
        {
            var child = folder.ChildItem(i);
            if (child is null)
            {
                continue;
            }

            if (string.Equals(child.ItemType, "Bookmark", StringComparison.OrdinalIgnoreCase))
            {
                var pageGuid = child.GetPropertyResultAsString("Page");
                // A bookmark without a Page property is keyed by its own GUID instead.
                var keyGuid = !string.IsNullOrEmpty(pageGuid) ? pageGuid : child.Guid;
                // The key combines page GUID and name, so bookmarks with the same name on
                // different pages do not collide. A later duplicate key overwrites an earlier one.
                result[PageScopedKey.Compose(keyGuid, child.Name)] = (child.Guid, child.FullPath());
                continue;
            }

            // Any non-Bookmark child is treated as a folder and descended into.
            CollectBookmarks(child, result);
        }
    }

    public bool DeleteItem(string guid)
    {
        var item = _obvaVo.GetItem(guid);
        if (item is null)
        {
            return false;
        }

        // Returns true once Delete is called; a failure inside Delete propagates to the caller.
        item.Delete();
        return true;
    }

    /// <summary>
    /// Deletes every highlighter recorded on the bookmark's AutoLink property, then removes the property.
    /// </summary>
    /// <param name="bookmarkGuid">Bookmark to clean up. No-op if the GUID does not resolve.</param>
    /// <returns>
    /// Number of highlighters removed; 0 when the bookmark had no recorded highlighters.
    /// </returns>
    public int CleanupBookmarkHighlighters(string bookmarkGuid)
    {
        var bookmark = _obvaVo.GetItem(bookmarkGuid);
        if (bookmark is null)
        {
            return 0;
        }

        var highlight = bookmark.GetPropertyResultAsString(AutoLinkHighlightersProp);
        if (string.IsNullOrEmpty(highlight))
        {
            return 0;
        }

        var guids = highlight.Split(
            [';'],
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        var removed = 0;
        foreach (var guid in guids)
        {
            // GUIDs that no longer resolve are not counted, so the total can be lower than the
            // stored list length.
            if (DeleteItem(guid))
            {
                removed++;
            }
        }

        // The property is removed even when some GUIDs no longer resolve, so stale entries do not
        // build up across runs.
        bookmark.DeleteProperty(AutoLinkHighlightersProp);
        return removed;
    }

    /// <summary>
    /// Deletes AutoLink symbol highlighters on the given pages that no surviving bookmark
    /// still references.
    /// </summary>
    /// <param name="pageGuids">Pages whose children should be swept.</param>
    /// <param name="existingBookmarks">
    /// Currently-loaded bookmarks; highlighters recorded on any of them are kept.
    /// </param>
    /// <returns>Count of highlighters removed.</returns>
    public int CleanupOrphanedHighlighters(
        IEnumerable<string> pageGuids,
        IReadOnlyDictionary<string, (string Guid, string FullPath)> existingBookmarks)
    {
        // Every highlighter GUID still referenced from a surviving bookmark.
        var liveHighlighterGuids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only the bookmark GUIDs are needed. The dictionary keys are page-scoped names and are
        // not used here.
        foreach (var (bookmarkGuid, _) in existingBookmarks.Values)
        {
            var bookmark = _obvaVo.GetItem(bookmarkGuid);
            var raw = bookmark?.GetPropertyResultAsString(AutoLinkHighlightersProp);
            if (string.IsNullOrEmpty(raw)) continue;
            foreach (var hl in raw.Split(
                [';'],
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                liveHighlighterGuids.Add(hl);
            }
        }

        // Deduplicate the caller's page set.
        var seen = new HashSet<string>(pageGuids, StringComparer.OrdinalIgnoreCase);
        var cleaned = 0;
        foreach (var pageGuid in seen)
        {
            if (string.IsNullOrEmpty(pageGuid)) continue;
            var page = _obvaVo.GetItem(pageGuid);
            if (page is null) continue;

            var childCount = page.ChildCount();
            // Children are walked backwards, so deleting one does not shift the indexes still to
            // be visited.
            for (var i = childCount - 1; i >= 0; i--)
            {
                var child = page.ChildItem(i);
                if (child is null) continue;
                // Match only AutoLink symbol highlighters.
                if (!string.Equals(child.ItemType, "Highlighter", StringComparison.OrdinalIgnoreCase)) continue;
                // Only highlighters that are both of type Highlighter and named as the AutoLink
                // symbol are touched. Hand-made highlighters on the same page survive even when no
                // bookmark lists them.
                if (!string.Equals(child.Name, AutoLinkSymbolHighlighterName, StringComparison.OrdinalIgnoreCase)) continue;

                // A surviving bookmark still claims this highlighter; leave it intact.
                if (liveHighlighterGuids.Contains(child.Guid)) continue;

                child.Delete();
                cleaned++;
            }
        }
        return cleaned;
    }

    private void TrackHighlighterOnBookmark(string bookmarkFullPath, string highlighterGuid)
    {
        var bookmark = _obvaVo.GetItem(bookmarkFullPath);
        if (bookmark is null)
        {
            return;
        }

        // Read existing list
        var existing = bookmark.GetPropertyResultAsString(AutoLinkHighlightersProp);
        // The GUIDs are kept as one ';'-joined string. CleanupBookmarkHighlighters and
        // CleanupOrphanedHighlighters split on ';' and trim, so this format has to stay in step
        // with both.
        var updated = string.IsNullOrEmpty(existing)
            ? highlighterGuid
            : existing + ";" + highlighterGuid;

        // An existing property has its formula set. A missing one is created as a string property,
        // because setting a formula on an absent property is not relied on here.
        if (bookmark.GetProperty(AutoLinkHighlightersProp) is not null)
        {
            bookmark.SetPropertyFormula(AutoLinkHighlightersProp, updated);
        }
        else
        {
            CreateNewProperty(bookmark, AutoLinkHighlightersProp, updated, PropertyTypes.ptString);
        }
    }
}
