/*
 * Accepts a single parameter object, which may be null.
 */
namespace NorbeTo.ViewModels;

public interface IParameterReceiver
{
    void ReceiveParameter(object? parameter);
}
