namespace ObvaVo.AITools.App.Services.Interfaces;

/// <summary>
/// A batch of host writes opened by <see cref="IObvaVoTransactions.Begin(string, string)"/>; disposing
/// it posts the changes, ends the update and hides the busy overlay.
/// </summary>
public interface IObvaVoMutationScope : IDisposable
{
}
