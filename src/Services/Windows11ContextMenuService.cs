/*
 * Reads and switches the Windows 11 compact context menu through the known per-user override: an
 * InprocServer32 key with an empty default value under one shell CLSID makes Explorer show the
 * classic full menu, and without that CLSID key Windows 11 shows its compact menu. A snapshot of
 * the CLSID key is saved before every change.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ContextMenuManager.Models;
using Microsoft.Win32;

namespace ContextMenuManager.Services;

public sealed class Windows11ContextMenuService
{
    private const string ClsidPath = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";
    private const string ServerPath = ClsidPath + @"\InprocServer32";
    internal const int FirstWindows11Build = 22000;
    private readonly BackupStore _backupStore;

    public Windows11ContextMenuService(AppPaths appPaths)
    {
        _backupStore = new BackupStore(appPaths);
    }

    /// <summary>
    /// The Windows build is read from the registry rather than from the process's OS version.
    /// </summary>
    public Windows11ContextMenuStatus GetStatus()
    {
        using (var versionKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", writable: false))
        {
            if (!int.TryParse(versionKey?.GetValue("CurrentBuildNumber") as string, out var build) || build < FirstWindows11Build)
                return new Windows11ContextMenuStatus(Windows11ContextMenuMode.Unsupported, false, "当前系统不是 Windows 11，无需调整折叠式右键菜单。");
        }

        using var baseKey = OpenUserHive();
        using var clsidKey = baseKey.OpenSubKey(ClsidPath, writable: false);
        if (clsidKey is null)
            return new Windows11ContextMenuStatus(Windows11ContextMenuMode.Compact, true, "当前使用 Windows 11 默认的折叠式右键菜单，旧扩展位于“显示更多选项”中。");

        using var serverKey = clsidKey.OpenSubKey("InprocServer32", writable: false);
        if (serverKey is null)
            return new Windows11ContextMenuStatus(Windows11ContextMenuMode.Conflict, false, "兼容性注册项存在但缺少 InprocServer32，状态不明确，本工具不会修改。");

        return string.IsNullOrEmpty(serverKey.GetValue(null) as string)
            ? new Windows11ContextMenuStatus(Windows11ContextMenuMode.ClassicForced, true, "当前已通过兼容性注册项显示经典完整右键菜单。")
            : new Windows11ContextMenuStatus(Windows11ContextMenuMode.CustomForced, false, "该注册项指向其他程序的组件，可能由其他软件设置，本工具不会覆盖。");
    }

    /// <summary>
    /// enable deletes the CLSID key; disabling writes InprocServer32 with an empty default value.
    /// The result is read back through GetStatus.
    /// </summary>
    public async Task<MutationResult> SetCompactModeAsync(bool enable, CancellationToken cancellationToken)
    {
        var status = GetStatus();
        if (!status.CanChange)
            return new MutationResult(false, status.Message);

        using var baseKey = OpenUserHive();
        RegistryKeySnapshot before;
        using (var clsidKey = baseKey.OpenSubKey(ClsidPath, writable: false))
            before = clsidKey is null ? new RegistryKeySnapshot() : RegistrySnapshotCodec.Capture(clsidKey);

        var backupPath = await _backupStore.SaveAsync(
            new RegistryOperationSnapshot(
                Guid.NewGuid(),
                DateTimeOffset.Now,
                enable ? "EnableWindows11CompactMenu" : "DisableWindows11CompactMenu",
                string.Empty,
                "Windows 11 折叠式右键菜单",
                MenuScope.CurrentUser,
                baseKey.View,
                ClsidPath,
                before),
            cancellationToken);

        if (enable)
        {
            baseKey.DeleteSubKeyTree(ClsidPath, throwOnMissingSubKey: false);
        }
        else
        {
            using var serverKey = baseKey.CreateSubKey(ServerPath);
            serverKey.SetValue(string.Empty, string.Empty, RegistryValueKind.String);
        }

        var expected = enable ? Windows11ContextMenuMode.Compact : Windows11ContextMenuMode.ClassicForced;
        if (GetStatus().Mode != expected)
            return new MutationResult(false, "写入后的状态验证失败，请使用备份检查当前状态。", backupPath);

        return new MutationResult(
            true,
            (enable ? "已开启 Windows 11 折叠式右键菜单。" : "已改为显示经典完整右键菜单。") + "重启资源管理器或重新登录后生效。",
            backupPath);
    }

    /// <summary>
    /// Explorer reads the 64-bit view on a 64-bit system, whatever this process's bitness.
    /// </summary>
    private static RegistryKey OpenUserHive() =>
        RegistryKey.OpenBaseKey(
            RegistryHive.CurrentUser,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);
}
