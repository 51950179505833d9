/*
 * Class carrying a single Guid, settable only at initialization.
 */
namespace NorbeTo.Domain.Media;

public class MediaDeleteNotification
{
    public Guid Id { get; init; }
}
