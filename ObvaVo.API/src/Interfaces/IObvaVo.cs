using System;

namespace ObvaVo.API.Interfaces
{
    /// <summary>
    /// Main automation interface for ObvaVo.
    /// Mirrors the VBA ObvaVoApp interface.
    /// </summary>
    public interface IObvaVo : IDisposable
    {
        #region Version Information

        /// <summary>
        /// Gets the ObvaVo version information.
        /// </summary>
        string About { get; }

        /// <summary>
        /// Gets the current ObvaVo version.
        /// </summary>
        string CurrentVersion { get; }

        /// <summary>
        /// Gets the ObvaVo edition (Professional, Lite, QTO).
        /// </summary>
        string Edition { get; }

        /// <summary>
        /// Gets whether this is a beta version.
        /// </summary>
        bool IsBeta { get; }

        /// <summary>
        /// Checks if a specific product module is unlocked.
        /// </summary>
        bool IsUnlocked(string product, int majorVer, int minorVer, bool allowUnlock);

        #endregion

        #region Window/Application Handle

        /// <summary>
        /// Gets the ObvaVo window handle.
        /// </summary>
        nint Handle { get; }

        #endregion

        #region Job Management

        /// <summary>
        /// Gets whether a job is currently open.
        /// </summary>
        bool IsJobOpen { get; }

        /// <summary>
        /// Creates a new, clean job.
        /// </summary>
        /// <param name="jobName">The name of the new job.</param>
        /// <param name="templatePath">Optional path to a job template.</param>
        /// <returns>True if job was created successfully.</returns>
        bool NewJobEx(string jobName, string? templatePath = null);

        /// <summary>
        /// Opens an existing ObvaVo job.
        /// </summary>
        /// <param name="filePath">Path to the .pppx job file.</param>
        /// <param name="readOnly">Open in read-only mode.</param>
        /// <returns>True if job was opened successfully.</returns>
        bool OpenJobEx(string filePath, bool readOnly = false);

        /// <summary>
        /// Closes the current job.
        /// </summary>
        void CloseJob();

        #endregion

        #region Item Navigation and Manipulation

        /// <summary>
        /// Gets the root item of the current ObvaVo job.
        /// </summary>
        IItem? Root { get; }

        /// <summary>
        /// Gets an item by its object path.
        /// </summary>
        /// <param name="itemPath">The object path (e.g., "/Pages/Page 1/Area 1").</param>
        /// <returns>The item at the specified path, or null if not found.</returns>
        IItem? GetItem(string itemPath);

        /// <summary>
        /// Appends a new object to the specified parent object.
        /// </summary>
        /// <param name="parentItem">The parent object.</param>
        /// <param name="itemType">The object type to create.</param>
        /// <param name="itemName">Optional name for the new object.</param>
        /// <returns>The newly created item.</returns>
        IItem NewItem(IItem parentItem, string itemType, string itemName = "");

        /// <summary>
        /// Appends a new object based on a template.
        /// </summary>
        /// <param name="parentItem">The parent object.</param>
        /// <param name="itemType">The object type to create.</param>
        /// <param name="itemName">The name for the new object.</param>
        /// <param name="templatePath">Path to the template file.</param>
        /// <returns>The newly created item.</returns>
        IItem NewItemEx(IItem parentItem, string itemType, string itemName, string templatePath);

        /// <summary>
        /// Deletes the specified item.
        /// </summary>
        /// <param name="item">The item to delete.</param>
        /// <returns>True if the item was deleted successfully.</returns>
        bool DeleteItem(IItem item);

        /// <summary>
        /// Copies an object to a new location.
        /// </summary>
        /// <param name="sourceItem">The object to copy.</param>
        /// <param name="targetParent">The parent for the copied object.</param>
        /// <returns>The copied item.</returns>
        IItem CopyItem(IItem sourceItem, IItem targetParent);

        #endregion

        #region Property Management

        /// <summary>
        /// Gets a property object by name.
        /// </summary>
        /// <param name="item">The item containing the property.</param>
        /// <param name="propertyName">The property name.</param>
        /// <returns>The property object.</returns>
        IPropertyObject GetProperty(IItem item, string propertyName);

        /// <summary>
        /// Gets the result of a property as a string.
        /// </summary>
        string GetPropertyResultAsString(IItem item, string propertyName);

        /// <summary>
        /// Gets the result of a property as a double.
        /// </summary>
        double GetPropertyResultAsFloat(IItem item, string propertyName);

        /// <summary>
        /// Gets the result of a property as an integer.
        /// </summary>
        int GetPropertyResultAsInteger(IItem item, string propertyName);

