/*
 * The request a non-administrator process sends to its elevated copy: one toggle of an all-users
 * entry or one restore of a saved snapshot, bound to a nonce, the caller's SID and a short
 * lifetime.
 */
using System;
using ContextMenuManager.Models;
using Microsoft.Win32;

namespace ContextMenuManager.Services;

public sealed class ElevatedToggleRequest
{
    public string Nonce { get; set; } = string.Empty;

    public string CallerSid { get; set; } = string.Empty;

    public string DataRoot { get; set; } = string.Empty;

    public long CreatedAtUtcTicks { get; set; }

    public long ExpiresAtUtcTicks { get; set; }

    public ElevatedOperationKind Operation { get; set; }

    public string ItemId { get; set; } = string.Empty;

    public string Name { get; set; } = string.Empty;

    public MenuRegistrationKind Kind { get; set; }

    public RegistryView RegistryView { get; set; }

    public string RegistryPath { get; set; } = string.Empty;

    public MenuState State { get; set; }

    public string? ExpectedFingerprint { get; set; }

    public Guid? SnapshotOperationId { get; set; }
}
