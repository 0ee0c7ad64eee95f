/*
 * Contract for an overlay shown with a message, then hidden.
 */
namespace ObvaVo.AITools.App.Services.Interfaces;

public interface IUpdatingCanvasOverlay
{
    void Show(string message);
    void Hide();
}
