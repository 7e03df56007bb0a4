/*
 * Presents a pack archive as a flat list of PackEntry records, each with a name, size, directory,
 * link and encrypted flags, and a deferred opener. .zip and .smzip files go through
 * System.IO.Compression. Other formats go through SharpCompress. Extract hands each file entry's
 * stream to a callback, either by opening entries one by one or, for solid and 7z archives, in one
 * sequential pass checked against the listing. PackItem and PackPlan are plain holders for results
 * built from these entries.
 */
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace SimFileLoader {
internal sealed class PackEntry {
    /// <summary>
    /// Open runs only when called and relies on the owning archive not yet being disposed.
    /// </summary>
    public string FullName; public long Length; public bool Directory, Link, Encrypted; public Func<Stream> Open;
}

internal sealed class PackArchive : IDisposable {
    private ZipArchive zip;
    private IArchive compressed;
    public bool Solid { get { return compressed != null && compressed.IsSolid; } }
    public readonly List<PackEntry> Entries = new List<PackEntry>();

    public PackArchive(Stream stream, string path) {
        // If listing fails, whatever was opened is disposed before the exception is rethrown.
        try {
            if (new[] { ".zip", ".smzip" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)) {
                // leaveOpen is true, so the caller keeps ownership of the stream.
                zip = new ZipArchive(stream, ZipArchiveMode.Read, true);
                // At most 20001 entries are listed, one past 20000, so an oversized archive still
                // shows more than 20000 entries. Link tests the Windows reparse-point bit 0x400,
                // or a Unix symlink mode in the upper 16 bits. For example, 0xA1FF0000 shifted
                // right by 16 gives 0xA1FF, and masking with 0xF000 gives 0xA000.
                foreach (var item in zip.Entries.Take(20001)) { Entries.Add(new PackEntry {
                    FullName = item.FullName, Length = item.Length, Directory = item.FullName.EndsWith("/"),
                    Link = (item.ExternalAttributes & 0x400) != 0 || (((item.ExternalAttributes >> 16) & 0xF000) == 0xA000),
                    Open = () => item.Open()
                }); }
            } else {
                compressed = SharpCompress.Archives.ArchiveFactory.OpenArchive(stream);
                foreach (var item in compressed.Entries.Take(20001)) { var attrib = item.Attrib ?? 0;
                    // Incomplete entries are flagged as encrypted, so both cases are treated
                    // alike.
                    Entries.Add(new PackEntry { FullName = item.Key, Length = item.Size, Directory = item.IsDirectory, Encrypted = item.IsEncrypted || !item.IsComplete,
                        Link = item.LinkTarget != null || (attrib & 0x400) != 0 || (attrib & 0xF000) == 0xA000 || (((attrib >> 16) & 0xF000) == 0xA000), Open = () => item.OpenEntryStream() }); }
            }
        } catch { Dispose(); throw; }
    }

    public void Extract(Action<PackEntry, Stream> consume, CancellationToken token) {
        // Zip archives and non-solid, non-7z archives use random access per entry; directory
        // entries are never passed on.
        if (compressed == null || (!Solid && compressed.Type != SharpCompress.Common.ArchiveType.SevenZip)) {
            foreach (var entry in Entries) { token.ThrowIfCancellationRequested(); if (entry.Directory) continue;
                using (var source = entry.Open()) consume(entry, source); }
            return;
        }
        // Solid archives and 7z use one sequential pass. Bind each decompressed entry to
        // its listed record by name and cardinality before accepting its bytes.
        using (var reader = compressed.ExtractAllEntries()) {
            // ToDictionary throws if two listed files share a name, so duplicates never reach the
            // sequential pass.
            var expected = Entries.Where(e => !e.Directory).ToDictionary(e => e.FullName);
            var seen = new HashSet<string>();
            while (reader.MoveToNextEntry()) {
                token.ThrowIfCancellationRequested();
                if (reader.Entry.IsDirectory) continue;
                // A streamed entry must be in the listing, not seen before, and of the listed
                // size.
                PackEntry entry; if (!expected.TryGetValue(reader.Entry.Key, out entry) || !seen.Add(entry.FullName) || reader.Entry.Size != entry.Length)
                    throw new InvalidDataException("Archive changed during extraction.");
                using (var source = reader.OpenEntryStream()) consume(entry, source);
            }
            // Every listed file must have been streamed exactly once.
            if (seen.Count != expected.Count) throw new InvalidDataException("Incomplete archive.");
        }
    }
    /// <summary>
    /// Only one of the two archive objects is ever set; the other stays null.
    /// </summary>
    public void Dispose() { if (zip != null) zip.Dispose(); if (compressed != null) compressed.Dispose(); }
}

internal sealed class PackItem { public PackEntry Entry; public string RelativePath; }

internal sealed class PackPlan {
    public string Group; public int Tracks; public long Bytes;
    /// <summary>
    /// Group names are matched without regard to case.
    /// </summary>
    public readonly Dictionary<string, int> Groups = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Skipped = new List<string>();
    public readonly List<PackItem> Items = new List<PackItem>();
    public LicenseReport License;
}
}
