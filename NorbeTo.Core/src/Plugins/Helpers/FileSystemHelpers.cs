using System.Linq;

namespace NorbeTo.Core.Plugins.Helpers;

/// <summary>
/// Copies a bundled plugin folder into a host folder, checks the copy and takes it back out again.
/// Every operation works on the files of the source folder only, so other files in the target are
/// never touched. Access and IO failures are thrown to the caller, which reports them as a running
/// host holding the files.
/// </summary>
public static class FileSystemHelpers
{
    /// <summary>
    /// Copies every file under <paramref name="sourceFolder"/> to the same relative path under
    /// <paramref name="targetFolder"/>, creating the folders on the way. Returns false when the
    /// source folder is missing. With <paramref name="overwrite"/> false, a target file that already
    /// holds the source's bytes is left as it is and any other is replaced, so a retry finishes
    /// what an earlier copy left, stale files included.
    /// </summary>
    public static bool CopyFolderContents(string sourceFolder, string targetFolder, bool overwrite)
    {
        if (!Directory.Exists(sourceFolder))
        {
            return false;
        }

        foreach (string sourceFile in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            string targetFile = Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, sourceFile));
            if (!overwrite && SameBytes(sourceFile, new FileInfo(targetFile)))
            {
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(targetFile)!);
            File.Copy(sourceFile, targetFile, true);
        }

        return true;
    }

    /// <summary>
    /// True when every file under <paramref name="sourceFolder"/> is present under
    /// <paramref name="targetFolder"/> with the same bytes. Extra files in the target do not count.
    /// </summary>
    public static bool VerifyContents(string sourceFolder, string targetFolder)
    {
        if (!Directory.Exists(sourceFolder))
        {
            return false;
        }

        foreach (string sourceFile in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            if (!SameBytes(sourceFile, new FileInfo(Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, sourceFile)))))
            {
                return false;
            }
        }

        return true;
    }

    private static bool SameBytes(string sourceFile, FileInfo target)
        => target.Exists
           && target.Length == new FileInfo(sourceFile).Length
           && File.ReadAllBytes(sourceFile).AsSpan().SequenceEqual(File.ReadAllBytes(target.FullName));

    /// <summary>
    /// Deletes from <paramref name="targetFolder"/> every file that <paramref name="sourceFolder"/>
    /// holds at the same relative path. With <paramref name="removeEmptyDirectories"/>, the source's
    /// subfolders that are left empty in the target are deleted too, deepest first; the target
    /// folder itself always stays.
    /// </summary>
    public static void RemoveContents(string sourceFolder, string targetFolder, bool removeEmptyDirectories)
    {
        if (!Directory.Exists(sourceFolder) || !Directory.Exists(targetFolder))
        {
            return;
        }

        foreach (string sourceFile in Directory.EnumerateFiles(sourceFolder, "*", SearchOption.AllDirectories))
        {
            string targetFile = Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, sourceFile));
            if (File.Exists(targetFile))
            {
                File.Delete(targetFile);
            }
        }

        if (!removeEmptyDirectories)
        {
            return;
        }

        IEnumerable<string> targetDirectories = Directory
            .EnumerateDirectories(sourceFolder, "*", SearchOption.AllDirectories)
            .Select(directory => Path.Combine(targetFolder, Path.GetRelativePath(sourceFolder, directory)))
            .OrderByDescending(directory => directory.Length);

        foreach (string directory in targetDirectories)
        {
            if (Directory.Exists(directory) && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }
    }
}
