/*
 * Builds the list of Explorer context-menu entries by reading each object class in Objects from
 * the current-user and machine hives, in every registry view the OS has. For each view, hive and
 * object, it runs the static-verb scan and the COM-handler scan, both of which append to one
 * shared list. Access and I/O errors become Unreadable placeholder items instead of stopping the
 * scan. A COM handler is followed from its handler key to a CLSID and then to its InprocServer32
 * path, which decides the display name and whether the component is missing. The merged list is
 * reduced to one item per id and sorted by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using ContextMenuManager.Models;
using Microsoft.Win32;

namespace ContextMenuManager.Services;

public sealed partial class RegistryMenuScanner
{
    /// <summary>
    /// Path is relative to Software\Classes; Label becomes the object type shown on each item.
    /// </summary>
    private sealed record ObjectDescriptor(string Path, string Label);

    /// <summary>
    /// Pairs a hive with the scope recorded on every item read from it.
    /// </summary>
    private sealed record SourceDescriptor(RegistryHive Hive, MenuScope Scope);

    private static readonly ObjectDescriptor[] Objects =
    [
        new("*", "所有文件"),
        new("AllFilesystemObjects", "全部文件系统对象"),
        new("Directory", "文件夹"),
        new("Directory\\Background", "文件夹空白处"),
        new("DesktopBackground", "桌面空白处"),
        new("Folder", "文件夹对象"),
        // Drive 不是文件系统文件夹对象，但它来自 Classes\Drive\shell，
        // 用户常常直接在“此电脑”里操作，因此与其他菜单入口一起展示。
        new("Drive", "驱动器")
    ];

    private readonly ManagedStateStore _stateStore;

    public RegistryMenuScanner(ManagedStateStore stateStore)
    {
        _stateStore = stateStore;
    }

    public Task<IReadOnlyList<ContextMenuItem>> ScanAsync(CancellationToken cancellationToken)
    {
        // Runs the blocking registry scan on the thread pool; cancellation surfaces as
        // OperationCanceledException from the checks inside the loops.
        return Task.Run(() => Scan(cancellationToken), cancellationToken);
    }

    private IReadOnlyList<ContextMenuItem> Scan(CancellationToken cancellationToken)
    {
        var items = new List<ContextMenuItem>();
        // A 32-bit OS has only the 32-bit view. On a 64-bit OS both views are scanned, and because
        // the view is part of each id, one path seen in both views gives two items.
        var views = Environment.Is64BitOperatingSystem
            ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
            : new[] { RegistryView.Registry32 };

        foreach (var view in views)
        {
            foreach (var source in GetSources(view))
            {
                // One base key per hive and view is shared by all objects and disposed after them.
                using var baseKey = RegistryKey.OpenBaseKey(source.Hive, view);
                foreach (var descriptor in Objects)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ScanStaticVerbs(baseKey, source.Scope, view, descriptor, items, cancellationToken);
                    ScanComHandlers(baseKey, source.Scope, view, descriptor, items, cancellationToken);
                }
            }
        }

        // 按注册项标识去重，保证同一条菜单不重复展示。
        // 不按名称或命令做全局去重，避免误删不同账户/层级中合法的同名菜单。
        return items
            .GroupBy(item => item.Id, StringComparer.Ordinal)
            .Select(group => group.First())
            .OrderBy(item => item.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
    }

    private static void ScanComHandlers(
        RegistryKey baseKey,
        MenuScope scope,
        RegistryView view,
        ObjectDescriptor descriptor,
        ICollection<ContextMenuItem> items,
        CancellationToken cancellationToken)
    {
        // For "*" this gives Software\Classes\*\shellex\ContextMenuHandlers, opened relative to
        // the hive root, so the current-user and machine hives each add their own handlers.
        var handlersPath = "Software\\Classes\\" + descriptor.Path + "\\shellex\\ContextMenuHandlers";
        try
        {
            using var handlersKey = baseKey.OpenSubKey(handlersPath, writable: false);
            // A class with no handlers key adds nothing.
            if (handlersKey is null) return;
            foreach (var handlerName in handlersKey.GetSubKeyNames())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = handlersPath + "\\" + handlerName;
                // Each handler has its own try, so one unreadable handler adds an Unreadable item
                // and the rest are still listed.
                try
                {
                    using var handlerKey = baseKey.OpenSubKey(path, writable: false);
                    var defaultValue = handlerKey?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    var clsid = ParseClsid(handlerName, defaultValue);
                    // The server is looked up only in the same hive and view as the handler;
                    // without a CLSID, no path is looked up.
                    var componentPath = clsid is null ? null : ResolveComServer(baseKey, clsid);
                    var name = ResolveComDisplayName(baseKey, clsid, componentPath, handlerName);
                    // A path that the inspector does not treat as absolute is never flagged as
                    // missing.
                    var missingComponent = componentPath is not null &&
                                           CommandTargetInspector.IsAbsoluteWindowsPath(componentPath) &&
                                           !File.Exists(componentPath);
                    var state = missingComponent ? MenuState.MissingTarget : MenuState.Enabled;
                    var kind = MenuRegistrationKind.ClassicComHandler;

                    items.Add(new ContextMenuItem(
                        MenuIdentity.Create(scope, view, kind, path),
                        name,
                        kind,
                        descriptor.Label,
                        scope,
                        view,
                        path,
                        null,
                        null,
                        clsid,
                        componentPath,
                        GetPresentationLocation(),
                        state,
                        false,
                        missingComponent
                            ? "该菜单由 COM 扩展运行时动态生成；扩展注册仍存在，但对应的组件文件不存在。当前版本只读展示，不自动清理。"
                            : "该菜单由 COM 扩展运行时动态生成，注册表通常只提供扩展友好名称，无法在扫描阶段枚举每一条菜单文字。当前版本只读展示。",
                        null));
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
                {
                    items.Add(CreateUnreadable(scope, view, path, descriptor.Label, handlerName, ex.Message));
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            // When the handlers key itself cannot be read, one placeholder named after the object
            // label stands for all of its handlers.
            items.Add(CreateUnreadable(scope, view, handlersPath, descriptor.Label, descriptor.Label, ex.Message));
        }
    }

    private static IEnumerable<SourceDescriptor> GetSources(RegistryView view)
    {
        // The current user is yielded before machine-wide; scope is part of the id, so matching
        // paths in both hives remain separate items.
        yield return new SourceDescriptor(RegistryHive.CurrentUser, MenuScope.CurrentUser);
        yield return new SourceDescriptor(RegistryHive.LocalMachine, MenuScope.AllUsers);
    }

    private static string ResolveName(string? muiVerb, string? defaultName, string fallback)
    {
        return ShellDisplayNameResolver.Resolve(muiVerb, defaultName, fallback);
    }

    private static string? ResolveComDisplayName(RegistryKey baseKey, string? clsid, string? componentPath, string fallback)
    {
        if (clsid is null)
        {
            // With no CLSID the component path is also null, so the handler key name is what the
            // resolver has to work with.
            return ShellDisplayNameResolver.ResolveComponent(null, null, componentPath, fallback);
        }

        using var key = baseKey.OpenSubKey("Software\\Classes\\CLSID\\" + clsid, writable: false);
        // Both values are read raw, and a missing CLSID key yields null for each before the
        // resolver picks a name.
        var localized = key?.GetValue("LocalizedString", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        var defaultName = key?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        return ShellDisplayNameResolver.ResolveComponent(localized, defaultName, componentPath, fallback);
    }

    private static string? ParseClsid(string handlerName, string? defaultValue)
    {
        // The default value wins over the key name, and either is normalized to upper-case braced
        // form, so a lower-case bare GUID and an upper-case braced one yield the same text.
        if (Guid.TryParse(defaultValue, out var value)) return value.ToString("B").ToUpperInvariant();
        if (Guid.TryParse(handlerName, out var valueFromName)) return valueFromName.ToString("B").ToUpperInvariant();
        return null;
    }

    private static string? ResolveComServer(RegistryKey baseKey, string clsid)
    {
        using var key = baseKey.OpenSubKey($"Software\\Classes\\CLSID\\{clsid}\\InprocServer32", writable: false);
        var value = key?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        // Whitespace is trimmed first and then the surrounding quotes, before expansion, so a
        // quoted "%SystemRoot%\x.dll" comes back unquoted and expanded; blank values give null.
        return string.IsNullOrWhiteSpace(value) ? null : Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'));
    }

    private static string GetPresentationLocation()
    {
        var build = Environment.OSVersion.Version.Build;
        // Builds before the first Windows 11 build get the classic-menu label.
        if (build < Windows11ContextMenuService.FirstWindows11Build) return "经典右键菜单";
        // Windows 11 会把大量传统 Shell 扩展放进“显示更多选项”。这里不能
        // 无条件断言所有旧菜单项一定在隐藏菜单里，因为个别菜单也会直接显示。
        return "通常在“显示更多选项”";
    }

    private static ContextMenuItem CreateUnreadable(
        MenuScope scope, RegistryView view, string path,
        string objectType, string name, string message)
    {
        // A placeholder for a key that could not be read, with the exception message as its
        // detail; the SystemManaged kind keeps its id apart from a COM item at the same path.
        return new ContextMenuItem(
            MenuIdentity.Create(scope, view, MenuRegistrationKind.SystemManaged, path),
            name,
            MenuRegistrationKind.SystemManaged,
            objectType,
            scope,
            view,
            path,
            null,
            null,
            null,
            null,
            GetPresentationLocation(),
            MenuState.Unreadable,
            false,
            message,
            null);
    }
}
