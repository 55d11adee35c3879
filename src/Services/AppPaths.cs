/*
 * Names the folders and files the program keeps its data in: the state file of entries this tool
 * disabled, the snapshot backups and the fatal-error log, all under one data root.
 */
using System;
using System.IO;

namespace ContextMenuManager.Services;

public sealed class AppPaths
{
    private AppPaths(string root)
    {
        Root = root;
        Logs = Path.Combine(root, "Logs");
        Backups = Path.Combine(root, "Backups");
        StateFile = Path.Combine(root, "managed-state.json");
    }

    public string Root { get; }

    public string Logs { get; }

    public string Backups { get; }

    /// <summary>
    /// ManagedStateStore keeps its lock and temp files beside this file.
    /// </summary>
    public string StateFile { get; }

    /// <summary>
    /// The per-user data root, a ContextMenuManager folder under local application data.
    /// </summary>
    public static AppPaths Create() =>
        CreateAtRoot(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ContextMenuManager"));

    /// <summary>
    /// The same layout under a given root, as the elevated run receives it in its request.
    /// </summary>
    public static AppPaths CreateAtRoot(string root) => new(Path.GetFullPath(root));
}
