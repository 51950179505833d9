/*
 * Contract for running an async action in a progress window that passes it a reporter and a
 * cancellation token, with cancelling optional.
 */
using System.Threading;
using System.Windows;
using Wpf.Ui.Controls;

namespace NorbeTo.Services;

public interface IProgressWindowService {
	Task RunAsync(
		string title,
		string initialMessage,
		Func<IProgressReporter, CancellationToken, Task> action,
		bool canCancel = true);
}
