using System;
using System.Runtime.InteropServices;
using ObvaVo.API.Interfaces;

namespace ObvaVo.API.Implementation;

/// <summary>
/// Main COM wrapper for ObvaVoForms Application.
/// Provides .NET wrapper around the COM object with event support.
/// </summary>
public class ObvaVoApplication : IObvaVo, IDisposable
{
    private dynamic _comObject;
    private bool _disposed;
    private ObvaVoEventSink _eventSink;
    private readonly Action<string> _logger;
    private readonly bool _enableEvents;

    // P/Invoke declarations for direct COM access
    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string lpszProgID, out Guid pclsid);

    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(
        ref Guid rclsid,
        IntPtr pvReserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppunk);

    /// <summary>
    /// Initializes a new instance of the ObvaVoApplication class.
    /// Connects to the existing ObvaVo instance or creates a new one if not running.
    /// </summary>
    /// <param name="logger">Optional logger for debugging</param>
    /// <param name="enableEvents">Whether to enable event sink (default: true)</param>
    public ObvaVoApplication(Action<string> logger = null, bool enableEvents = true)
    {
        _logger = logger;
        _enableEvents = enableEvents;
        Initialize();
    }

    /// <summary>
    /// Initializes a new instance with an existing COM object.
    /// </summary>
    /// <param name="comObject">Existing ObvaVo COM object</param>
    /// <param name="logger">Optional logger for debugging</param>
    /// <param name="enableEvents">Whether to enable event sink (default: true)</param>
    public ObvaVoApplication(object comObject, Action<string> logger = null, bool enableEvents = true)
    {
        _logger = logger;
        _enableEvents = enableEvents;
        // This constructor skips Initialize, so the event sink is hooked here on the given object.
        _comObject = comObject ?? throw new ArgumentNullException(nameof(comObject));
        if (_enableEvents)
        {
            _eventSink = new ObvaVoEventSink(this, _logger);
            _eventSink.HookEvents(_comObject);
        }
    }

    private void Initialize()
    {
        // Try multiple ProgIDs to find the ObvaVo version installed on this machine
        // Prefer the newer version first, then fall back to the older one
        var progIDs = new[]
        {
            "ObvaVo10.ObvaVo",    // v10 specific
            "ObvaVo9.ObvaVo",     // v9 specific (fallback for compatibility)
        };

        // Only the exception from the last failing ProgID is kept and becomes the inner exception
        // of the final COMException.
        Exception lastException = null;

        // ProgIDs are tried in array order, and the first one that attaches or creates an instance
        // wins; later ProgIDs are never tried after a success.
        foreach (var progID in progIDs)
        {
            try
            {
                _logger?.Invoke($"Attempting to connect to ObvaVo using ProgID: {progID}");

                // Try to get CLSID
                if (CLSIDFromProgID(progID, out Guid clsid) == 0)
                {
                    // Try to connect to running instance
                    try
                    {
                        // With PreserveSig false, a failed HRESULT from GetActiveObject is thrown
                        // as a COMException, which the inner catch treats as "not running" and
                        // falls through to creating a new instance.
                        GetActiveObject(ref clsid, IntPtr.Zero, out object activeObj);
                        if (activeObj != null)
                        {
                            _comObject = activeObj;
                            _logger?.Invoke($"✓ Connected to running ObvaVo instance via GetActiveObject({progID})");

                            // Setup event sink on the running instance
                            if (_enableEvents)
                            {
                                // The sink is created only after _comObject is set, because
                                // HookEvents is given that object and raises events back through
                                // this instance.
                                _eventSink = new ObvaVoEventSink(this, _logger);
                                _eventSink.HookEvents(_comObject);
                            }
                            return;
                        }
                    }
                    catch (COMException)
                    {
                        // Instance not running, will try to create new one
                        _logger?.Invoke($"No running instance found for {progID}");
                    }
                }

                // If no running instance, create new one using Type.GetTypeFromProgID
                _logger?.Invoke($"Attempting to create new instance with {progID}...");
                // GetTypeFromProgID returns null for an unregistered ProgID, which leads to the
                // "Could not initialize" log and moves on to the next ProgID.
                var progIDType = Type.GetTypeFromProgID(progID);
                if (progIDType != null)
                {
                    _comObject = Activator.CreateInstance(progIDType);
                    if (_comObject != null)
                    {
                        _logger?.Invoke($"✓ Created new ObvaVo instance via ProgID({progID})");

                        // Setup event sink on new instance
                        if (_enableEvents)
                        {
                            _eventSink = new ObvaVoEventSink(this, _logger);
                            _eventSink.HookEvents(_comObject);
                        }
                        return;
                    }
                }

                _logger?.Invoke($"Could not initialize with ProgID: {progID}");
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"Error with ProgID {progID}: {ex.Message}");
                lastException = ex;
                // Continue to next ProgID
            }
        }

        // If we get here, neither ProgID worked
        string errorMsg = $"Unable to initialize ObvaVo. Tried ProgIDs: {string.Join(", ", progIDs)}. " +
                         $"Ensure ObvaVo is installed and properly registered. " +
                         $"Last error: {lastException?.Message}";
        _logger?.Invoke(errorMsg);
        // Reached only when every ProgID failed; lastException may be null if no ProgID threw and
        // each one simply failed to resolve or create.
        throw new COMException(errorMsg, lastException);
    }

    #region Application Properties

    /// <inheritdoc/>
    public string About
    {
        get
        {
            if (_comObject == null) return string.Empty;
            try
            {
                // Reflection is used instead of the dynamic binder for About, and any failure, or
                // a null result, becomes an empty string.
                return _comObject.GetType().InvokeMember("About", System.Reflection.BindingFlags.GetProperty, null, _comObject, null)?.ToString() ?? string.Empty;
            }
            catch { return string.Empty; }
        }
    }

    /// <inheritdoc/>
    public string CurrentVersion => _comObject?.CurrentVersion ?? string.Empty;

    /// <inheritdoc/>
    public string Edition => _comObject?.Edition ?? string.Empty;

    /// <inheritdoc/>
    public bool IsBeta => _comObject?.IsBeta ?? false;


    /// <inheritdoc/>
    public bool IsUnlocked(string product, int majorVer, int minorVer, bool allowUnlock)
    {
        if (_comObject == null) return false;
        try
        {
            // The dynamic call is tried first; if it throws, the same call is retried through
            // reflection, and a second failure reports not unlocked.
            return _comObject.IsUnlocked(product, majorVer, minorVer, allowUnlock);
        }
        catch
        {
            try
            {
                return Convert.ToBoolean(_comObject.GetType().InvokeMember("IsUnlocked", System.Reflection.BindingFlags.InvokeMethod, null, _comObject, new object[] { product, majorVer, minorVer, allowUnlock }));
            }
            catch { return false; }
        }
    }


    /// <inheritdoc/>
    public IntPtr Handle
    {
        get
        {
            if (_comObject == null) return IntPtr.Zero;
            try
            {
                // The handle is read as a 64-bit value before being turned into an IntPtr; any
                // failure yields IntPtr.Zero.
                return (IntPtr)Convert.ToInt64(_comObject.GetType().InvokeMember("Handle", System.Reflection.BindingFlags.GetProperty, null, _comObject, null));
            }
            catch { return IntPtr.Zero; }
        }
    }

    /// <inheritdoc/>
    public bool IsJobOpen => _comObject?.IsJobOpen ?? false;

    #endregion

    #region Job Management

    /// <inheritdoc/>
    public bool NewJobEx(string jobName, string templatePath = null)
    {
        // A null templatePath is passed as an empty string, since the COM method receives a string
        // rather than null.
        try { return _comObject?.NewJobEx(jobName, templatePath ?? string.Empty) ?? false; }
        catch { return false; }
    }

    /// <inheritdoc/>
    public bool OpenJobEx(string filePath, bool readOnly = false)
    {
        try { return _comObject?.OpenJobEx(filePath, readOnly) ?? false; }
        catch { return false; }
    }

    /// <inheritdoc/>
    public void CloseJob() => _comObject?.CloseJob();

    #endregion

    #region Item Navigation

    /// <inheritdoc/>
    public IItem Root => new ItemWrapper(_comObject?.Root);

    /// <inheritdoc/>
    public IItem GetItem(string itemPath)
    {
        // A null result, or no COM object at all, gives a null IItem rather than a wrapper around
        // null.
        var comItem = _comObject?.GetItem(itemPath);
        return comItem != null ? new ItemWrapper(comItem) : null;
    }

    /// <inheritdoc/>
    public IItem NewItem(IItem parentItem, string itemType, string itemName = "")
    {
        // The parent must be an ItemWrapper; any other IItem implementation throws
        // InvalidCastException here. The same cast rule applies to every method that takes an
        // IItem.
        var comParent = ((ItemWrapper)parentItem).ComObject;
        var comItem = _comObject?.NewItem(comParent, itemType, itemName);
        // Unlike GetItem, a null COM result is still wrapped, so callers get an ItemWrapper whose
        // underlying object may be null.
        return new ItemWrapper(comItem);
    }

    /// <inheritdoc/>
    public IItem NewItemEx(IItem parentItem, string itemType, string itemName, string templatePath)
    {
        var comParent = ((ItemWrapper)parentItem).ComObject;
        var comItem = _comObject?.NewItemEx(comParent, itemType, itemName, templatePath);
        return new ItemWrapper(comItem);
    }

    /// <inheritdoc/>
    public bool DeleteItem(IItem item)
    {
        try
        {
            // The cast sits inside the try, so a non-ItemWrapper item returns false here instead
            // of throwing.
            var comItem = ((ItemWrapper)item).ComObject;
            return _comObject?.DeleteItem(comItem) ?? false;
        }
        catch { return false; }
    }

    /// <inheritdoc/>
    public IItem CopyItem(IItem sourceItem, IItem targetParent)
    {
        var comSource = ((ItemWrapper)sourceItem).ComObject;
        var comTarget = ((ItemWrapper)targetParent).ComObject;
        var comCopy = _comObject?.CopyItem(comSource, comTarget);
        return new ItemWrapper(comCopy);
    }

    #endregion

    #region Property Management

    /// <inheritdoc/>
    public IPropertyObject GetProperty(IItem item, string propertyName)
    {
        var comItem = ((ItemWrapper)item).ComObject;
        var property = _comObject?.GetProperty(comItem, propertyName);
        // The COM result is not wrapped; a value that does not implement IPropertyObject comes
        // back as null.
        return property as IPropertyObject;
    }

    /// <inheritdoc/>
    public string GetPropertyResultAsString(IItem item, string propertyName)
    {
        var comItem = ((ItemWrapper)item).ComObject;
        return _comObject?.GetPropertyResultAsString(comItem, propertyName);
    }

    /// <inheritdoc/>
    public double GetPropertyResultAsFloat(IItem item, string propertyName)
    {
        var comItem = ((ItemWrapper)item).ComObject;
        // With no COM object the result defaults to 0.0; COM exceptions are not caught and reach
        // the caller.
        return _comObject?.GetPropertyResultAsFloat(comItem, propertyName) ?? 0.0;
    }

    /// <inheritdoc/>
    public int GetPropertyResultAsInteger(IItem item, string propertyName)
    {
        var comItem = ((ItemWrapper)item).ComObject;
        return _comObject?.GetPropertyResultAsInteger(comItem, propertyName) ?? 0;
    }

    /// <inheritdoc/>
    public bool GetPropertyResultAsBoolean(IItem item, string propertyName)
    {
        var comItem = ((ItemWrapper)item).ComObject;
        return _comObject?.GetPropertyResultAsBoolean(comItem, propertyName) ?? false;
    }

    /// <inheritdoc/>
    public bool SetPropertyFormula(IItem item, string propertyName, string formula)
    {
        try
        {
            var comItem = ((ItemWrapper)item).ComObject;
            return _comObject?.SetPropertyFormula(comItem, propertyName, formula) ?? false;
        }
        catch { return false; }
    }

    /// <inheritdoc/>
    public string GetPropertyFormula(IItem item, string propertyName)
    {
        var comItem = ((ItemWrapper)item).ComObject;
        return _comObject?.GetPropertyFormula(comItem, propertyName);
    }

    /// <inheritdoc/>
    public bool DeleteProperty(IItem item, string propertyName)
    {
        try
        {
            var comItem = ((ItemWrapper)item).ComObject;
            return _comObject?.DeleteProperty(comItem, propertyName) ?? false;
        }
        catch { return false; }
    }

    #endregion

    #region UI and Selection

    /// <inheritdoc/>
    public IItem SelectedPage()
    {
        var comPage = _comObject?.SelectedPage();
        return comPage != null ? new ItemWrapper(comPage) : null;
    }

    /// <inheritdoc/>
    public bool MakePageActive(string pageGuid)
    {
        // MakePageActive returns nothing from COM, so true only means the call did not throw, and
        // it is also true when there is no COM object.
        try { _comObject?.MakePageActive(pageGuid); return true; }
        catch { return false; }
    }

    /// <inheritdoc/>
    public bool SaveScreenShot(string fileName, bool prompt = false)
    {
        try { return _comObject?.SaveScreenShot(fileName, prompt) ?? false; }
        catch { return false; }
    }

    /// <inheritdoc/>
    public bool SaveScreenShotEx(string fileName, bool prompt = false, int maxPixelDim = 0)
    {
        // maxPixelDim is passed through unchanged; its default of 0 is whatever the COM method
        // takes zero to mean.
        try { return _comObject?.SaveScreenShotEx(fileName, prompt, maxPixelDim) ?? false; }
        catch { return false; }
    }

    /// <inheritdoc/>
    public IItem SelectedItem()
    {
        var comItem = _comObject?.SelectedItem();
        return comItem != null ? new ItemWrapper(comItem) : null;
    }

    /// <inheritdoc/>
    public ISelectionList SelectionList()
    {
        var comList = _comObject?.SelectionList();
        return comList != null ? new SelectionListWrapper(comList) : null;
    }

    /// <inheritdoc/>
    public IPoint GetPoint(string toolHint)
    {
        try
        {
            // Any COM failure during point capture, such as a cancelled pick, comes back as null
            // rather than an exception.
            var comPoint = _comObject?.GetPoint(toolHint);
            return comPoint != null ? new PointWrapper(comPoint) : null;
        }
        catch { return null; }
    }

    /// <inheritdoc/>
    public ILine GetLine(string toolHint)
    {
        try
        {
            var comLine = _comObject?.GetLine(toolHint);
            return comLine != null ? new LineWrapper(comLine) : null;
        }
        catch { return null; }
    }

    /// <inheritdoc/>
    public int GetRect(string toolHint, out ILine line)
    {
        // The status is derived only from whether a rectangle came back: 1 with a line, 0 with
        // line set to null.
        var comLine = _comObject?.GetRect(toolHint);
        line = comLine != null ? new LineWrapper(comLine) : null;
        return comLine != null ? 1 : 0;
    }

    #endregion

    #region Updates

    /// <inheritdoc/>
    public void BeginUpdate() => _comObject?.BeginUpdate();

    /// <inheritdoc/>
    public void EndUpdate() => _comObject?.EndUpdate();

    /// <inheritdoc/>
    public void BeginFormulaUpdate() => _comObject?.BeginFormulaUpdate();

    /// <inheritdoc/>
    public void EndFormulaUpdate() => _comObject?.EndFormulaUpdate();

    #endregion

    #region Events

    /// <summary>
    /// Raised when the ObvaVo application is closing
    /// </summary>
    public event EventHandler OnClose;

    /// <summary>
    /// Raised when an item is copied
    /// </summary>
    public event EventHandler OnCopyItem;

    /// <summary>
    /// Raised when the digitizer section changes
    /// </summary>
    public event EventHandler OnDigitizerSectionChanged;

    /// <summary>
    /// Raised when recording is done
    /// </summary>
    public event EventHandler<ItemEventArgs> OnDoneRecording;

    /// <summary>
    /// Raised when digitizer recording is done
    /// </summary>
    public event EventHandler<ItemEventArgs> OnDoneRecordingDigitizer;

    /// <summary>
    /// Raised when an item changes
    /// </summary>
    public event EventHandler<ItemEventArgs> OnItemChange;

    /// <summary>
    /// Raised when an item is deleted
    /// </summary>
    public event EventHandler<ItemEventArgs> OnItemDelete;

    /// <summary>
    /// Raised when the job closes
    /// </summary>
    public event EventHandler OnJobClose;

    /// <summary>
    /// Raised when a job is opened
    /// </summary>
    public event EventHandler OnJobOpen;

    /// <summary>
    /// Raised when a new item is created
    /// </summary>
    public event EventHandler<ItemEventArgs> OnNewItem;

    /// <summary>
    /// Raised when a new job is created
    /// </summary>
    public event EventHandler OnNewJob;

    /// <summary>
    /// Raised when the selected page changes
    /// </summary>
    public event EventHandler OnSelectedPageChange;

    /// <summary>
    /// Raised when selection changes
    /// </summary>
    public event EventHandler OnSelectedSelectionChanged;

    /// <summary>
    /// Raised when the selection changes
    /// </summary>
    public event EventHandler OnSelectionChanged;

    // Methods to invoke events (called by COM event sink)
    internal void RaiseOnClose() => OnClose?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// These are called by the event sink, so the handlers run on whatever thread the COM event
    /// arrives on.
    /// </summary>
    internal void RaiseOnCopyItem() => OnCopyItem?.Invoke(this, EventArgs.Empty);
    internal void RaiseOnDigitizerSectionChanged() => OnDigitizerSectionChanged?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Item events pass along the item path given by the sink; handlers have to resolve it through
    /// GetItem themselves.
    /// </summary>
    internal void RaiseOnDoneRecording(string itemPath) => OnDoneRecording?.Invoke(this, new ItemEventArgs(itemPath));
    internal void RaiseOnDoneRecordingDigitizer(string itemPath) => OnDoneRecordingDigitizer?.Invoke(this, new ItemEventArgs(itemPath));
    internal void RaiseOnItemChange(string itemPath) => OnItemChange?.Invoke(this, new ItemEventArgs(itemPath));
    internal void RaiseOnItemDelete(string itemPath) => OnItemDelete?.Invoke(this, new ItemEventArgs(itemPath));
    internal void RaiseOnJobClose() => OnJobClose?.Invoke(this, EventArgs.Empty);
    internal void RaiseOnJobOpen() => OnJobOpen?.Invoke(this, EventArgs.Empty);
    internal void RaiseOnNewItem(string itemPath) => OnNewItem?.Invoke(this, new ItemEventArgs(itemPath));
    internal void RaiseOnNewJob() => OnNewJob?.Invoke(this, EventArgs.Empty);
    internal void RaiseOnSelectedPageChange() => OnSelectedPageChange?.Invoke(this, EventArgs.Empty);
    internal void RaiseOnSelectedSelectionChanged() => OnSelectedSelectionChanged?.Invoke(this, EventArgs.Empty);
    internal void RaiseOnSelectionChanged() => OnSelectionChanged?.Invoke(this, EventArgs.Empty);

    #endregion

    #region IDisposable

    /// <summary>
    /// Disposes the ObvaVo COM object
    /// </summary>
    public void Dispose()
    {
        // Dispose also runs from the finalizer, so this guard keeps a second call from unhooking
        // or releasing twice; after disposal every member sees a null COM object and returns its
        // empty default.
        if (_disposed) return;

        // Unhook events first
        _eventSink?.UnhookEvents();
        _eventSink = null;

        if (_comObject != null)
        {
            // Release failures are swallowed so disposal always finishes and marks the instance
            // disposed, even when the application has already exited.
            try { System.Runtime.InteropServices.Marshal.ReleaseComObject(_comObject); } catch { }
            _comObject = null;
        }

        _disposed = true;
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// The finalizer reuses Dispose, which unhooks events and releases the COM object from the
    /// finalizer thread if the caller never disposed.
    /// </summary>
    ~ObvaVoApplication() => Dispose();

    #endregion
}
