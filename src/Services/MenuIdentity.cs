/*
 * Derives a stable 64-character hex id by SHA-256 hashing scope, view, kind and the trimmed,
 * backslash-normalized, upper-cased path joined with "|", so slash or case differences map to one
 * id.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using ContextMenuManager.Models;
using Microsoft.Win32;

namespace ContextMenuManager.Services;

public static class MenuIdentity
{
    public static string Create(MenuScope scope, RegistryView view, MenuRegistrationKind kind, string registryPath)
    {
        var value = string.Join("|", scope, view, kind, registryPath.Trim().Replace('/', '\\').ToUpperInvariant());
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(value));
        return BitConverter.ToString(hash).Replace("-", string.Empty);
    }
}
