/*
 * Keeps the set of menu item ids the tool has disabled, each mapped to the Guid of the operation
 * that disabled it, in a JSON state file shared across processes. Reads use an in-memory cache
 * guarded by _sync, which is reloaded whenever the file's existence, write time or length changes.
 * Writes run one at a time through _gate. Each write then takes an exclusive lock file, re-reads
 * the file, applies the change and saves through a temp file, so changes made by other processes
 * are not lost. After a write, the cache is replaced with the state that was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ContextMenuManager.Models;
using System.Web.Script.Serialization;

namespace ContextMenuManager.Services;

public sealed class ManagedStateStore
{
    private readonly AppPaths _paths;
    /// <summary>
    /// Null until the first load; a null value forces EnsureLoadedLocked to read the file.
    /// </summary>
    private Dictionary<string, Guid> _managedDisabledItems;
    /// <summary>
    /// Serializes writers inside this process without blocking a thread, while the lock file keeps
    /// other processes out.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly object _sync = new();
    /// <summary>
    /// Signature of the file when the cache was filled; a missing file gives default, so an absent
    /// file stays cached until one appears.
    /// </summary>
    private FileSignature _loadedSignature;

    public ManagedStateStore(AppPaths paths)
    {
        _paths = paths;
    }

    public bool IsManagedDisabled(string itemId)
    {
        lock (_sync)
        {
            EnsureLoadedLocked();
            return _managedDisabledItems.ContainsKey(itemId);
        }
    }

    public void Reload()
    {
        lock (_sync)
        {
            // Clearing both the cache and the signature forces a disk read even when the file
            // looks unchanged.
            _managedDisabledItems = null;
            _loadedSignature = default;
            EnsureLoadedLocked();
        }
    }

    public Task SetManagedDisabledAsync(string itemId, Guid operationId, CancellationToken cancellationToken)
    {
        // The indexer overwrites, so disabling an item that is already listed replaces its
        // operation id.
        return UpdateAsync(state => state[itemId] = operationId, cancellationToken);
    }

    public Task RemoveManagedDisabledAsync(string itemId, CancellationToken cancellationToken)
    {
        // Removing an id that is not listed leaves the contents unchanged, but the file is still
        // rewritten.
        return UpdateAsync(state => state.Remove(itemId), cancellationToken);
    }

    private async Task UpdateAsync(Action<Dictionary<string, Guid>> update, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The change is applied to a fresh read taken inside the file lock rather than to the
            // cache, so edits another process made since the last read are kept. The signature is
            // taken before the lock is released, so it belongs to the state saved here.
            var (latest, signature) = await Task.Run(() =>
            {
                using var fileLock = AcquireFileLock(cancellationToken);
                var state = LoadFromDisk();
                update(state);
                SaveToDisk(state);
                return (state, GetSignature());
            }, cancellationToken);

            lock (_sync)
            {
                _managedDisabledItems = latest;
                _loadedSignature = signature;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void EnsureLoadedLocked()
    {
        var signature = GetSignature();
        // An early exit needs both a filled cache and a signature that has not changed.
        if (_managedDisabledItems is not null && signature.Equals(_loadedSignature))
        {
            return;
        }

        // CancellationToken.None makes a reader wait for as long as another holder keeps the lock.
        using var fileLock = AcquireFileLock(CancellationToken.None);
        _managedDisabledItems = LoadFromDisk();
        _loadedSignature = GetSignature();
    }

    private Dictionary<string, Guid> LoadFromDisk()
    {
        if (!File.Exists(_paths.StateFile))
        {
            return new Dictionary<string, Guid>(StringComparer.Ordinal);
        }

        try
        {
            var json = File.ReadAllText(_paths.StateFile);
            return CreateSerializer().Deserialize<Dictionary<string, Guid>>(json)
                ?? new Dictionary<string, Guid>(StringComparer.Ordinal);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
        {
            // Unparseable content is copied aside with a UTC timestamp suffix and treated as
            // empty; the next save then overwrites the original.
            var backup = _paths.StateFile + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
            File.Copy(_paths.StateFile, backup, overwrite: true);
            return new Dictionary<string, Guid>(StringComparer.Ordinal);
        }
    }

    private void SaveToDisk(Dictionary<string, Guid> state)
    {
        Directory.CreateDirectory(_paths.Root);
        var temp = _paths.StateFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, CreateSerializer().Serialize(state));
            if (File.Exists(_paths.StateFile))
            {
                // File.Replace swaps the new content in whole, so readers never see a half-written
                // state file; no backup copy is kept.
                File.Replace(temp, _paths.StateFile, destinationBackupFileName: null, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(temp, _paths.StateFile);
            }
        }
        finally
        {
            // The temp file is only left behind when writing or swapping failed, and it is removed
            // here.
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }

    private FileStream AcquireFileLock(CancellationToken cancellationToken)
    {
        var lockFile = _paths.StateFile + ".lock";
        Directory.CreateDirectory(_paths.Root);

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // FileShare.None makes this open fail with IOException while any other handle is
                // open, which is what excludes other writers; disposing the stream releases it.
                return new FileStream(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                // Waits 40 ms between attempts and returns early on cancellation, so the next pass
                // of the loop throws.
                cancellationToken.WaitHandle.WaitOne(40);
            }
        }
    }

    private FileSignature GetSignature()
    {
        var info = new FileInfo(_paths.StateFile);
        if (!info.Exists)
        {
            return default;
        }

        return new FileSignature(true, info.LastWriteTimeUtc.Ticks, info.Length);
    }

    private static JavaScriptSerializer CreateSerializer()
    {
        // Lifts the serializer's default length limit so that large state files still parse.
        return new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    }

    private readonly record struct FileSignature(bool Exists, long LastWriteTicks, long Length);
}
