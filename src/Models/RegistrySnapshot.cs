/*
 * Captures registry state as plain objects with public setters. An operation record stores the
 * key's path and view, plus a recursive tree of that key's values and subkeys as they stood
 * beforehand. Both the parameterless and the full constructors allow building these by property
 * assignment or in one call.
 */
using System;
using System.Collections.Generic;

namespace ContextMenuManager.Models;

public sealed class RegistryValueSnapshot
{
    public string Name { get; set; } = string.Empty;

    public Microsoft.Win32.RegistryValueKind Kind { get; set; }

    /// <summary>
    /// Value is always held as text whatever the Kind. Encoding names how that text is to be read
    /// back.
    /// </summary>
    public string Encoding { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;

    public RegistryValueSnapshot()
    {
    }

    public RegistryValueSnapshot(
        string name,
        Microsoft.Win32.RegistryValueKind kind,
        string encoding,
        string value)
    {
        Name = name;
        Kind = kind;
        Encoding = encoding;
        Value = value;
    }
}

public sealed class RegistryKeySnapshot
{
    /// <summary>
    /// False records that the key was absent, which is distinct from a key that existed with no
    /// values.
    /// </summary>
    public bool Exists { get; set; }

    public List<RegistryValueSnapshot> Values { get; set; } = new();

    /// <summary>
    /// By default subkey names match ignoring case, as registry key names do. The full constructor
    /// stores the caller's dictionary instead, so that dictionary keeps its own comparer.
    /// </summary>
    public Dictionary<string, RegistryKeySnapshot> SubKeys { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public RegistryKeySnapshot()
    {
    }

    public RegistryKeySnapshot(
        bool exists,
        List<RegistryValueSnapshot> values,
        Dictionary<string, RegistryKeySnapshot> subKeys)
    {
        Exists = exists;
        Values = values;
        SubKeys = subKeys;
    }
}

public sealed class RegistryOperationSnapshot
{
    /// <summary>
    /// OperationId, CreatedAt, Action, ItemId and DisplayName describe the operation. Scope,
    /// RegistryView and RegistryPath locate the key whose earlier state Before holds.
    /// </summary>
    public Guid OperationId { get; set; }

    public DateTimeOffset CreatedAt { get; set; }

    public string Action { get; set; } = string.Empty;

    public string ItemId { get; set; } = string.Empty;

    public string DisplayName { get; set; } = string.Empty;

    public MenuScope Scope { get; set; }

    public Microsoft.Win32.RegistryView RegistryView { get; set; }

    public string RegistryPath { get; set; } = string.Empty;

    public RegistryKeySnapshot Before { get; set; } = new();

    public RegistryOperationSnapshot()
    {
    }

    public RegistryOperationSnapshot(
        Guid operationId,
        DateTimeOffset createdAt,
        string action,
        string itemId,
        string displayName,
        MenuScope scope,
        Microsoft.Win32.RegistryView registryView,
        string registryPath,
        RegistryKeySnapshot before)
    {
        OperationId = operationId;
        CreatedAt = createdAt;
        Action = action;
        ItemId = itemId;
        DisplayName = displayName;
        Scope = scope;
        RegistryView = registryView;
        RegistryPath = registryPath;
        Before = before;
    }
}
