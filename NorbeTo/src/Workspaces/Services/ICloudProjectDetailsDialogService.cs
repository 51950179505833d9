/*
 * Dialog taking a title, name, optional folder and owner, and returning details or null.
 */
using System.Threading.Tasks;

namespace NorbeTo.Workspaces.Services;

public interface ICloudProjectDetailsDialogService
{
    Task<CloudProjectDetails?> ShowAsync(
        string title,
        string name,
        string? folder,
        string? ownerUserId);
}
