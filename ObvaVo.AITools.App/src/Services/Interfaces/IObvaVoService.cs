using System.Collections.Generic;
using System.Windows.Media.Imaging;
using ObvaVo.AITools.App.Models;

namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Wraps the legacy ObvaVo COM API for the items/sections/properties surface.
/// Each Begin*/End* / StartChange*/End* pair corresponds to a COM method and exists so
/// callers can batch a sequence of property/structure mutations and overlay a busy state.
/// Methods named after COM (BeginUpdate, EndUpdate, EndChangeGroup, etc.) preserve hints
/// at the underlying COM contract; expose direct equivalents for batched operations.
/// </summary>
public interface IObvaVoService
{
    // ==========================================
    // Connection State
    // ==========================================

    /// <summary>Whether the COM is connected AND activated (licensed for use)</summary>
    bool IsActivated { get; }

    /// <summary>
    /// Lightweight COM health check. Calls the COM API and treats HRESULT errors
    /// (e.g. RPC_E_DISCONNECTED) as a stale connection. Does not raise COMError.
    /// </summary>
    bool IsComHealthy();

    /// <summary>
    /// Attempts to reconnect to the ObvaVo COM API. Returns true if reconnection succeeded.
    /// </summary>
    bool TryReconnect();

    /// <summary>
    /// Prompts for activation if not already activated, checking subscription first.
    /// Shows activation dialog if needed. Returns true if activated (or already activated).
    /// </summary>
    bool PromptActivation();

    string ObvaVoEdition { get; }
    string ObvaVoVersion { get; }

    /// <summary>
    /// Gets the encrypted activation credentials for the AITools app.
    /// Returns null if not running in AITools mode.
    /// </summary>
    EncryptedActivationCredentials? GetEncryptedActivationCredentials();

    // ==========================================
    // Update Batching
    // ==========================================

    void BeginUpdate();
    /// <summary>
    /// EndUpdate must balance an earlier BeginUpdate on every path, including exceptions, so keep
    /// it in a finally block. IObvaVoTransactions wraps this pairing in a disposable scope that
    /// calls EndUpdate and then PostChanges.
    /// </summary>
    void EndUpdate();
    /// <summary>
    /// Same pairing rule as BeginUpdate/EndUpdate: every BeginFormulaUpdate needs exactly one
    /// EndFormulaUpdate, also placed in a finally block.
    /// </summary>
    void BeginFormulaUpdate();
    void EndFormulaUpdate();

    // ==========================================
    // Change History — Undo Grouping
    // ==========================================

    void StartChangeGroup(string groupName);
    /// <summary>
    /// PostChanges closes the group opened by StartChangeGroup, so the batch lands in undo history
    /// under that group name. The transaction scope calls it after EndUpdate, and new callers
    /// should keep that order.
    /// </summary>
    void PostChanges();

    // ==========================================
    // Window & Page State
    // ==========================================

    /// <summary>Window to use as the HWND owner for the other-window activation gate.
    /// Falls back to the foreground top-level window when the COM handle is unavailable.</summary>
    nint WindowHandle { get; }

    /// <summary>Handle of the visible ObvaVo sub-window (TQTMainForm) that owns the docks.</summary>
    nint ResolvedWindowHandle { get; set; }

    /// <summary>
    /// A zero handle is the Win32 null window, so check for it before passing this to window APIs.
    /// </summary>
    nint PageDockHandle { get; }

    /// <summary>Absolute path of the current source page file. Empty when no active PDF page.</summary>
    string CurrentPageFilePath { get; }

    /// <summary>
    /// Identifies the open job. This is the jobId to pass to CreateTakeoffItem when creating in the
    /// current job.
    /// </summary>
    string CurrentJobId { get; }
    /// <summary>ObvaVo's GetJobFolder — the per-job LocalData folder where job files live.
    /// Supporting docs land here so the API's TryResolveExisting (which probes
    /// folder + pageId.ext, NOT plain filename) can find them by basename.</summary>
    string CurrentJobFolder { get; }
    /// <summary>
    /// This is the active page's id, used as pageId for CreateTakeoffSection and
    /// CreateBackoutSection. Their points are 0–1 fractions scaled by pageWidth and pageHeight: on
    /// a 2000×1500 page, (0.25, 0.5) lands at pixel (500, 750). CurrentPagePdfPageIndex and
    /// GetPdfPageIndex return -1 when there is no PDF page, so check for it before indexing.
    /// </summary>
    string CurrentPageId { get; }

