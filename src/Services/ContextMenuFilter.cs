/*
 * Matches items against the object-type filter of the main window, whose entries are the object
 * labels the scanner gives.
 */
using System;
using ContextMenuManager.Models;

namespace ContextMenuManager.Services;

public static class ContextMenuFilter
{
    private const string AllObjects = "全部对象";

    public static bool MatchesObjectType(ContextMenuItem item, string? selected) =>
        selected is null || selected == AllObjects || string.Equals(item.ObjectType, selected, StringComparison.Ordinal);
}
