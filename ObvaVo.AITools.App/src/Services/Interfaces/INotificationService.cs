namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// Service for dispatching user notifications (toasts, progress, errors).
/// Replaces NoteToTheUser for callers other than MainViewModel; the in-app
/// dialog host registers itself as a UI sink during MainWindow construction.
/// </summary>
public interface INotificationService
{
    void ShowInfo(string message);
    void ShowSuccess(string message);
    void ShowError(string message);
    void ShowDownloadProgress(string message, double fraction);
    void Dismiss();
}
