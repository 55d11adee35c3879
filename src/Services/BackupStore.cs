/*
 * Keeps one JSON file per operation snapshot in the backup folder, so every change can be undone.
 * Snapshots are found again either as the newest by creation time or by their operation id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using ContextMenuManager.Models;

namespace ContextMenuManager.Services;

public sealed record BackupEntry(string Path, RegistryOperationSnapshot Snapshot);

public sealed class BackupStore
{
    private readonly AppPaths _paths;

    public BackupStore(AppPaths paths)
    {
        _paths = paths;
    }

    /// <summary>
    /// The file name starts with the UTC creation time, so a directory listing reads in order, and
    /// ends with the operation id, so two snapshots never share a file.
    /// </summary>
    public Task<string> SaveAsync(RegistryOperationSnapshot snapshot, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            Directory.CreateDirectory(_paths.Backups);
            var file = Path.Combine(
                _paths.Backups,
                snapshot.CreatedAt.UtcDateTime.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + "-" + snapshot.OperationId.ToString("N") + ".json");
            File.WriteAllText(file, CreateSerializer().Serialize(snapshot));
            return file;
        }, cancellationToken);
    }

    public Task<BackupEntry?> GetLatestAsync(CancellationToken cancellationToken)
    {
        return Task.Run(
            () => ReadAll(cancellationToken).OrderByDescending(entry => entry.Snapshot.CreatedAt).FirstOrDefault(),
            cancellationToken);
    }

    public Task<BackupEntry> GetByOperationIdAsync(Guid operationId, CancellationToken cancellationToken)
    {
        return Task.Run(
            () => ReadAll(cancellationToken).FirstOrDefault(entry => entry.Snapshot.OperationId == operationId)
                  ?? throw new FileNotFoundException("找不到对应的操作快照：" + operationId),
            cancellationToken);
    }

    private IEnumerable<BackupEntry> ReadAll(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_paths.Backups))
            yield break;

        var serializer = CreateSerializer();
        foreach (var file in Directory.GetFiles(_paths.Backups, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            yield return new BackupEntry(file, serializer.Deserialize<RegistryOperationSnapshot>(File.ReadAllText(file)));
        }
    }

    private static JavaScriptSerializer CreateSerializer()
    {
        var serializer = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        serializer.RegisterConverters(new[] { new DateTimeOffsetConverter() });
        return serializer;
    }

    /// <summary>
    /// JavaScriptSerializer has no DateTimeOffset support of its own and would read back
    /// 0001-01-01, so the value travels as round-trip ("O") text.
    /// </summary>
    private sealed class DateTimeOffsetConverter : JavaScriptConverter
    {
        public override IEnumerable<Type> SupportedTypes => new[] { typeof(DateTimeOffset) };

        public override IDictionary<string, object> Serialize(object obj, JavaScriptSerializer serializer) =>
            new Dictionary<string, object> { ["Value"] = ((DateTimeOffset)obj).ToString("O", CultureInfo.InvariantCulture) };

        public override object Deserialize(IDictionary<string, object> dictionary, Type type, JavaScriptSerializer serializer) =>
            DateTimeOffset.ParseExact((string)dictionary["Value"], "O", CultureInfo.InvariantCulture);
    }
}
