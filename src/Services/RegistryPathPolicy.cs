/*
 * Decides which registry paths may be toggled: a verb key directly under a shell key inside
 * Software\Classes, and for the elevated process only verbs of a fixed set of shell object
 * classes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ContextMenuManager.Services;

public static class RegistryPathPolicy
{
    private const string ClassesPrefix = @"Software\Classes\";
    private static readonly HashSet<string> SupportedObjects = new(StringComparer.OrdinalIgnoreCase)
    {
        "*",
        "AllFilesystemObjects",
        "Directory",
        "Directory\\Background",
        "DesktopBackground",
        "Folder",
        "Drive"
    };

    /// <summary>
    /// Example: Software\Classes\Directory\Background\shell\Foo splits into six segments with the
    /// last shell at index 4, second-to-last, so it passes. Paths containing "..", ending in
    /// \command, or one level deeper fail.
    /// </summary>
    public static bool IsSupportedStaticVerbPath(string registryPath)
    {
        if (string.IsNullOrWhiteSpace(registryPath) ||
            !registryPath.StartsWith(ClassesPrefix, StringComparison.OrdinalIgnoreCase) ||
            registryPath.IndexOf("..", StringComparison.Ordinal) >= 0 ||
            registryPath.EndsWith(@"\command", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var segments = registryPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        var shellIndex = Array.FindLastIndex(
            segments,
            static segment => segment.Equals("shell", StringComparison.OrdinalIgnoreCase));

        return shellIndex >= 2 &&
               shellIndex == segments.Length - 2;
    }

    public static bool IsSupportedElevatedStaticVerbPath(string registryPath)
    {
        if (!IsSupportedStaticVerbPath(registryPath))
            return false;

        var segments = registryPath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries);
        var shellIndex = Array.FindLastIndex(
            segments,
            static segment => segment.Equals("shell", StringComparison.OrdinalIgnoreCase));

        // Joins the segments between Classes and shell, so Directory\Background matches as one set
        // entry.
        var objectPath = string.Join(
            @"\",
            segments.Skip(2).Take(shellIndex - 2));
        var verb = segments[segments.Length - 1];

        return SupportedObjects.Contains(objectPath) &&
               verb.Length > 0 &&
               verb.IndexOfAny(new[] { '\0', '/', ':' }) < 0;
    }
}
