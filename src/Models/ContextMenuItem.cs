/*
 * Describes one discovered menu entry as an immutable record, and derives from its Kind, Scope and
 * State the enabled and toggle flags plus the Chinese labels shown for it.
 */
namespace ContextMenuManager.Models;

public sealed record ContextMenuItem(
    string Id,
    string Name,
    MenuRegistrationKind Kind,
    string ObjectType,
    MenuScope Scope,
    Microsoft.Win32.RegistryView RegistryView,
    string RegistryPath,
    string Command,
    string Icon,
    string Clsid,
    string ComponentPath,
    string PresentationLocation,
    MenuState State,
    bool CanToggle,
    string Diagnostic,
    string ContentFingerprint = null)
{
    /// <summary>
    /// MissingTarget counts as enabled alongside Enabled, and every other state, including both
    /// disabled states, reads as not enabled.
    /// </summary>
    public bool IsEnabled =>
        State is MenuState.Enabled or MenuState.MissingTarget;

    /// <summary>
    /// The or-pattern applies to State as a whole, so this means CanToggle &amp;&amp; State in
    /// {Enabled, DisabledByThisApp, MissingTarget}. Externally disabled, quarantined, read-only,
    /// unreadable and conflicting items are never togglable, even when CanToggle is true.
    /// </summary>
    public bool CanToggleNow =>
        CanToggle && State is MenuState.Enabled or MenuState.DisabledByThisApp or
            MenuState.MissingTarget;

    public string KindLabel => Kind switch
    {
        MenuRegistrationKind.StaticVerb => "静态菜单",
        MenuRegistrationKind.Cascade => "级联菜单",
        MenuRegistrationKind.ClassicComHandler => "经典扩展",
        MenuRegistrationKind.ModernMenu => "现代菜单",
        _ => "系统项目"
    };

    /// <summary>
    /// Every scope other than CurrentUser is labelled as all users.
    /// </summary>
    public string ScopeLabel => Scope == MenuScope.CurrentUser ? "当前用户" : "所有用户";

    /// <summary>
    /// Any state not listed falls back to the enum member's name.
    /// </summary>
    public string StateLabel => State switch
    {
        MenuState.Enabled => "已启用",
        MenuState.DisabledByThisApp => "已由本工具停用",
        MenuState.DisabledExternally => "外部停用",
        MenuState.QuarantinedByThisApp => "已隔离",
        MenuState.ReadOnly => "只读",
        MenuState.MissingTarget => "目标缺失",
        MenuState.Unreadable => "无法读取",
        MenuState.Conflict => "状态冲突",
        _ => State.ToString()
    };
}
