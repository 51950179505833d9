/*
 * Names asset folders; each Description holds the folder's relative path.
 */
using System.ComponentModel;

namespace NorbeTo.Core.Assets;

public enum AssetFolder
{
    [Description("resource/announcement")]
    Announcement,
    [Description("resource")]
    Root
}
