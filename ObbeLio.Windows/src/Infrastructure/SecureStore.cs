/*
 * Stores JSON-serialized values as files encrypted with Windows data protection for the current
 * user, with one file per key under local application data. SaveAsync and ReadAsync run on the
 * thread pool and share one semaphore. Keys beginning "readcache-v1-" are cached reads that get
 * special size, backup and cleanup handling.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.DataProtection;
using Windows.Storage;
using Windows.Storage.Streams;
using ObbeLio.Core;

namespace ObbeLio.Windows.Infrastructure;

internal sealed class SecureStore
{
    private readonly string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObbeLio", "Windows");
    private readonly SemaphoreSlim gate = new(1, 1);

    /// <summary>
    /// The value is encrypted and written to a ".pending" file that is flushed to disk before being
    /// swapped into place. If valid returns false at that point, the pending file is deleted and
    /// the stored value is left unchanged. The plaintext bytes are zeroed afterwards.
    /// </summary>
    public Task SaveAsync<T>(string key, T value, Func<bool>? valid = null) => Task.Run(async () =>
    {
        await gate.WaitAsync();
        try
        {
            Directory.CreateDirectory(folder);
            var bytes = JsonSerializer.SerializeToUtf8Bytes(value, ApiJson.Options);
            try
            {
                var protectedBytes = await new DataProtectionProvider("LOCAL=user").ProtectAsync(CryptographicBuffer.CreateFromByteArray(bytes));
                CryptographicBuffer.CopyToByteArray(protectedBytes, out var encrypted);
                var target = Path.Combine(folder, key + ".protected");
                var pending = target + ".pending";
                await using (var stream = new FileStream(pending, FileMode.Create, FileAccess.Write, FileShare.None, 16 * 1024, FileOptions.WriteThrough | FileOptions.Asynchronous))
                {
                    await stream.WriteAsync(encrypted);
                    await stream.FlushAsync();
                    stream.Flush(true);
                }
                if (valid is not null && !valid()) { File.Delete(pending); return; }
                // An existing file's previous contents are kept as ".bak", except for read-cache
                // keys.
                if (File.Exists(target)) File.Replace(pending, target, key.StartsWith("readcache-v1-", StringComparison.Ordinal) ? null : target + ".bak", true);
                else File.Move(pending, target);
            }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        finally { gate.Release(); }
    });

    public Task<T?> ReadAsync<T>(string key) => Task.Run(async () =>
    {
        await gate.WaitAsync();
        try
        {
            var path = Path.Combine(folder, key + ".protected");
            if (!File.Exists(path)) return default;
            // A read-cache file over 1,100,000 bytes is deleted and treated as missing rather than
            // decrypted.
            if (key.StartsWith("readcache-v1-", StringComparison.Ordinal) && new FileInfo(path).Length > 1_100_000)
            {
                Remove(key);
                return default;
            }
            var protectedBytes = await File.ReadAllBytesAsync(path);
            // The parameterless provider is used because protected data carries its own
            // descriptor.
            var plain = await new DataProtectionProvider().UnprotectAsync(CryptographicBuffer.CreateFromByteArray(protectedBytes));
            CryptographicBuffer.CopyToByteArray(plain, out var bytes);
            try { return JsonSerializer.Deserialize<T>(bytes, ApiJson.Options); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        finally { gate.Release(); }
    });

    public void ClearReads()
    {
        if (!Directory.Exists(folder)) return;
        foreach (var path in Directory.EnumerateFiles(folder, "readcache-v1-*")) File.Delete(path);
    }

    /// <summary>
    /// Files are sorted newest first and their sizes are summed in that order. A file is removed if
    /// it falls beyond the newest maxFiles, or if it is older than 30 minutes. It is also removed
    /// once the running total exceeds maxBytes, and from then on every older file is removed too.
    /// </summary>
    public void PruneReads(int maxFiles, long maxBytes)
    {
        var files = new DirectoryInfo(folder).GetFiles("readcache-v1-*.protected").OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
        long bytes = 0;
        for (var i = 0; i < files.Length; i++)
        {
            bytes += files[i].Length;
            if (i >= maxFiles || bytes > maxBytes || DateTime.UtcNow - files[i].LastWriteTimeUtc > TimeSpan.FromMinutes(30)) Remove(Path.GetFileNameWithoutExtension(files[i].Name));
        }
    }

    public void Remove(string key)
    {
        var path = Path.Combine(folder, key + ".protected");
        if (File.Exists(path)) File.Delete(path);
        if (File.Exists(path + ".bak")) File.Delete(path + ".bak");
    }
}
