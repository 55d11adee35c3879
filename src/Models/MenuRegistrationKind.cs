/*
 * Defines how a menu entry is registered, which users it applies to, and the state it is currently
 * in.
 */
namespace ContextMenuManager.Models;

public enum MenuRegistrationKind
{
    StaticVerb,
    Cascade,
    ClassicComHandler,
    ModernMenu,
    SystemManaged
}

public enum MenuScope
{
    CurrentUser,
    AllUsers
}

public enum MenuState
{
    Enabled,
    DisabledByThisApp,
    DisabledExternally,
    QuarantinedByThisApp,
    ReadOnly,
    MissingTarget,
    Unreadable,
    Conflict
}
