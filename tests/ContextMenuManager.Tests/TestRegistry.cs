// A throwaway registry and data root for one test. The README's test command points HKCU and HKLM
// at fresh temp folders; without that the tests refuse to touch the registry at all.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using ContextMenuManager.Models;
using ContextMenuManager.Services;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ContextMenuManager.Tests;

/// <summary>
/// Each instance gives one test empty Software\Classes keys in both hives and its own data root.
/// The scanner and writer share one state store, so records the writer makes show up in later
/// scans.
/// </summary>
internal sealed class TestRegistry : IDisposable
{
    public TestRegistry()
    {
        // Refuses to run unless MONO_REGISTRY_PATH is set.
        if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") is null)
            throw new InvalidOperationException("Run the tests through the README's command, which gives them a throwaway registry.");
        // Wiping before use too keeps leftovers from an aborted test out of this one.
        Wipe();
        // A new GUID folder per instance keeps backups and state files separate between tests.
        Paths = AppPaths.CreateAtRoot(Path.Combine(Path.GetTempPath(), "cmm-tests", Guid.NewGuid().ToString("N")));
        var stateStore = new ManagedStateStore(Paths);
        Scanner = new RegistryMenuScanner(stateStore);
        Writer = new RegistryMutationService(new BackupStore(Paths), stateStore, Paths);
    }

    public AppPaths Paths { get; }
    public RegistryMenuScanner Scanner { get; }
    public RegistryMutationService Writer { get; }

    /// <summary>Creates Software\Classes\{path} with a command subkey and the given values.</summary>
    public static void AddVerb(RegistryKey hive, string path, string? command, params (string Name, string Value)[] values)
    {
        // CreateSubKey also opens an existing key. An empty name sets the key's default value.
        using var key = hive.CreateSubKey(@"Software\Classes\" + path);
        foreach (var (name, value) in values)
            key.SetValue(name, value);
        if (command is not null)
        {
            using var commandKey = key.CreateSubKey("command");
            commandKey.SetValue(string.Empty, command);
        }
    }

    public static bool IsDisabled(RegistryKey hive, string path)
    {
        using var key = hive.OpenSubKey(@"Software\Classes\" + path);
        // Only the presence of the value counts, matched without regard to case; its content is
        // ignored.
        return key!.GetValueNames().Contains("LegacyDisable", StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<ContextMenuItem> Scan() => Scanner.ScanAsync(CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Throws if no 64-bit entry has that name.
    /// </summary>
    public ContextMenuItem Find(string name) => Scan().First(item => item.Name == name && item.RegistryView == RegistryView.Registry64);

    public void Dispose() => Wipe();

    private static void Wipe()
    {
        // Passing false makes deleting a missing key a no-op. The Windows NT key is cleared
        // because tests write a build number there.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Classes", false);
        Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows NT", false);
    }
}
