/*
 * Navigates to a page type, with an optional parameter, inside the content control given to
 * SetContentArea.
 */
using System.Windows.Controls;

namespace NorbeTo.Services;

public interface ICustomPageNavigation
{
	void Navigate(Type page, object? parameter = null);
	void SetContentArea(ContentControl contentControl);
}
