using System;

namespace ObvaVo.API.Implementation
{
    /// <summary>
    /// Event sink for ObvaVo COM events using dynamic binding.
    /// Uses dynamic dispatch to avoid compile-time dependencies on event interface types.
    /// </summary>
    internal class ObvaVoEventSink : IDisposable
    {
        private readonly ObvaVoApplication _application;
        private readonly Action<string>? _logger;
        
        private object? _comObject;
        private bool _disposed;

        // The handlers HookEvents attached, kept so UnhookEvents can remove them again.
        private Action<string>? _itemChangeHandler;
        private Action<string>? _newItemHandler;
        private Action<string>? _deleteItemHandler;
        private Action? _jobOpenHandler;
        private Action? _jobCloseHandler;

        public ObvaVoEventSink(ObvaVoApplication application, Action<string>? logger = null)
        {
            _application = application;
            _logger = logger;
        }

        /// <summary>
        /// Hook events using dynamic late-binding to avoid COM interface type dependencies.
        /// </summary>
        public void HookEvents(object comObject)
        {
            _comObject = comObject;

            try
            {
                // Use dynamic event subscription - no type dependencies on ObvaVo interfaces
                Log("Attempting direct dynamic event subscription...");
                
                // Member access on a dynamic value is resolved at run time, so a missing event or
                // a handler signature mismatch surfaces as an exception inside this try rather
                // than at compile time.
                dynamic app = _comObject;

                // Subscribe to OnItemChange - just raises the event, doesn't re-fetch items
                Action<string> itemChangeHandler = new Action<string>((itemPath) =>
                {
                    Log($"🔥🔥🔥 EVENT FIRED: OnItemChange - {itemPath}");
                    _application.RaiseOnItemChange(itemPath);
                });
                // Each subscription runs in order; if one throws, the ones before it stay attached
                // and the ones after are skipped.
                app.OnItemChange += itemChangeHandler;
                _itemChangeHandler = itemChangeHandler;
                Log("✓ Subscribed to OnItemChange");

                // Subscribe to OnNewItem  
                Action<string> newItemHandler = new Action<string>((itemPath) =>
                {
                    Log($"🔥🔥🔥 EVENT FIRED: OnNewItem - {itemPath}");
                    _application.RaiseOnNewItem(itemPath);
                });
                app.OnNewItem += newItemHandler;
                _newItemHandler = newItemHandler;
                Log("✓ Subscribed to OnNewItem");

                // Subscribe to OnItemDelete
                Action<string> deleteItemHandler = new Action<string>((itemPath) =>
                {
                    Log($"🔥🔥🔥 EVENT FIRED: OnItemDelete - {itemPath}");
                    _application.RaiseOnItemDelete(itemPath);
                });
                app.OnItemDelete += deleteItemHandler;
                _deleteItemHandler = deleteItemHandler;
                Log("✓ Subscribed to OnItemDelete");

                // Subscribe to OnJobOpen
                Action jobOpenHandler = new Action(() =>
                {
                    Log("🔥🔥🔥 EVENT FIRED: OnJobOpen");
                    _application.RaiseOnJobOpen();
                });
                app.OnJobOpen += jobOpenHandler;
                _jobOpenHandler = jobOpenHandler;
                Log("✓ Subscribed to OnJobOpen");

                // Subscribe to OnJobClose
                Action jobCloseHandler = new Action(() =>
                {
                    Log("🔥🔥🔥 EVENT FIRED: OnJobClose");
                    _application.RaiseOnJobClose();
                });
                app.OnJobClose += jobCloseHandler;
                _jobCloseHandler = jobCloseHandler;
                Log("✓ Subscribed to OnJobClose");

                Log("✓ All event subscriptions completed");
            }
            catch (Exception ex)
            {
                // If dynamic binding fails, events may not be available or there's a runtime issue
                // Log it but don't crash the application
                Log($"⚠\uFE0F Event hookup failed: {ex.Message}");
                // Failures are logged and swallowed, so the caller cannot tell from HookEvents
                // whether any events were attached.
                Log($"Stack trace: {ex.StackTrace}");
            }
        }

        public void UnhookEvents()
        {
            // Returns early once Dispose has run, so a second call clears and logs nothing.
            if (_disposed) return;
            
            try
            {
                // The handlers HookEvents attached are removed, so the COM object no longer raises
                // them into _application; the stored reference is dropped first.
                dynamic? app = _comObject;
                _comObject = null;
                if (app != null)
                {
                    if (_itemChangeHandler != null) app.OnItemChange -= _itemChangeHandler;
                    if (_newItemHandler != null) app.OnNewItem -= _newItemHandler;
                    if (_deleteItemHandler != null) app.OnItemDelete -= _deleteItemHandler;
                    if (_jobOpenHandler != null) app.OnJobOpen -= _jobOpenHandler;
                    if (_jobCloseHandler != null) app.OnJobClose -= _jobCloseHandler;
                }
                Log("✓ Event references cleared");
            }
            catch (Exception ex)
            {
                Log($"Error unhooking events: {ex.Message}");
            }
        }

        private void Log(string message)
        {
            // With no logger given, logging does nothing.
            _logger?.Invoke(message);
        }

        public void Dispose()
        {
            if (_disposed) return;
            
            UnhookEvents();
            // The flag is set after UnhookEvents so that its early return does not skip the
            // clearing.
            _disposed = true;
        }
    }
}
