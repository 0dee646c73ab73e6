namespace RALMEFEN.Devices.Factory;

/// <summary>
/// Asks the user while a device operation runs.
/// </summary>
public interface IUserPromptRequest<TMessage, TResult>
{
    TResult OnUserInputRequest(TMessage message);

    bool OnCancel();
}
