/*
 * Switches a right-click menu entry off or on by adding or deleting the LegacyDisable value on its
 * registry key, and undoes such changes from saved snapshots. Every public entry point first
 * checks the target path, the kind and a recomputed identity. When a non-administrator process
 * targets an all-users entry, the request goes to a relaunched elevated copy of the program, which
 * repeats the checks in ExecuteElevatedRequestAsync. The actual writes go through ToggleCoreAsync
 * or RestoreCoreAsync under one write gate. Each saves a backup before writing, reads the result
 * back, and rolls back both the registry and the managed state on failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using ContextMenuManager.Models;
using ContextMenuManager.Native;
using Microsoft.Win32;

namespace ContextMenuManager.Services;

public sealed class RegistryMutationService
{
    private readonly BackupStore _backupStore;
    private readonly ManagedStateStore _stateStore;
    private readonly AppPaths _appPaths;
    /// <summary>
    /// Allows one registry write at a time per service instance, so two toggles or restores cannot
    /// interleave their read, backup, write and state-store steps.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);

    public RegistryMutationService(BackupStore backupStore, ManagedStateStore stateStore, AppPaths appPaths)
    {
        _backupStore = backupStore;
        _stateStore = stateStore;
        _appPaths = appPaths;
    }

    /// <summary>
    /// Refusals and write errors come back as an unsuccessful MutationResult. An entry disabled by
    /// some other mechanism is refused outright, so that its enabling stays with whatever disabled
    /// it.
    /// </summary>
    public async Task<MutationResult> ToggleStaticVerbAsync(ContextMenuItem item, CancellationToken cancellationToken)
    {
        var validationError = ValidateItem(item);
        if (validationError is not null)
            return validationError;

        if (item.State == MenuState.DisabledExternally)
        {
            return new MutationResult(
                false,
                "该项目由外部机制停用。为避免覆盖其他工具的设置，当前版本不会直接启用它。");
        }

        // All-users entries live under LocalMachine, so without administrator rights the whole
        // request is handed to an elevated process instead of being tried here.
        if (item.Scope == MenuScope.AllUsers && !IsAdministrator())
            return await ExecuteWithElevationAsync(CreateToggleRequest(item), cancellationToken);

        return await WithWriteGateAsync(
            () => ToggleCoreAsync(item, cancellationToken),
            cancellationToken);
    }

    public Task<BackupEntry> GetLatestBackupAsync(CancellationToken cancellationToken) =>
        _backupStore.GetLatestAsync(cancellationToken);

    /// <summary>
    /// Restores only whether LegacyDisable is present, as recorded in the snapshot. The path must
    /// pass the same policy as a toggle before any key is opened.
    /// </summary>
    public async Task<MutationResult> RestoreSnapshotAsync(RegistryOperationSnapshot snapshot, CancellationToken cancellationToken)
    {
        if (!RegistryPathPolicy.IsSupportedStaticVerbPath(snapshot.RegistryPath))
            return new MutationResult(false, "快照中的注册表路径不在允许恢复的范围内。");

        // A snapshot stores no kind, so the kind is inferred from the captured key contents and
        // the identity is recomputed. A snapshot whose stored id no longer matches its scope,
        // view, kind and path is refused.
        var recomputedId = MenuIdentity.Create(snapshot.Scope, snapshot.RegistryView, InferKind(snapshot.Before), snapshot.RegistryPath);
        if (!recomputedId.Equals(snapshot.ItemId, StringComparison.Ordinal))
            return new MutationResult(false, "快照身份校验失败，未执行恢复。");

        if (snapshot.Scope == MenuScope.AllUsers && !IsAdministrator())
            return await ExecuteWithElevationAsync(CreateRestoreRequest(snapshot), cancellationToken);

        return await WithWriteGateAsync(
            () => RestoreCoreAsync(snapshot, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Entry point inside the elevated process, where nothing in the request is taken on trust. It
    /// checks elevation, the stricter elevated path policy, the kind and the identity before any
    /// work. The identity is always computed for the all-users scope.
    /// </summary>
    public async Task<MutationResult> ExecuteElevatedRequestAsync(ElevatedToggleRequest request, CancellationToken cancellationToken)
    {
        if (!IsAdministrator())
            return new MutationResult(false, "管理员进程没有获得提升权限。");

        if (!RegistryPathPolicy.IsSupportedElevatedStaticVerbPath(request.RegistryPath) ||
            request.Kind is not (MenuRegistrationKind.StaticVerb or MenuRegistrationKind.Cascade))
        {
            return new MutationResult(false, "提升请求中的目标不在允许范围内。");
        }

        if (!MenuIdentity.Create(MenuScope.AllUsers, request.RegistryView, request.Kind, request.RegistryPath).Equals(request.ItemId, StringComparison.Ordinal))
            return new MutationResult(false, "提升请求的项目身份校验失败。");

        // For a restore, the request carries only an operation id, and the snapshot is loaded from
        // the backup store here. That snapshot must agree with the request on scope, view, path
        // (ignoring case) and id, so the request cannot supply snapshot contents of its own.
        if (request.Operation == ElevatedOperationKind.RestoreSnapshot)
        {
            if (request.SnapshotOperationId is null)
                return new MutationResult(false, "提升恢复请求缺少快照标识。");

            var backup = await _backupStore.GetByOperationIdAsync(request.SnapshotOperationId.Value, cancellationToken);
            var snapshot = backup.Snapshot;
            if (snapshot.Scope != MenuScope.AllUsers ||
                snapshot.RegistryView != request.RegistryView ||
                !snapshot.RegistryPath.Equals(request.RegistryPath, StringComparison.OrdinalIgnoreCase) ||
                !snapshot.ItemId.Equals(request.ItemId, StringComparison.Ordinal))
            {
                return new MutationResult(false, "提升恢复请求与快照内容不匹配。");
            }

            return await WithWriteGateAsync(
                () => RestoreCoreAsync(snapshot, cancellationToken),
                cancellationToken);
        }

        // Rebuilds an item from the request at all-users scope. It carries the caller's state and
        // expected fingerprint, so ToggleCoreAsync repeats the content check in this process.
        var item = new ContextMenuItem(
            request.ItemId,
            request.Name,
            request.Kind,
            string.Empty,
            MenuScope.AllUsers,
            request.RegistryView,
            request.RegistryPath,
            null,
            null,
            null,
            null,
            string.Empty,
            request.State,
            true,
            null,
            request.ExpectedFingerprint);

        return await WithWriteGateAsync(
            () => ToggleCoreAsync(item, cancellationToken),
            cancellationToken);
    }

    /// <summary>
    /// Order of steps: read and fingerprint the key, save a backup of the untouched state, then
    /// write, flush and read back. Disabling adds an empty string value named LegacyDisable.
    /// Enabling deletes it, and is allowed only when the state store records that this tool
    /// disabled the entry.
    /// </summary>
    private async Task<MutationResult> ToggleCoreAsync(ContextMenuItem item, CancellationToken cancellationToken)
    {
        string? backupPath = null;
        var operationId = Guid.NewGuid();
        // Captured before anything changes, so the catch block can put the state store back as it
        // was.
        var originallyManaged = _stateStore.IsManagedDisabled(item.Id);
        // Stays null until the key has been read, so a failure before that writes nothing back.
        bool? originallyDisabled = null;
        RegistryKey? baseKey = null;

        try
        {
            // All-users entries are opened under LocalMachine and per-user entries under
            // CurrentUser, both in the item's registry view.
            var hive = item.Scope == MenuScope.AllUsers
                ? RegistryHive.LocalMachine
                : RegistryHive.CurrentUser;

            baseKey = RegistryKey.OpenBaseKey(hive, item.RegistryView);
            using var readKey = baseKey.OpenSubKey(item.RegistryPath, writable: false);
            if (readKey is null)
                return new MutationResult(false, "目标注册表项已经不存在，请刷新列表后重试。");

            var before = RegistrySnapshotCodec.Capture(readKey);
            var currentFingerprint = RegistrySnapshotCodec.ComputeFingerprint(before);
            // An item with an empty or whitespace fingerprint skips this check. Otherwise any
            // difference from the scanned fingerprint stops the toggle before a backup is written.
            if (!string.IsNullOrWhiteSpace(item.ContentFingerprint) &&
                !currentFingerprint.Equals(item.ContentFingerprint, StringComparison.Ordinal))
            {
                return new MutationResult(false, "项目内容在扫描后发生了变化，请刷新列表后重试。");
            }

            // Taken from the pre-write snapshot, and the catch block writes this state back.
            // Example: a failed disable of an entry that had no LegacyDisable ends with the value
            // deleted again.
            originallyDisabled = RegistrySnapshotCodec.HasValue(before, "LegacyDisable");
            var operation = new RegistryOperationSnapshot(
                operationId,
                DateTimeOffset.Now,
                item.IsEnabled ? "DisableStaticVerb" : "EnableStaticVerb",
                item.Id,
                item.Name,
                item.Scope,
                item.RegistryView,
                item.RegistryPath,
                before);

            // The backup is saved before the writable key is opened, so every change has a
            // snapshot for undo. Its path is returned with every later result, failures included.
            backupPath = await _backupStore.SaveAsync(operation, cancellationToken);

            using var writableKey = baseKey.OpenSubKey(item.RegistryPath, writable: true)
                ?? throw new InvalidOperationException("无法以写入方式打开目标注册表项。");

            // IsEnabled decides the direction: an enabled item gets disabled, and anything else
            // gets enabled.
            if (item.IsEnabled)
            {
                // Checked again on the writable key. If LegacyDisable appeared since the read, the
                // toggle stops without writing, although the backup is already saved.
                if (writableKey.GetValueNames().Contains("LegacyDisable", StringComparer.OrdinalIgnoreCase))
                    return new MutationResult(false, "项目状态在操作前发生了变化，请刷新后重试。", backupPath);

                writableKey.SetValue("LegacyDisable", string.Empty, RegistryValueKind.String);
                writableKey.Flush();
                // Throws IOException if the read-back does not show the value, which sends control
                // to the catch block and its rollback.
                VerifyDisabledState(writableKey, disabled: true);

                // Records this operation id against the item, so a later enable can see that this
                // tool set the value.
                await _stateStore.SetManagedDisabledAsync(item.Id, operationId, cancellationToken);
                ShellNativeMethods.NotifyAssociationsChanged();
                return new MutationResult(true, "菜单项目已停用，可使用“恢复最近操作”撤销。", backupPath);
            }

            // Without a record from this tool, the value is left in place.
            if (!originallyManaged)
            {
                return new MutationResult(
                    false,
                    "找不到由本工具创建的停用记录，因此不会移除该设置。",
                    backupPath);
            }

            writableKey.DeleteValue("LegacyDisable", throwOnMissingValue: false);
            writableKey.Flush();
            VerifyDisabledState(writableKey, disabled: false);

            await _stateStore.RemoveManagedDisabledAsync(item.Id, cancellationToken);
            ShellNativeMethods.NotifyAssociationsChanged();
            return new MutationResult(true, "菜单项目已启用，可使用“恢复最近操作”撤销。", backupPath);
        }
        catch (Exception exception)
        {
            // Rollback on any exception: LegacyDisable returns to its pre-write presence, when that
            // was read, and the managed record to its original state. The message says whether
            // both steps succeeded.
            var registryRestored = baseKey is not null && (originallyDisabled is null ||
                TryRestoreLegacyDisable(baseKey, item.RegistryPath, originallyDisabled.Value));
            var stateRestored = await TryRestoreManagedStateAsync(item.Id, originallyManaged, operationId);
            var status = registryRestored && stateRestored
                ? "已恢复操作前状态。"
                : "自动恢复不完整，请使用备份检查当前状态。";

            return new MutationResult(false, $"操作没有完成：{exception.Message} {status}", backupPath);
        }
        finally
        {
            baseKey?.Dispose();
        }
    }

    /// <summary>
    /// Unlike ToggleCoreAsync, this saves an undo backup only when a change is needed. Other values
    /// captured in the snapshot are never written back; only LegacyDisable is set or removed.
    /// </summary>
    private async Task<MutationResult> RestoreCoreAsync(RegistryOperationSnapshot snapshot, CancellationToken cancellationToken)
    {
        string? undoBackupPath = null;
        var operationId = Guid.NewGuid();
        var originallyManaged = _stateStore.IsManagedDisabled(snapshot.ItemId);
        // Stays null until the key has been read, so a failure before that writes nothing back.
        bool? currentDisabled = null;
        RegistryKey? baseKey = null;

        try
        {
            // Snapshots of a key that did not exist are refused.
            if (!snapshot.Before.Exists)
                return new MutationResult(false, "当前版本不恢复原本不存在的菜单键。");

            var hive = snapshot.Scope == MenuScope.AllUsers
                ? RegistryHive.LocalMachine
                : RegistryHive.CurrentUser;

            baseKey = RegistryKey.OpenBaseKey(hive, snapshot.RegistryView);
            using var readKey = baseKey.OpenSubKey(snapshot.RegistryPath, writable: false);
            if (readKey is null)
                return new MutationResult(false, "目标注册表项已经不存在，未执行恢复。");

            var current = RegistrySnapshotCodec.Capture(readKey);
            currentDisabled = RegistrySnapshotCodec.HasValue(current, "LegacyDisable");
            var desiredDisabled = RegistrySnapshotCodec.HasValue(snapshot.Before, "LegacyDisable");

            // Example: a snapshot taken before a disable has no LegacyDisable. If the key still
            // has it, currentDisabled is true and desiredDisabled is false, so the value is
            // deleted below. When both already agree, only the managed record is realigned.
            if (currentDisabled == desiredDisabled)
            {
                // The managed record follows the desired state and is keyed to the snapshot's own
                // operation id.
                await SynchronizeManagedStateAsync(snapshot.ItemId, desiredDisabled, snapshot.OperationId, cancellationToken);
                return new MutationResult(true, "目标已经处于快照记录的状态，无需再次修改。");
            }

            // Captures the current state under a new operation id, so the restore itself can be
            // undone later.
            var undoSnapshot = new RegistryOperationSnapshot(
                operationId,
                DateTimeOffset.Now,
                "RestoreSnapshot",
                snapshot.ItemId,
                snapshot.DisplayName,
                snapshot.Scope,
                snapshot.RegistryView,
                snapshot.RegistryPath,
                current);

            undoBackupPath = await _backupStore.SaveAsync(undoSnapshot, cancellationToken);

            using var writableKey = baseKey.OpenSubKey(snapshot.RegistryPath, writable: true)
                ?? throw new InvalidOperationException("无法以写入方式打开目标注册表项。");

            if (desiredDisabled)
            {
                writableKey.SetValue("LegacyDisable", string.Empty, RegistryValueKind.String);
            }
            else
            {
                writableKey.DeleteValue("LegacyDisable", throwOnMissingValue: false);
            }

            writableKey.Flush();
            VerifyDisabledState(writableKey, desiredDisabled);

            await SynchronizeManagedStateAsync(snapshot.ItemId, desiredDisabled, snapshot.OperationId, cancellationToken);
            ShellNativeMethods.NotifyAssociationsChanged();
            return new MutationResult(true, $"已恢复“{snapshot.DisplayName}”到操作前状态。", undoBackupPath);
        }
        catch (Exception exception)
        {
            // On failure the key returns to the state found before this restore, when that was
            // read, not to the snapshot's state.
            var registryRestored = baseKey is not null && (currentDisabled is null ||
                TryRestoreLegacyDisable(baseKey, snapshot.RegistryPath, currentDisabled.Value));
            var stateRestored = await TryRestoreManagedStateAsync(snapshot.ItemId, originallyManaged, operationId);
            var status = registryRestored && stateRestored
                ? "已恢复本次恢复操作前的状态。"
                : "自动回滚不完整，请检查备份。";

            return new MutationResult(false, $"恢复没有完成：{exception.Message} {status}", undoBackupPath);
        }
        finally
        {
            baseKey?.Dispose();
        }
    }

    /// <summary>
    /// Relaunches this executable with the runas verb, putting only the nonce on the command line.
    /// The full request travels over the server channel created here, which is bound to the nonce
    /// and the caller's SID.
    /// </summary>
    private async Task<MutationResult> ExecuteWithElevationAsync(ElevatedToggleRequest request, CancellationToken cancellationToken)
    {
        using var server = ElevationProtocol.CreateServer(
            request.Nonce,
            WindowsIdentity.GetCurrent().User ?? throw new InvalidOperationException("无法确定当前用户 SID。"));

        // Checked after the server exists but before the launch, so a cancelled call starts no
        // process. The exception is thrown outside the try and leaves this method.
        cancellationToken.ThrowIfCancellationRequested();

        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = System.Windows.Forms.Application.ExecutablePath,
                Arguments = $"--elevated-toggle {QuoteArgument(request.Nonce)}",
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
            });

            if (process is null)
                return new MutationResult(false, "无法启动管理员操作进程。");

            // Turns the Begin/End wait for a client connection into a task.
            var connectionTask = Task.Factory.FromAsync(
                server.BeginWaitForConnection,
                server.EndWaitForConnection,
                null);

            // The elevated copy gets 30 seconds to connect. On timeout a failure is returned, and
            // no request is written.
            var completedTask = await Task.WhenAny(connectionTask, Task.Delay(TimeSpan.FromSeconds(30)));
            if (completedTask != connectionTask)
                return new MutationResult(false, "管理员操作连接超时，请刷新后确认当前状态。");

            await connectionTask;

            ElevationProtocol.WriteRequest(server, request);
            var result = ElevationProtocol.ReadResult(server, request);
            // Waits for the elevated process to exit on a pool thread, then reloads the state
            // store, because that process updated the managed records separately.
            await Task.Run(() => process.WaitForExit());
            _stateStore.Reload();
            return result;
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error 1223 from the launch is reported as a declined elevation request. Any
            // other exception becomes a general failure result.
            return new MutationResult(false, "已取消管理员权限请求，未修改注册表。");
        }
        catch (Exception exception)
        {
            return new MutationResult(false, $"管理员操作失败：{exception.Message}");
        }
    }

    /// <summary>
    /// Builds the message for the elevated process from the scanned item. The nonce is a GUID in
    /// "N" format (32 hex digits), and the request expires two minutes after creation, both times
    /// in UTC ticks. DataRoot passes this process's data location along.
    /// </summary>
    private ElevatedToggleRequest CreateToggleRequest(ContextMenuItem item)
    {
        var now = DateTimeOffset.UtcNow;
        return new ElevatedToggleRequest
        {
            Nonce = Guid.NewGuid().ToString("N"),
            CallerSid = WindowsIdentity.GetCurrent().User?.Value
                ?? throw new InvalidOperationException("无法确定当前用户 SID。"),
            DataRoot = _appPaths.Root,
            CreatedAtUtcTicks = now.UtcTicks,
            ExpiresAtUtcTicks = now.AddMinutes(2).UtcTicks,
            Operation = ElevatedOperationKind.Toggle,
            ItemId = item.Id,
            Name = item.Name,
            Kind = item.Kind,
            RegistryView = item.RegistryView,
            RegistryPath = item.RegistryPath,
            State = item.State,
            ExpectedFingerprint = item.ContentFingerprint
        };
    }

    /// <summary>
    /// Sends the snapshot's operation id but none of its captured values. The kind is inferred
    /// exactly as in RestoreSnapshotAsync, so the elevated identity check matches, and the state is
    /// fixed at Conflict.
    /// </summary>
    private ElevatedToggleRequest CreateRestoreRequest(RegistryOperationSnapshot snapshot)
    {
        var now = DateTimeOffset.UtcNow;
        var kind = InferKind(snapshot.Before);

        return new ElevatedToggleRequest
        {
            Nonce = Guid.NewGuid().ToString("N"),
            CallerSid = WindowsIdentity.GetCurrent().User?.Value
                ?? throw new InvalidOperationException("无法确定当前用户 SID。"),
            DataRoot = _appPaths.Root,
            CreatedAtUtcTicks = now.UtcTicks,
            ExpiresAtUtcTicks = now.AddMinutes(2).UtcTicks,
            Operation = ElevatedOperationKind.RestoreSnapshot,
            ItemId = snapshot.ItemId,
            Name = snapshot.DisplayName,
            Kind = kind,
            RegistryView = snapshot.RegistryView,
            RegistryPath = snapshot.RegistryPath,
            State = MenuState.Conflict,
            SnapshotOperationId = snapshot.OperationId
        };
    }

    /// <summary>
    /// Returns null when the item passes. Checks run in this order: kind, path policy, then the
    /// recomputed identity.
    /// </summary>
    private static MutationResult? ValidateItem(ContextMenuItem item)
    {
        if (item.Kind is not (MenuRegistrationKind.StaticVerb or MenuRegistrationKind.Cascade))
            return new MutationResult(false, "当前版本只允许启停静态或级联菜单。");

        if (!RegistryPathPolicy.IsSupportedStaticVerbPath(item.RegistryPath))
        {
            return new MutationResult(
                false,
                "目标注册表路径不在当前版本允许修改的静态菜单范围内。");
        }

        if (!MenuIdentity.Create(item.Scope, item.RegistryView, item.Kind, item.RegistryPath).Equals(item.Id, StringComparison.Ordinal))
            return new MutationResult(false, "项目身份与注册表目标不匹配，请刷新后重试。");

        return null;
    }

    /// <summary>
    /// The gate is taken before the try, so a cancelled wait never reaches Release and the
    /// operation never starts. That cancellation surfaces as OperationCanceledException.
    /// </summary>
    private async Task<MutationResult> WithWriteGateAsync(Func<Task<MutationResult>> operation, CancellationToken cancellationToken)
    {
        await _writeGate.WaitAsync(cancellationToken);
        try
        {
            return await operation();
        }
        finally
        {
            _writeGate.Release();
        }
    }

    private async Task SynchronizeManagedStateAsync(
        string itemId,
        bool disabled,
        Guid operationId,
        CancellationToken cancellationToken)
    {
        if (disabled)
            await _stateStore.SetManagedDisabledAsync(itemId, operationId, cancellationToken);
        else
            await _stateStore.RemoveManagedDisabledAsync(itemId, cancellationToken);
    }

    /// <summary>
    /// Called only from catch blocks. It runs without a cancellation token so the rollback is not
    /// cut short, then reloads the store. Any failure, including one during the reload, yields
    /// false, which the callers report as incomplete recovery.
    /// </summary>
    private async Task<bool> TryRestoreManagedStateAsync(string itemId, bool managed, Guid operationId)
    {
        try
        {
            await SynchronizeManagedStateAsync(itemId, managed, operationId, CancellationToken.None);
            _stateStore.Reload();
            return true;
        }
        catch
        {
            try
            {
                _stateStore.Reload();
            }
            catch
            {
            }

            return false;
        }
    }

    /// <summary>
    /// Example: a key with a SubCommands or ExtendedSubCommandsKey value, or with a shell subkey,
    /// is Cascade; a key with none of these is StaticVerb. Names are compared ignoring case.
    /// </summary>
    internal static MenuRegistrationKind InferKind(RegistryKeySnapshot snapshot)
    {
        var hasCascadeValue = snapshot.Values.Any(value =>
            value.Name.Equals("SubCommands", StringComparison.OrdinalIgnoreCase) ||
            value.Name.Equals("ExtendedSubCommandsKey", StringComparison.OrdinalIgnoreCase));

        var hasShellKey = snapshot.SubKeys.Keys.Any(name => name.Equals("shell", StringComparison.OrdinalIgnoreCase));
        return !hasCascadeValue && !hasShellKey
            ? MenuRegistrationKind.StaticVerb
            : MenuRegistrationKind.Cascade;
    }

    /// <summary>
    /// Reads the value names back after Flush. The IOException thrown on a mismatch is what
    /// triggers rollback in both core methods.
    /// </summary>
    private static void VerifyDisabledState(RegistryKey key, bool disabled)
    {
        var present = key.GetValueNames().Contains("LegacyDisable", StringComparer.OrdinalIgnoreCase);
        if (present != disabled)
            throw new IOException("写入后的状态验证失败。");
    }

    /// <summary>
    /// The result decides between writing directly and handing the request to an elevated process.
    /// </summary>
    private static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Example: abc becomes "abc", and any inner quote gets a backslash. The nonces passed here
    /// contain only hex digits.
    /// </summary>
    private static string QuoteArgument(string value) =>
        "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Returns true only when the read-back matches the requested state. A missing key, or an
    /// access, IO or security exception, gives false; other exceptions propagate.
    /// </summary>
    private static bool TryRestoreLegacyDisable(RegistryKey baseKey, string registryPath, bool originallyDisabled)
    {
        try
        {
            using var key = baseKey.OpenSubKey(registryPath, writable: true);
            if (key is null)
                return false;

            if (originallyDisabled)
                key.SetValue("LegacyDisable", string.Empty, RegistryValueKind.String);
            else
                key.DeleteValue("LegacyDisable", throwOnMissingValue: false);

            key.Flush();
            return key.GetValueNames().Contains("LegacyDisable", StringComparer.OrdinalIgnoreCase) == originallyDisabled;
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or System.IO.IOException or System.Security.SecurityException)
        {
            return false;
        }
    }
}
