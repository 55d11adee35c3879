/*
 * Reads the program a shell command line starts, and tells whether a path is an absolute Windows
 * path whose existence can be checked.
 */
using System;

namespace ContextMenuManager.Services;

public static class CommandTargetInspector
{
    /// <summary>
    /// A drive-letter path such as C:\Tools\a.exe, or a UNC path such as \\server\share\a.exe.
    /// </summary>
    public static bool IsAbsoluteWindowsPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        var drive = path!.Length >= 3 &&
                    (path[0] is >= 'A' and <= 'Z' or >= 'a' and <= 'z') &&
                    path[1] == ':' &&
                    path[2] is '\\' or '/';
        return drive || path.Length > 2 && path.StartsWith(@"\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// The first token of the command line: the text inside a leading pair of quotes, or else
    /// everything up to the first space. Environment names are expanded after the split, so a
    /// variable holding spaces stays one token. Returns null for a blank command.
    /// </summary>
    public static string? GetTarget(string? commandLine)
    {
        var text = commandLine?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;

        string token;
        if (text![0] == '"')
        {
            var end = text.IndexOf('"', 1);
            token = end < 0 ? text.Substring(1) : text.Substring(1, end - 1);
        }
        else
        {
            var space = text.IndexOfAny(new[] { ' ', '\t' });
            token = space < 0 ? text : text.Substring(0, space);
        }

        return string.IsNullOrWhiteSpace(token) ? null : Environment.ExpandEnvironmentVariables(token.Trim());
    }
}
