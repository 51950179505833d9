/*
 * String tags naming the project node kinds, including a separate dummyMedia kind.
 */
namespace NorbeTo.Workspaces.Dto;

public static class ProjectNodeKinds
{
    public const string Media = "media";

    public const string DummyMedia = "dummyMedia";

    public const string Bitmap = "bitmap";

    public const string Group = "group";
}
