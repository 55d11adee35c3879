/*
 * Covers how Windows11ContextMenuService reads its mode from the build number in HKLM and the
 * per-user CLSID override key. Switching the compact menu off is expected to save a backup and
 * create InprocServer32 with an empty default value. Switching it on removes the whole CLSID key.
 * An empty override key or one pointing to another DLL is reported as a conflict or custom setup
 * and is left in place.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ContextMenuManager.Services;
using Microsoft.Win32;
using Xunit;

namespace ContextMenuManager.Tests;

public sealed class Windows11Tests
{
    /// <summary>
    /// The per-user key whose presence and content decide the mode.
    /// </summary>
    private const string Clsid = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";

    [Fact]
    public async Task SwitchesTheCompactMenuOffAndOnWithABackup()
    {
        using var registry = new TestRegistry();
        SetBuild("22631");
        var service = new Windows11ContextMenuService(registry.Paths);
        // Build 22631 with no override key reads as Compact.
        Assert.Equal(Windows11ContextMenuMode.Compact, service.GetStatus().Mode);

        var off = await service.SetCompactModeAsync(false, CancellationToken.None);

        Assert.True(off.Success, off.Message);
        Assert.True(File.Exists(off.BackupPath));
        Assert.Equal(Windows11ContextMenuMode.ClassicForced, service.GetStatus().Mode);
        using (var server = Registry.CurrentUser.OpenSubKey(Clsid + @"\InprocServer32"))
            Assert.Equal(string.Empty, server!.GetValue(null));

        var on = await service.SetCompactModeAsync(true, CancellationToken.None);

        Assert.True(on.Success, on.Message);
        Assert.Equal(Windows11ContextMenuMode.Compact, service.GetStatus().Mode);
        Assert.Null(Registry.CurrentUser.OpenSubKey(Clsid));
    }

    [Fact]
    public async Task LeavesOlderSystemsAndOtherProgramsSettingsAlone()
    {
        using var registry = new TestRegistry();
        var service = new Windows11ContextMenuService(registry.Paths);
        // With no build number recorded the mode is Unsupported.
        Assert.Equal(Windows11ContextMenuMode.Unsupported, service.GetStatus().Mode);
        SetBuild("19045");
        // Build 19045 cannot be changed, while 22000 below is treated as supported.
        Assert.False(service.GetStatus().CanChange);

        SetBuild("22000");
        using (var key = Registry.CurrentUser.CreateSubKey(Clsid))
        {
            // The key exists but has no InprocServer32 yet, which reads as Conflict.
            Assert.Equal(Windows11ContextMenuMode.Conflict, service.GetStatus().Mode);
            using var server = key.CreateSubKey("InprocServer32");
            server.SetValue(string.Empty, @"C:\Other\menu.dll");
        }

        Assert.Equal(Windows11ContextMenuMode.CustomForced, service.GetStatus().Mode);
        // A server path set by another program blocks the change and leaves its key in place.
        Assert.False((await service.SetCompactModeAsync(true, CancellationToken.None)).Success);
        Assert.NotNull(Registry.CurrentUser.OpenSubKey(Clsid));
    }

    private static void SetBuild(string build)
    {
        // Creates or opens the version key; TestRegistry wipes the Windows NT branch between
        // tests.
        using var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
        key.SetValue("CurrentBuildNumber", build);
    }
}
