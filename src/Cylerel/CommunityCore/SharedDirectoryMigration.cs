/*
 * Moves a product's old shared slot directories (slots 1 to 5) into a retired staging area and
 * packs each one into a zip. The zip is checked against SHA-256 hashes of the files, and the
 * originals are deleted only if they still match. Retire walks the slots and moves each old
 * directory to its pending path. ArchiveAndRemove lists the files through Files, builds or reuses
 * the zip and verifies it with VerifyArchive, then deletes the files and clears the empty tree.
 * Every path touched is first passed to CommunityRuntimeLease.CheckPath.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Cylerel.UniversalLauncher.Services;

namespace Cylerel.CommunityCore;

internal static class SharedDirectoryMigration
{
    /// <summary>
    /// Also true when a pending directory is left over from an interrupted run, even if the old
    /// directory is gone.
    /// </summary>
    internal static bool Needed(string root, string productName)
        => Enumerable.Range(1, 5).Any(id =>
            Directory.Exists(OldPath(root, productName, id))
            || Directory.Exists(PendingPath(root, productName, id)));

    internal static void Retire(string root, string productName, CancellationToken ct)
    {
        // Only lowercase letters and digits are allowed, so the name cannot add separators or dots
        // to the paths built from it.
        if (!Regex.IsMatch(productName, @"\A[a-z0-9]+\z"))
            throw new InvalidDataException("共享目录迁移产品标识无效。");
        root = Path.GetFullPath(root);
        CommunityRuntimeLease.CheckPath(root);
        for (var id = 1; id <= 5; id++)
        {
            ct.ThrowIfCancellationRequested();
            var oldPath = OldPath(root, productName, id);
            var pending = PendingPath(root, productName, id);
            CommunityRuntimeLease.CheckPath(oldPath);
            CommunityRuntimeLease.CheckPath(pending);
            if (Directory.Exists(oldPath))
            {
                // Refuses to merge when both the old directory and a saved pending copy or its zip
                // exist.
                if (Directory.Exists(pending) || File.Exists(pending + ".zip"))
                    throw new InvalidDataException(
                        "旧槽目录与已保存迁移备份同时存在，请检查客户端迁移记录。");
                // Walks the whole tree so that every entry passes CheckPath before the move; the
                // returned list is not used.
                Files(oldPath);
                Directory.CreateDirectory(Path.GetDirectoryName(pending)!);
                CommunityRuntimeLease.CheckPath(pending);
                Directory.Move(oldPath, pending);
            }
            // Also resumes a pending directory left by an earlier run after its move already
            // happened.
            if (Directory.Exists(pending)) ArchiveAndRemove(pending, ct);
        }
    }

    private static string OldPath(string root, string product, int id)
        => Path.Combine(root, "game", $"release_{product}_community_s{id:00}");

    private static string PendingPath(string root, string product, int id)
        => Path.Combine([root, ".douli-runtime", "retired-shared-v1", product, $"slot-{id}"]);

    private static List<string> Files(string root)
    {
        CommunityRuntimeLease.CheckPath(root);
        var result = new List<string>();
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.TryPop(out var directory))
        {
            CommunityRuntimeLease.CheckPath(directory);
            foreach (var entry in Directory.EnumerateFileSystemEntries(directory))
            {
                CommunityRuntimeLease.CheckPath(entry);
                if (Directory.Exists(entry)) pending.Push(entry);
                else result.Add(entry);
            }
        }
        return result;
    }

    private static void ArchiveAndRemove(string pending, CancellationToken ct)
    {
        var archivePath = pending + ".zip";
        CommunityRuntimeLease.CheckPath(archivePath);
        // Each stream stays open with FileShare.Read from hashing until verification ends, which
        // blocks writers during that window.
        var sources = new List<(string FullPath, string Entry, FileStream Stream, string Hash)>();
        try
        {
            foreach (var file in Files(pending))
            {
                ct.ThrowIfCancellationRequested();
                var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                try
                {
                    var hash = Convert.ToHexString(SHA256.HashData(stream));
                    // Rewinds after hashing so that the same stream can be copied into the
                    // archive.
                    stream.Position = 0;
                    // Entry names are relative paths with forward slashes, so a file at
                    // pending/a/b.dat becomes a/b.dat.
                    sources.Add((file, Path.GetRelativePath(pending, file).Replace('\\', '/'), stream, hash));
                }
                catch
                {
                    stream.Dispose();
                    throw;
                }
            }
            // A zip left by an earlier run is not rebuilt; it is only verified below, where extra
            // entries are allowed.
            if (!File.Exists(archivePath))
            {
                // Writing to a unique temp name and moving it only after exact verification keeps
                // a partial archive from ever sitting at archivePath.
                var temporaryPath = archivePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var output = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                    {
                        // leaveOpen lets output be flushed to disk after disposing the archive
                        // writes the zip's central directory.
                        using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
                        {
                            foreach (var source in sources)
                            {
                                ct.ThrowIfCancellationRequested();
                                using var destination = archive.CreateEntry(source.Entry, CompressionLevel.Fastest).Open();
                                source.Stream.CopyTo(destination);
                            }
                        }
                        output.Flush(true);
                    }
                    VerifyArchive(temporaryPath, sources.ToDictionary(f => f.Entry, f => f.Hash), true);
                    File.Move(temporaryPath, archivePath);
                }
                finally
                {
                    // Removes the temp file on failure; after a successful move it no longer
                    // exists.
                    if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
                }
            }
            VerifyArchive(archivePath, sources.ToDictionary(f => f.Entry, f => f.Hash), false);
        }
        finally
        {
            foreach (var source in sources) source.Stream.Dispose();
        }
        // Each file is hashed again once the streams are released; a changed file throws, which
        // keeps that file and those after it.
        foreach (var source in sources)
        {
            ct.ThrowIfCancellationRequested();
            CommunityRuntimeLease.CheckPath(source.FullPath);
            using (var stream = new FileStream(source.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (Convert.ToHexString(SHA256.HashData(stream)) != source.Hash)
                    throw new IOException("迁移目录在备份后发生变化，已保留原文件。");
            }
            File.Delete(source.FullPath);
        }
        RemoveEmptyDirectories(pending);
    }

    /// <summary>
    /// With exact, the entry set must equal the expected set. Otherwise extra entries are allowed,
    /// but every expected name must be present with a matching hash. Duplicate names throw in both
    /// modes.
    /// </summary>
    private static void VerifyArchive(string path, Dictionary<string, string> expected, bool exact)
    {
        CommunityRuntimeLease.CheckPath(path);
        using var archive = ZipFile.OpenRead(path);
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entry in archive.Entries)
        {
            if (!names.Add(entry.FullName))
                throw new InvalidDataException("迁移备份包含重复文件。");
            using var stream = entry.Open();
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            if (expected.TryGetValue(entry.FullName, out var source) && source != hash)
                throw new InvalidDataException("迁移备份内容校验失败，已保留原文件。");
        }
        if (expected.Keys.Any(name => !names.Contains(name)) || exact && names.Count != expected.Count)
            throw new InvalidDataException("迁移备份文件集合不完整，已保留原文件。");
    }

    /// <summary>
    /// Removes children first, and the non-recursive delete throws if any file is still present.
    /// </summary>
    private static void RemoveEmptyDirectories(string directory)
    {
        CommunityRuntimeLease.CheckPath(directory);
        foreach (var child in Directory.EnumerateDirectories(directory))
            RemoveEmptyDirectories(child);
        Directory.Delete(directory, false);
    }
}
