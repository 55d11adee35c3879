/*
 * Picks the text shown for a menu entry from the names its registration offers. Indirect resource
 * references ("@shell32.dll,-1234") cannot be loaded here and are passed over.
 */
using System.Linq;

namespace ContextMenuManager.Services;

public static class ShellDisplayNameResolver
{
    public static string Resolve(string? muiVerb, string? defaultName, string fallback) =>
        FirstUsable(muiVerb, defaultName) ?? fallback;

    /// <summary>
    /// After the two names, the component's file name without its extension, whether the path uses
    /// backslashes or slashes.
    /// </summary>
    public static string ResolveComponent(string? localized, string? defaultName, string? componentPath, string fallback)
    {
        var fileName = componentPath?.Substring(componentPath.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        var extension = fileName?.LastIndexOf('.') ?? -1;
        return FirstUsable(localized, defaultName, extension > 0 ? fileName!.Substring(0, extension) : fileName) ?? fallback;
    }

    private static string? FirstUsable(params string?[] names) =>
        names.FirstOrDefault(name => !string.IsNullOrWhiteSpace(name) && !name!.TrimStart().StartsWith("@"))?.Trim();
}
