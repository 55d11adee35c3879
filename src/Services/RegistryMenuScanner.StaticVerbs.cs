/*
 * The static-verb half of the scan. Every subkey of an object's shell key is one entry, a plain
 * verb or a cascade. Its state comes from the LegacyDisable value, the state store's record of what
 * this tool disabled, and whether the command's target file still exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Threading;
using ContextMenuManager.Models;
using Microsoft.Win32;

namespace ContextMenuManager.Services;

public sealed partial class RegistryMenuScanner
{
    /// <summary>
    /// Adds one item for each verb subkey under the object's shell key in the given hive and view.
    /// A key that cannot be read becomes an unreadable item, so the scan goes on and only that
    /// entry is lost.
    /// </summary>
    private void ScanStaticVerbs(
        RegistryKey baseKey,
        MenuScope scope,
        RegistryView view,
        ObjectDescriptor descriptor,
        ICollection<ContextMenuItem> items,
        CancellationToken cancellationToken)
    {
        // The path is relative to the hive root. For example, a descriptor path of "*" gives
        // Software\Classes\*\shell.
        var shellPath = "Software\\Classes\\" + descriptor.Path + "\\shell";
        try
        {
            using var shellKey = baseKey.OpenSubKey(shellPath, writable: false);
            // With no shell key, the object has no static verbs and nothing is added.
            if (shellKey is null) return;
            foreach (var verbName in shellKey.GetSubKeyNames())
            {
                // Cancellation is checked once per verb, so a cancelled scan stops between verbs,
                // never halfway through one.
                cancellationToken.ThrowIfCancellationRequested();
                // The id, the policy check and the item all use this same hive-relative path.
                var path = shellPath + "\\" + verbName;
                try
                {
                    using var verbKey = baseKey.OpenSubKey(path, writable: false);
                    // A verb deleted between the listing and this open is skipped quietly.
                    if (verbKey is null) continue;
                    // One capture feeds the kind, the LegacyDisable test and the fingerprint, so
                    // all three describe the same read of the key.
                    var snapshot = RegistrySnapshotCodec.Capture(verbKey);
                    // The same rule a restore uses to recompute the id from its snapshot.
                    var kind = RegistryMutationService.InferKind(snapshot);
                    var id = MenuIdentity.Create(scope, view, kind, path);
                    // The candidates are passed in this order: MUIVerb, then the default value,
                    // then the subkey name. Each is read raw, without expanding %NAME%.
                    var name = ResolveName(
                        verbKey.GetValue("MUIVerb", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string,
                        verbKey.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string,
                        verbName);
                    // The command text stays unexpanded in the item. GetTarget expands only its
                    // first token, for the file check.
                    using var commandKey = verbKey.OpenSubKey("command", writable: false);
                    var command = commandKey?.GetValue(null, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    var icon = verbKey.GetValue("Icon", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
                    var target = CommandTargetInspector.GetTarget(command);
                    // This asks whether the state store recorded this tool as the one that
                    // disabled this id.
                    var managed = _stateStore.IsManagedDisabled(id);
                    MenuState state;
                    string? diagnostic = null;
                    // LegacyDisable decides first, whoever set it. A managed record counts only
                    // when the value is absent. The target file is checked only when neither
                    // applies.
                    if (RegistrySnapshotCodec.HasValue(snapshot, "LegacyDisable"))
                    {
                        state = managed ? MenuState.DisabledByThisApp : MenuState.DisabledExternally;
                        diagnostic = managed
                            ? "该菜单已由本工具通过 LegacyDisable 停用，可随时重新启用。"
                            : "该菜单带有 LegacyDisable 值，由 Windows、软件自身或其他工具停用。";
                    }
                    else if (managed)
                    {
                        // Example: this tool disabled the verb, then another program removed
                        // LegacyDisable. The record remains, but the value is gone.
                        state = MenuState.Conflict;
                        diagnostic = "本工具记录该菜单已停用，但注册表中已没有 LegacyDisable 值，可能被其他程序改回。";
                    }
                    else if (target is not null && CommandTargetInspector.IsAbsoluteWindowsPath(target) && !File.Exists(target))
                    {
                        // Only absolute drive or UNC paths are checked. A bare "hash.exe", found
                        // through the search path, is never flagged.
                        state = MenuState.MissingTarget;
                        diagnostic = "该菜单的命令指向的程序文件不存在：" + target;
                    }
                    else
                    {
                        // Relative or blank targets also end up here.
                        state = MenuState.Enabled;
                    }

                    // The fingerprint changes if any value or subkey of the verb changes after
                    // this scan.
                    items.Add(new ContextMenuItem(
                        id,
                        name,
                        kind,
                        descriptor.Label,
                        scope,
                        view,
                        path,
                        command,
                        icon,
                        null,
                        null,
                        GetPresentationLocation(),
                        state,
                        RegistryPathPolicy.IsSupportedStaticVerbPath(path),
                        diagnostic,
                        RegistrySnapshotCodec.ComputeFingerprint(snapshot)));
                }
                catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
                {
                    // A failure inside one verb gives an item for that verb only, and the loop
                    // moves to the next verb.
                    items.Add(CreateUnreadable(scope, view, path, descriptor.Label, verbName, ex.Message));
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or SecurityException)
        {
            // A failure on the shell key itself gives one item for the shell path, with the object
            // label standing in as its name.
            items.Add(CreateUnreadable(scope, view, shellPath, descriptor.Label, descriptor.Label, ex.Message));
        }
    }
}
