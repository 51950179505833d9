/*
 * Gives a window a settable dependency-injection service scope.
 */
using Microsoft.Extensions.DependencyInjection;

namespace NorbeTo.Core;

public interface IAppWindow
{
    IServiceScope ServiceScope { get; set; }
}
