namespace Pnyx.ViewModels.Main.Toasts;

/// <summary>
/// Shows a short-lived notice with a title and a body.
/// </summary>
public interface IToastService
{
    /// <summary>
    /// Adds a toast; may be called from any thread.
    /// </summary>
    void Enqueue(string title, string body);
}
