/*
 * Runs the elevated path: a writer disables an all-users verb through a toggle request, then
 * restores the snapshot saved for it, and refuses requests whose id does not fit their fields or
 * whose path lies outside the policy. The message framing is checked over a one-way pipe,
 * including refusal of a reply with a foreign nonce and of an expired request. A last test starts
 * the built program with an elevated-toggle nonce and no pipe server, and expects exit code 2.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using ContextMenuManager.Models;
using ContextMenuManager.Services;
using ContextMenuManager.UI;
using Microsoft.Win32;
using Xunit;

namespace ContextMenuManager.Tests;

public sealed class ElevationTests
{
    /// <summary>
    /// Requests carry the hive-relative path, while AddVerb takes the part under Software\Classes.
    /// </summary>
    private const string Path = @"Software\Classes\*\shell\Hash";

    [Fact]
    public async Task CarriesOutAToggleAndThenARestoreOfItsSnapshot()
    {
        using var registry = new TestRegistry();
        TestRegistry.AddVerb(Registry.LocalMachine, @"*\shell\Hash", "hash.exe", ("MUIVerb", "计算哈希"));
        var writer = registry.Writer;

        // The request says Enabled, so the toggle disables the verb, as the next asserts check.
        var toggle = await writer.ExecuteElevatedRequestAsync(Request(ElevatedOperationKind.Toggle), CancellationToken.None);

        Assert.True(toggle.Success, toggle.Message);
        Assert.True(TestRegistry.IsDisabled(Registry.LocalMachine, @"*\shell\Hash"));

        // The latest backup is the snapshot saved by the toggle, which holds the key as it was
        // while still enabled. Restoring it removes the disable.
        var snapshot = (await writer.GetLatestBackupAsync(CancellationToken.None)).Snapshot;
        var restore = Request(ElevatedOperationKind.RestoreSnapshot);
        restore.SnapshotOperationId = snapshot.OperationId;
        var restored = await writer.ExecuteElevatedRequestAsync(restore, CancellationToken.None);

        Assert.True(restored.Success, restored.Message);
        Assert.False(TestRegistry.IsDisabled(Registry.LocalMachine, @"*\shell\Hash"));
    }

    [Fact]
    public async Task RefusesAMismatchedIdOrAPathOutsideThePolicy()
    {
        using var registry = new TestRegistry();
        TestRegistry.AddVerb(Registry.LocalMachine, @"*\shell\Hash", "hash.exe");
        TestRegistry.AddVerb(Registry.LocalMachine, @"txtfile\shell\Hash", "hash.exe");

        var mismatched = Request(ElevatedOperationKind.Toggle);
        // This id is built for CurrentUser, while the request's other fields still describe an
        // all-users verb.
        mismatched.ItemId = MenuIdentity.Create(MenuScope.CurrentUser, RegistryView.Registry64, MenuRegistrationKind.StaticVerb, Path);
        var outside = Request(ElevatedOperationKind.Toggle, @"Software\Classes\txtfile\shell\Hash");

        Assert.False((await registry.Writer.ExecuteElevatedRequestAsync(mismatched, CancellationToken.None)).Success);
        Assert.False((await registry.Writer.ExecuteElevatedRequestAsync(outside, CancellationToken.None)).Success);
        // Both refusals happen before any write, so neither key gains a disable.
        Assert.False(TestRegistry.IsDisabled(Registry.LocalMachine, @"*\shell\Hash"));
        Assert.False(TestRegistry.IsDisabled(Registry.LocalMachine, @"txtfile\shell\Hash"));
    }

    [Fact]
    public void FramesMessagesWholeAndRefusesForeignOrExpiredOnes()
    {
        // The framing works on any Stream, so the write end and read end of an anonymous pipe
        // carry each message within this process.
        using var server = new AnonymousPipeServerStream(PipeDirection.Out);
        using var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle);
        var request = Request(ElevatedOperationKind.Toggle);

        ElevationProtocol.WriteResult(server, request, new MutationResult(true, "已停用“计算哈希”。", @"C:\b\1.json"));
        Assert.Equal(new MutationResult(true, "已停用“计算哈希”。", @"C:\b\1.json"), ElevationProtocol.ReadResult(client, request));

        // This reply carries a fresh nonce, not the request's, so reading it throws.
        ElevationProtocol.WriteResult(server, Request(ElevatedOperationKind.Toggle), new MutationResult(true, "x"));
        Assert.Throws<InvalidDataException>(() => ElevationProtocol.ReadResult(client, request));

        // ReadRequest tests expiry before the caller SID, so the empty CallerSid never comes into
        // play here.
        request.ExpiresAtUtcTicks = DateTime.UtcNow.AddSeconds(-1).Ticks;
        ElevationProtocol.WriteRequest(server, request);
        Assert.Throws<InvalidDataException>(() => ElevationProtocol.ReadRequest(client));
    }

    [Fact]
    public void ElevatedStartWithNoServerWaitingExitsWithCode2()
    {
        // A fresh Guid in "N" form is the 32 hex digits the nonce check demands. With no server
        // waiting, the connect runs into its 5-second timeout.
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{typeof(MainForm).Assembly.Location}\" --elevated-toggle {Guid.NewGuid():N}")
        {
            UseShellExecute = false
        })!;

        Assert.True(process.WaitForExit(30000));
        Assert.Equal(2, process.ExitCode);
    }

    /// <summary>
    /// Each request gets its own nonce and a two-minute lifetime. CallerSid is left empty.
    /// </summary>
    private static ElevatedToggleRequest Request(ElevatedOperationKind operation, string path = Path) => new()
    {
        Nonce = Guid.NewGuid().ToString("N"),
        CreatedAtUtcTicks = DateTime.UtcNow.Ticks,
        ExpiresAtUtcTicks = DateTime.UtcNow.AddMinutes(2).Ticks,
        Operation = operation,
        ItemId = MenuIdentity.Create(MenuScope.AllUsers, RegistryView.Registry64, MenuRegistrationKind.StaticVerb, path),
        Name = "计算哈希",
        Kind = MenuRegistrationKind.StaticVerb,
        RegistryView = RegistryView.Registry64,
        RegistryPath = path,
        State = MenuState.Enabled
    };
}
