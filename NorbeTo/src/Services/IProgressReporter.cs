/*
 * Contract for reporting progress as indeterminate, as a message, or as a fraction.
 */
namespace NorbeTo.Services;

public interface IProgressReporter {
	void Indeterminate();
	void Message(string message);
	void Progress(double value01); // 0..1
}