    /// <summary>0-based PDF page index of the current page. -1 if no page active or not a PDF page.</summary>
    int CurrentPagePdfPageIndex { get; }

    /// <summary>
    /// Resolves the 0-based PDF page index for a takeoff node's PageGUID via COM.
    /// Returns -1 on failure or when the page is not a PDF page.
    /// </summary>
    int GetPdfPageIndex(string pageGuid);

    // ==========================================
    // Takeoff Structure
    // ==========================================

    /// <summary>
    /// Creates a new takeoff item under the root or nested folder.
    /// Returns the GUID of the created item, or string.Empty on failure.
    /// </summary>
    string CreateTakeoffItem(string jobId, string name, string type, params string[] folderPath);

    /// <summary>
    /// Creates a new takeoff section under a takeoff item.
    /// Returns the GUID of the created section, or string.Empty on failure.
    /// Normalized coordinates (0.0–1.0) are converted to pixel space.
    /// </summary>
    string CreateTakeoffSection(
        string takeoffItemId,
        string pageId,
        List<BelveRia.SDK.Models.Common.Vector> points,
        int pageWidth,
        int pageHeight,
        List<double>? rotations = null);

    /// <summary>
    /// CreateTakeoffSection and CreateBackoutSection return an empty string on failure, so drop
    /// empty GUIDs from collected results before passing them here.
    /// </summary>
    void ShowSections(IEnumerable<string> sectionGuids);

    /// <summary>
    /// SaveScreenShotEx with maxPixelDim 0 keeps the native size, because rescaling only happens
    /// for values above zero. With maxPixelDim 1024, a 3000×2000 snapshot is scaled to fit, to
    /// about 1024×683, which keeps Bookmark Generator images within the 1024×1024 per-page limit.
    /// If a prompt dialog is shown while HideFullScreenCursor is in effect, call RestoreCursorState
    /// first, or the dialog is invisible and cannot be used.
    /// </summary>
    bool SaveScreenShot(string fileName, bool prompt = false);

    /// <summary>
    /// Screenshot with optional max-dimension downsample. When maxPixelDim &gt; 0
    /// and the native snapshot exceeds it, the image is rescaled to fit before
    /// writing to disk. Used by Bookmark Generator to keep input images under
    /// the BelveRia per-page request limit (1024x1024).
    /// </summary>
    bool SaveScreenShotEx(string fileName, bool prompt = false, int maxPixelDim = 0);

    // ==========================================
    // Bookmark Generator (File > AI Tools > Bookmark Generator)
    // ==========================================

    /// <summary>
    /// Returns the pages of the current job in document order, with each page's
    /// PDF page index resolved via the legacy COM API. Picks the first PDF
    /// extension per page (str_Panoramic > str_PDF > str_Splits, else upper-case
    /// fallback). Defensive: returns an empty list on any failure.
    /// </summary>
    List<PageEntry> LoadJobPages();

    /// <summary>
    /// Returns (guid, name, color) tuples for every Count item in the current job, read from
    /// the job's Takeoff Data.xml files; Color is the raw property string or null. Auto Count
    /// offers these as the existing items a count can be added to.
    /// </summary>
    List<(string Guid, string Name, string? Color)> GetAllCountItems();

    /// <summary>
    /// Generic per-page property read. Returns "" on failure.
    /// </summary>
    string GetPageProperty(string pageGuid, string group, string propertyName);

    /// <summary>
    /// Generic per-page property write. Used by Bookmark Generator to set the page
    /// name to the resolved sheet number (A101, S204, etc.).
    /// </summary>
    void SetPageProperty(string pageGuid, string group, string propertyName, string value);

