/*
 * Exercises RegistryMutationService, BackupStore, ManagedStateStore and RegistrySnapshotCodec
 * against a TestRegistry. A toggle is expected to save a backup file, add or remove LegacyDisable,
 * and record or clear the entry in the managed-state store. Results are checked by rescanning
 * through Find and by reading the registry and store directly, not by trusting the returned
 * object. The remaining tests cover undo from the newest backup, backup round trips and lookups,
 * refused toggles, a corrupt state file, and which changes alter a key's fingerprint.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ContextMenuManager.Models;
using ContextMenuManager.Services;
using Microsoft.Win32;
using Xunit;

namespace ContextMenuManager.Tests;

public sealed class MutationTests
{
    private const string Verb = @"*\shell\Hash";

    [Fact]
    public async Task SwitchesAnEnabledVerbOffAndOnAgain()
    {
        using var registry = new TestRegistry();
        TestRegistry.AddVerb(Registry.CurrentUser, Verb, "hash.exe \"%1\"", ("MUIVerb", "计算哈希"));

        // Find rescans, so the toggle gets a freshly scanned entry.
        var off = await registry.Writer.ToggleStaticVerbAsync(registry.Find("计算哈希"), CancellationToken.None);

        Assert.True(off.Success, off.Message);
        Assert.True(File.Exists(off.BackupPath));
        Assert.True(TestRegistry.IsDisabled(Registry.CurrentUser, Verb));
        var disabled = registry.Find("计算哈希");
        Assert.Equal(MenuState.DisabledByThisApp, disabled.State);
        // A new store over the same paths sees the record, so it persisted beyond the writer's
        // store instance.
        Assert.True(new ManagedStateStore(registry.Paths).IsManagedDisabled(disabled.Id));

        // The rescanned entry is passed, because the first one no longer matches the key.
        var on = await registry.Writer.ToggleStaticVerbAsync(disabled, CancellationToken.None);

        Assert.True(on.Success, on.Message);
        Assert.False(TestRegistry.IsDisabled(Registry.CurrentUser, Verb));
        Assert.Equal(MenuState.Enabled, registry.Find("计算哈希").State);
        Assert.False(new ManagedStateStore(registry.Paths).IsManagedDisabled(disabled.Id));
    }

    [Fact]
    public async Task UndoesTheLatestChangeFromItsSnapshot()
    {
        using var registry = new TestRegistry();
        TestRegistry.AddVerb(Registry.CurrentUser, Verb, "hash.exe \"%1\"", ("MUIVerb", "计算哈希"));
        await registry.Writer.ToggleStaticVerbAsync(registry.Find("计算哈希"), CancellationToken.None);

        var latest = await registry.Writer.GetLatestBackupAsync(CancellationToken.None);
        // The newest backup is the one the toggle just wrote; restoring its Before state removes
        // LegacyDisable again.
        var result = await registry.Writer.RestoreSnapshotAsync(latest.Snapshot, CancellationToken.None);

        Assert.True(result.Success, result.Message);
        Assert.False(TestRegistry.IsDisabled(Registry.CurrentUser, Verb));
        Assert.Equal(MenuState.Enabled, registry.Find("计算哈希").State);
    }

    [Fact]
    public async Task BackupsComeBackWholeAndTheNewestIsLatest()
    {
        using var registry = new TestRegistry();
        var store = new BackupStore(registry.Paths);
        // The extra ticks and the +8 hour offset check that full precision and the offset survive
        // a save and load.
        var newer = Snapshot(new DateTimeOffset(2026, 3, 1, 8, 0, 0, TimeSpan.FromHours(8)).AddTicks(1234567));
        var older = Snapshot(newer.CreatedAt.AddDays(-1));
        await store.SaveAsync(newer, CancellationToken.None);
        // The older snapshot is saved last, so "latest" must follow CreatedAt and not save order.
        await store.SaveAsync(older, CancellationToken.None);

        // A store over a root that has no backups returns null.
        Assert.Null(await new BackupStore(AppPaths.CreateAtRoot(registry.Paths.Root + "-empty")).GetLatestAsync(CancellationToken.None));
        var latest = (await store.GetLatestAsync(CancellationToken.None))!.Snapshot;
        Assert.Equal(newer.OperationId, latest.OperationId);
        Assert.Equal(newer.CreatedAt, latest.CreatedAt);
        Assert.Equal(newer.CreatedAt.Offset, latest.CreatedAt.Offset);
        Assert.Equal(RegistryView.Registry64, latest.RegistryView);
        Assert.Equal(MenuScope.AllUsers, latest.Scope);
        Assert.Equal("LegacyDisable", latest.Before.Values[0].Name);
        Assert.True(latest.Before.SubKeys["command"].Exists);
        Assert.Equal(older.CreatedAt, (await store.GetByOperationIdAsync(older.OperationId, CancellationToken.None)).Snapshot.CreatedAt);
        // An operation id with no saved backup throws an IOException or a derived type.
        await Assert.ThrowsAnyAsync<IOException>(() => store.GetByOperationIdAsync(Guid.NewGuid(), CancellationToken.None));
    }

    [Fact]
    public async Task RefusesWhatThisToolDidNotDisableOrWhatChangedSinceTheScan()
    {
        using var registry = new TestRegistry();
        // LegacyDisable is present from the start, so the scan counts it as disabled by something
        // else.
        TestRegistry.AddVerb(Registry.CurrentUser, Verb, "hash.exe", ("MUIVerb", "计算哈希"), ("LegacyDisable", ""));
        TestRegistry.AddVerb(Registry.CurrentUser, @"Directory\shell\Pack", "pack.exe", ("MUIVerb", "打包"));

        var external = registry.Find("计算哈希");
        Assert.Equal(MenuState.DisabledExternally, external.State);
        Assert.False((await registry.Writer.ToggleStaticVerbAsync(external, CancellationToken.None)).Success);
        // Relabelling the state does not help: the store holds no record for this id, so
        // re-enabling is refused and the key stays disabled.
        var unrecorded = await registry.Writer.ToggleStaticVerbAsync(external with { State = MenuState.DisabledByThisApp }, CancellationToken.None);
        Assert.False(unrecorded.Success);
        Assert.True(TestRegistry.IsDisabled(Registry.CurrentUser, Verb));

        var scanned = registry.Find("打包");
        // The key is changed after the scan. The refusal must come before any backup, so
        // BackupPath is null.
        using (var key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Directory\shell\Pack", writable: true))
            key!.SetValue("Icon", "pack.exe,0");
        var changed = await registry.Writer.ToggleStaticVerbAsync(scanned, CancellationToken.None);
        Assert.False(changed.Success);
        Assert.Null(changed.BackupPath);
        Assert.False(TestRegistry.IsDisabled(Registry.CurrentUser, @"Directory\shell\Pack"));
    }

    [Fact]
    public void SetsACorruptStateFileAsideAndReadsItAsEmpty()
    {
        using var registry = new TestRegistry();
        Directory.CreateDirectory(registry.Paths.Root);
        File.WriteAllText(registry.Paths.StateFile, "{ not json");

        Assert.False(new ManagedStateStore(registry.Paths).IsManagedDisabled("any"));
        // The unreadable file is moved aside under a ".corrupt-" name, and exactly one such file
        // exists.
        Assert.Single(Directory.GetFiles(registry.Paths.Root, "*.corrupt-*"));
    }

    [Fact]
    public void FingerprintFollowsTheContentNotItsOrder()
    {
        // Builds an existing key whose string values appear in the given order.
        static RegistryKeySnapshot Key(params (string Name, string Value)[] values)
        {
            var key = new RegistryKeySnapshot { Exists = true };
            foreach (var (name, value) in values)
                key.Values.Add(new RegistryValueSnapshot(name, RegistryValueKind.String, "text", value));
            return key;
        }

        var original = RegistrySnapshotCodec.ComputeFingerprint(Key(("a", "1"), ("b", "2")));
        Assert.Equal(original, RegistrySnapshotCodec.ComputeFingerprint(Key(("b", "2"), ("a", "1"))));
        Assert.NotEqual(original, RegistrySnapshotCodec.ComputeFingerprint(Key(("a", "1"), ("b", "3"))));
        Assert.NotEqual(original, RegistrySnapshotCodec.ComputeFingerprint(Key(("a", "1"))));
        // Joined naively, both keys read "a1b2", so the fingerprint must keep names and values
        // apart.
        Assert.NotEqual(original, RegistrySnapshotCodec.ComputeFingerprint(Key(("a", "1b"), ("", "2"))));
        var withSubKey = Key(("a", "1"), ("b", "2"));
        withSubKey.SubKeys["command"] = Key();
        // An empty subkey still counts as content.
        Assert.NotEqual(original, RegistrySnapshotCodec.ComputeFingerprint(withSubKey));
    }

    /// <summary>
    /// A snapshot with one LegacyDisable value and an existing command subkey. This is the shape
    /// the backup round trip checks.
    /// </summary>
    private static RegistryOperationSnapshot Snapshot(DateTimeOffset createdAt)
    {
        var before = new RegistryKeySnapshot { Exists = true };
        before.Values.Add(new RegistryValueSnapshot("LegacyDisable", RegistryValueKind.String, "text", string.Empty));
        before.SubKeys["command"] = new RegistryKeySnapshot { Exists = true };
        return new RegistryOperationSnapshot(Guid.NewGuid(), createdAt, "DisableStaticVerb", "id", "名称", MenuScope.AllUsers, RegistryView.Registry64, @"Software\Classes\*\shell\Hash", before);
    }
}
