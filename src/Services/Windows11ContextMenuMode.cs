/*
 * Names the detected menu style, along with unsupported and conflicting outcomes.
 */
namespace ContextMenuManager.Services;

public enum Windows11ContextMenuMode
{
    Unsupported,
    Compact,
    Classic,
    Conflict,
    ClassicForced,
    CustomForced
}