    /// <summary>
    /// Hides the OS cursor and freezes mouse events. Modal dialogs (file
    /// OpenFileDialog, message boxes) called after this point are invisible and
    /// untouchable; the caller must call RestoreCursorState in finally before
    /// showing any dialog.
    /// </summary>
    void HideFullScreenCursor();

    /// <summary>
    /// Reverses HideFullScreenCursor. Safe to call when HideFullScreenCursor
    /// was never effectively applied (idempotent).
    /// </summary>
    void RestoreCursorState();

    /// <summary>
    /// Brings a page tab to the foreground by its PageGuid. Returns true on
    /// success. Returns false if the page is locked, hidden, or not found.
    /// </summary>
    bool MakePageActive(string pageGuid);

    /// <summary>
    /// Creates a bookmark item under the page's own folder so it renders as a child
    /// of the page. Returns (BookmarkGuid, Path).
    /// The bookmark spans the normalized rectangle (x1Norm, y1Norm)–(x2Norm, y2Norm);
    /// the fallback image size is used when the page dimensions cannot be read.
    /// </summary>
    (string Guid, string FullPath) CreateBookmark(
        string pageGuid, string name,
        double x1Norm, double y1Norm,
        double x2Norm, double y2Norm,
        int fallbackImageWidth, int fallbackImageHeight,
        string folderName = "");

    /// <summary>
    /// Creates a Symbol highlighter item under the bookmark, with LinkType=Bookmarks, AllPages=0.
    /// Path on create must be the bookmark's full path (LockAccess validates against it).
    /// Returns the new highlighter guid (empty on failure).
    /// </summary>
    string CreateSymbolHighlighter(
        string pageGuid,
        double centerXNorm, double centerYNorm,
        int fallbackImageWidth, int fallbackImageHeight,
        string bookmarkFullPath,
        int delphiColor, int transparency,
        string shape = "Box", int size = 32);

    /// <summary>
    /// Returns all existing bookmark items keyed by name → (Guid, Path).
    /// Walks the full job tree via GetAllBookmarks intersected with
    /// SearchTakeoffItemsByType("Bookmark") — matches whole-job scope that
    /// ObvaVoTakeoff.GetBookmarksRelatedToPage uses.
    /// </summary>
    Dictionary<string, (string Guid, string FullPath)> LoadExistingBookmarks();

    /// <summary>
    /// Deletes the item at the given path. Returns true on success.
    /// Used by the cascade cleanup when a skeleton bookmark is rejected or errors.
    /// </summary>
    bool DeleteItem(string guid);

    /// <summary>
    /// Removes every Item-type child highlighter (Symbol, Ellipse, Text, …)
    /// of the given bookmark. URL highlighters nested in the bookmark are
    /// left untouched — callers typically pair the highlighter cleanup
    /// with their own URL update. Returns the number of Item-type
    /// highlighters actually deleted.
    /// </summary>
    int CleanupBookmarkHighlighters(string bookmarkGuid);

    /// <summary>
    /// Sweeps the given pages for highlighters whose LinkType=Bookmarks and
    /// AllPages != -1 (the "single-page-scope" Bookmark Generator pattern)
    /// whose stored LinkData BookmarkGuid is no longer present on disk.
    /// Multi-page highlighters (AllPages=-1) are intentionally ignored —
    /// they're shared across the whole job and reconciliation for THEM
    /// is per-bookmark via CleanupBookmarkHighlighters.
    /// Returns the number of orphans actually deleted.
    /// </summary>
    int CleanupOrphanedHighlighters(
        IEnumerable<string> pageGuids,
        IReadOnlyDictionary<string, (string Guid, string FullPath)> existingBookmarks);

    /// <summary>
    /// Returns the page's pixel-space (width, height) — the same coordinate space
    /// used by GetBookmarkRect / GetBoundingBox / GetClipBoundries. For PDF pages
    /// ObvaVo rasterizes the PDF into this fixed coordinate system, so these
    /// dimensions are independent of the user's zoom / DPI. Returns null on failure.
    /// </summary>
    (int Width, int Height)? GetPageDimensions(string pageGuid);

