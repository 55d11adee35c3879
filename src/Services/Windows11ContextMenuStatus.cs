/*
 * Carries the detected Windows 11 menu mode, whether this tool may change it, and the text shown
 * under the checkbox.
 */
namespace ContextMenuManager.Services;

public sealed record Windows11ContextMenuStatus(Windows11ContextMenuMode Mode, bool CanChange, string Message);
