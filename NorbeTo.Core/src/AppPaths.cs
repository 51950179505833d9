/*
 * Builds the application's fixed folder locations under local app data, the user's documents and
 * the temp folder, and records most of them in one list as each static field is initialized.
 * Static initializers run in declaration order, so Register appends paths in the order they
 * appear, and parents such as AppDataPluginsPath are built before their children.
 * EnsureDirectoriesExist then walks that list and creates every registered folder. AutosavePath is
 * not registered, so it is not created there.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace NorbeTo.Core;

public static class AppPaths
{
    /// <summary>
    /// This field must stay declared above every field that calls Register. Static initializers run
    /// top to bottom, so a later declaration would still be null when the first Register call adds
    /// to it.
    /// </summary>
    private static readonly List<string> directories = new();

    /// <summary>
    /// This path is still registered, so EnsureDirectoriesExist creates this folder even though it
    /// is marked obsolete.
    /// </summary>
    [Obsolete("This path is no longer used. Please use AppDataRuntimePath instead, migrate user.config.")]
    public static readonly string AppDataFolderPath_Old = Register(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PrideRix AIRenderer"));

    public static readonly string AppDataRuntimePath = Register(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalroVelRuntime"));

    public static readonly string AppDataExtensionsPath = Register(Path.Combine(AppDataRuntimePath, "Extensions"));
    public static readonly string AppDataPluginsPath = Register(Path.Combine(AppDataRuntimePath, "Plugins"));
    public static readonly string AppDataPluginRuntimePath = Register(Path.Combine(AppDataPluginsPath, "Runtime"));
    public static readonly string AppDataPluginManifestsPath = Register(Path.Combine(AppDataPluginsPath, "Manifests"));
    public static readonly string AppDataPluginInstallPath = Register(Path.Combine(AppDataPluginsPath, "Install"));

    public static readonly string AppDataUserFilesPath = Register(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalroVelUser"));
    public static readonly string AppDataUserImagesFilesPath = Register(Path.Combine(AppDataUserFilesPath, "images"));
    public static readonly string AppDataUserVideosFilesPath = Register(Path.Combine(AppDataUserFilesPath, "videos"));
    public static readonly string AppDataUserModels3dFilesPath = Register(Path.Combine(AppDataUserFilesPath, "model3d"));
    public static readonly string AppDataUserWorld3dFilesPath = Register(Path.Combine(AppDataUserFilesPath, "world3d"));

    public static readonly string AutosavePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalroVel", "autosave");

    public static readonly string TempPathMediaCache = Register(Path.Combine(Path.GetTempPath(), "RalroVel", "cache", "media"));
    public static readonly string TempPathProcessedVideosConverted = Register(Path.Combine(Path.GetTempPath(), "RalroVel", "processed", "videos", "converted"));
    public static readonly string TempPathProcessedVideosCaptured = Register(Path.Combine(Path.GetTempPath(), "RalroVel", "processed", "videos", "captured"));
    public static readonly string TempPathProcessedVideoThumbnails = Register(Path.Combine(Path.GetTempPath(), "RalroVel", "processed", "videos", "thumbnails"));
    public static readonly string TempPathProcessedModels3d = Register(Path.Combine(Path.GetTempPath(), "RalroVel", "processed", "models3d"));
    public static readonly string TempPathProcessedBlurredThumbnails = Register(Path.Combine(Path.GetTempPath(), "RalroVel", "processed", "blurredThumbnails"));
    public static readonly string TempPathProcessedBitmaps = Register(Path.Combine(Path.GetTempPath(), "RalroVel", "processed", "bitmaps"));

    /// <summary>
    /// Wraps the live list rather than copying it, so each access allocates a new read-only view
    /// over the same entries.
    /// </summary>
    public static IReadOnlyCollection<string> AllDirectories => new ReadOnlyCollection<string>(directories);

    public static void EnsureDirectoriesExist()
    {
        foreach (string directory in AllDirectories)
        {
            // CreateDirectory also creates missing parent folders and does nothing for a folder
            // that already exists, so calling this more than once is harmless.
            Directory.CreateDirectory(directory);
        }
    }

    private static string Register(string directory)
    {
        directories.Add(directory);

        return directory;
    }
}