    /// <summary>
    /// Drops every cache that depends on the active page. After a bookmark or
    /// highlighter creation, ObvaVo's PageDock / TakeoffTree / page-props cache
    /// reflect the new item only after one of these refreshes fires. The canonical
    /// refresh is HighlightTreeNode.NotifyAllControllers(Button=1024) — exposed as
    /// RefreshPages() on the COM class. Cheap-cache invalidation alone is not enough.
    /// </summary>
    void InvalidatePageCaches();

    /// <summary>
    /// Returns the page's rotation in degrees (0, 90, 180, 270) from ObvaVo's
    /// DocDataStore.GetPropertyDyn("RotationDegrees"). 0 on failure.
    /// </summary>
    int GetPageRotation(string pageGuid);

    /// <summary>
    /// Sets the default markup color to the given Delphi BGR color.
    /// Delphi color format: blue * 65536 + green * 256 + red
    /// </summary>
    void SetDefaultMarkupColor(int delphiColor);

    /// <summary>
    /// Restores the default markup color to the original black color.
    /// </summary>
    void RestoreDefaultMarkupColor();

    /// <summary>
    /// Lets the user draw a rectangle on the current page and crops that region of the page
    /// image into a temporary JPEG. Auto Count shows the crop as the reference symbol's preview
    /// and sends the box with the whole page it was drawn on.
    ///
    /// Returns null when the drawing is cancelled or the rectangle is empty or lies off the
    /// page image.
    ///
    /// On success returns (jpegPath, bbox, image) where bbox is the rectangle's
    /// (center_x, center_y, width, height) as 0..1 fractions of the page dimensions and
    /// image is the whole page image the crop was taken from.
    /// </summary>
    /// <param name="toolHint">The instruction ObvaVo shows the user while the rectangle is drawn.</param>
    (string ImagePath, System.Collections.Generic.List<double> BBox, BitmapSource SourceImage)? CaptureReferenceRegion(string toolHint);

    // ==========================================
    // Find Items and Create Backouts
    // ==========================================

    /// <summary>
    /// Creates a backout section under the specified parent section.
    /// Returns the GUID of the created backout, or empty string on failure.
    /// </summary>
    string CreateBackoutSection(
        string parentSectionGuid,
        string pageId,
        List<BelveRia.SDK.Models.Common.Vector> points,
        int pageWidth,
        int pageHeight);

    // ==========================================
    // Item Structure Queries
    // ==========================================

    /// <summary>
    /// Returns a single property's value for an item, or "" on failure.
    /// Used to read OperationalSigns, Input_Height, etc. on existing items.
    /// </summary>
    string GetItemProperty(string itemGuid, string propertyName);

    /// <summary>
    /// Returns a global setting's value via GetSetting, or "" on failure.
    /// Used to read AI_Option_Area_FT2, AI_Option_Linear_FT, etc.
    /// </summary>
    string GetSettingValue(string propertyName);

    /// <summary>
    /// Writes a dictionary of properties onto an item in one transaction.
    /// Used by Run Test Item to apply AI-suggested properties.
    /// </summary>
    void SetItemProperties(string itemGuid, Dictionary<string, string> properties);

    /// <summary>
    /// Changes the active shape on a count item. Calls DeleteShape on the
    /// target item, SetPlugItemProperty("Shapes", shapeXml), then SaveChanges.
    /// </summary>
    /// <param name="itemGuid">The count item's GUID</param>
    /// <param name="shapeName">Shape name (e.g., "Rectangle", "Star") — passed to DeleteShape</param>
    /// <param name="shapeXml">Full IPlugIn object XML to load (from ShapeXmlCache.GetShapeXml)</param>
    void ApplyCountShape(string itemGuid, string shapeName, string shapeXml);

    /// <summary>
    /// Gets the selected takeoff item from ObvaVo via GetSelectedTakeoffItem.
    /// Returns null if no item is selected.
    /// </summary>
    ObvaVo.AITools.App.Models.SelectedTakeoffItem? GetCurrentSelection();