        /// <summary>
        /// Gets the result of a property as a boolean.
        /// </summary>
        bool GetPropertyResultAsBoolean(IItem item, string propertyName);

        /// <summary>
        /// Sets the formula for a property.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="propertyName">The property name.</param>
        /// <param name="formula">The formula to set.</param>
        /// <returns>True if successful.</returns>
        bool SetPropertyFormula(IItem item, string propertyName, string formula);

        /// <summary>
        /// Gets the formula for a property.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="propertyName">The property name.</param>
        /// <returns>The property formula.</returns>
        string GetPropertyFormula(IItem item, string propertyName);

        /// <summary>
        /// Deletes a user-defined property.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <param name="propertyName">The property name to delete.</param>
        /// <returns>True if successful.</returns>
        bool DeleteProperty(IItem item, string propertyName);

        #endregion

        #region UI and Selection

        /// <summary>
        /// Gets the currently selected page (drawing).
        /// </summary>
        IItem? SelectedPage();

        /// <summary>
        /// Changes the active page to the one with the specified GUID.
        /// </summary>
        /// <param name="pageGuid">The page GUID.</param>
        /// <returns>True if successful.</returns>
        bool MakePageActive(string pageGuid);

        /// <summary>
        /// Saves a screenshot of the active ObvaVo window.
        /// </summary>
        bool SaveScreenShot(string fileName, bool prompt = false);

        /// <summary>
        /// Saves a screenshot of the active window with resize option.
        /// </summary>
        bool SaveScreenShotEx(string fileName, bool prompt = false, int maxPixelDim = 0);

        /// <summary>
        /// Gets the single object the user has selected.
        /// </summary>
        IItem? SelectedItem();

        /// <summary>
        /// Gets the list of objects the user has selected.
        /// </summary>
        ISelectionList? SelectionList();

        /// <summary>
        /// Displays instructions to the user and returns the selected point.
        /// </summary>
        IPoint? GetPoint(string toolHint);

        /// <summary>
        /// Displays instructions to the user and returns the selected line.
        /// </summary>
        ILine? GetLine(string toolHint);

        /// <summary>
        /// Gets the rectangle area within a line.
        /// </summary>
        int GetRect(string toolHint, out ILine? line);

        #endregion

        #region Event Handling

        /// <summary>Raised when a job is closed.</summary>
        event EventHandler OnClose;

        /// <summary>Raised when current job has been changed via Windows Explorer drag/drop.</summary>
        event EventHandler OnCopyItem;

        /// <summary>Raised when user selects a different digitizer section.</summary>
        event EventHandler OnDigitizerSectionChanged;

        /// <summary>Raised when user finished recording an object.</summary>
        event EventHandler<ItemEventArgs> OnDoneRecording;

        /// <summary>Raised when user finished recording an object and ending recording.</summary>
        event EventHandler<ItemEventArgs> OnDoneRecordingDigitizer;

        /// <summary>Raised when an object has been modified.</summary>
        event EventHandler<ItemEventArgs> OnItemChange;

        /// <summary>Raised when an object is being deleted.</summary>
        event EventHandler<ItemEventArgs> OnItemDelete;

        /// <summary>Raised when job is closing.</summary>
        event EventHandler OnJobClose;

        /// <summary>Raised when a job is completely opened.</summary>
        event EventHandler OnJobOpen;

        /// <summary>Raised when a new object has been created.</summary>
        event EventHandler<ItemEventArgs> OnNewItem;

        /// <summary>Raised when a job is loading.</summary>
        event EventHandler OnNewJob;

        /// <summary>Raised when the user changes the active page.</summary>
        event EventHandler OnSelectedPageChange;

        /// <summary>Raised when the user changes the current selection via SelectionList.</summary>
        event EventHandler OnSelectedSelectionChanged;

        /// <summary>Raised when the user changes the current selection.</summary>
        event EventHandler OnSelectionChanged;

        #endregion

        #region Performance Optimization

        /// <summary>
        /// Stops updating the project tree. Useful for optimizing bulk code operations.
        /// </summary>
        void BeginUpdate();

        /// <summary>
        /// Resumes updating the project tree after BeginUpdate.
        /// </summary>
        void EndUpdate();

        /// <summary>
        /// Stops updating measurements and formulas until EndFormulaUpdate is called.
        /// </summary>
        void BeginFormulaUpdate();

        /// <summary>
        /// Re-enables updating formulas and measurements after BeginFormulaUpdate.
        /// </summary>
        void EndFormulaUpdate();

        #endregion
    }
}