    /// <summary>
    /// This takes either an item path or a GUID, like the pathOrGuid parameters of
    /// CreateItemFromExisting and CopyNonSectionChildren. Checking it first lets a caller stop
    /// before copying from an item that cannot be resolved.
    /// </summary>
    bool TryResolveItem(string pathOrGuid);

    /// <summary>Creates a copy of an existing item (via CopyTo) under the given parent; returns the new item's GUID.</summary>
    string CreateItemFromExisting(string sourceItemPathOrGuid, string targetParentGuid);

    /// <summary>
    /// Creates a new item derived from a file on disk. Handles RecreateJob shapes/files/supporting
    /// docs relocation and RAF ITEM_CLASS mutation. Returns the new item's GUID.
    /// </summary>
    string CreateItemFromTemplate(string? templateFilePath, string targetParentGuid, string itemType, string newItemName);

    /// <summary>
    /// Copies every non-section child of the source item into the target via CopyTo.
    /// Returns the number of children successfully copied.
    /// </summary>
    int CopyNonSectionChildren(string sourceItemPathOrGuid, string targetItemGuid);

    /// <summary>
    /// Replicates every section + its backout slots from the source item into
    /// the target item using the canonical duplicate primitive
    /// (ObvaVoHelper.DuplicateTakeoffSection — AddObject + sibling markup
    /// rows + AssignSectionToPage + PCM ClonePlacement bridge). Returns the
    /// number of parent sections successfully replicated (backouts that fail
    /// their individual copy are logged but the section still counts).
    /// </summary>
    int ReplicateSectionsFromItem(string sourceItemGuid, string targetItemGuid);

    /// <summary>
    /// Replicates the given section GUIDs into the target item. Used by
    /// Reassign-action callers where only a subset of selected sections
    /// should be copied. Per-section behavior matches ReplicateSectionsFromItem.
    /// </summary>
    int ReplicateSectionsByGuids(IReadOnlyCollection<string> sectionGuids, string targetItemGuid);

    // ==========================================
    // Sidebar Tree Services
    // ==========================================

    /// <summary>
    /// Gets the GUIDs of all selected items (via GetSelectedTakeoffSection).
    /// Returns empty list if none are selected.
    /// </summary>
    IReadOnlyList<string> GetSelectedSectionGuids(string? matchingParentItemClass = null);

    /// <summary>
    /// Enumerates all regular takeoff items in "My Takeoffs" folder.
    /// Filters out "Conditions" and "Page Symbols" folders.
    /// If itemClassFilter is provided, only returns items matching that class.
    /// </summary>
    IReadOnlyList<TakeoffNode> EnumerateTakeoffFolder(string? itemClassFilter);

    /// <summary>
    /// Returns existing section geometry on the given page filtered by item class.
    /// Uses GetSectionsByPageNDByItemClass (a May-2026 SDK 24.1.0.18 native method)
    /// parsed by the standard section markup schema (left_gu/top_gu etc.).
    /// Returns empty when no sections exist or the call/parse fails.
    /// </summary>
    IReadOnlyList<ExistingSectionGeometry> GetExistingSectionGeometry(
        string pageGuid, string sectionItemClass);

    /// <summary>Returns ObvaVo's per-user LocalData path, or empty when unavailable.</summary>
    string GetLocalDataPath();

    /// <summary>Returns all job storage locations from ObvaVo, or an empty list when unavailable.</summary>
    IReadOnlyList<StorageInfo> GetStorages();

    /// <summary>
    /// Gets the parent GUID of a takeoff item (subfolder or root object).
    /// </summary>
    string? GetItemParentGuid(string itemGuid);

    // ==========================================
    // Reassign Takeoff Preferences
    // ==========================================

    /// <summary>
    /// Gets the saved reassign takeoff preferences (delete-original, selected-parts-only).
    /// </summary>
    (bool DeleteOriginalItem, bool OnlySelectedSections) GetReassignTakeoffPreferences();

    /// <summary>
    /// Saves reassign takeoff preferences.
    /// </summary>
    void SetReassignTakeoffPreferences(bool deleteOriginalItem, bool onlySelectedSections);
}
