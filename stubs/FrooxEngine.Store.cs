// Stand-in for the engine's record and local database types, not the real ones: only the members
// UriStorage calls. The database keeps its assets in a folder under the system's temporary folder.
using System.Collections.Concurrent;
using SkyFrost.Base;

namespace FrooxEngine.Store;

/// <summary>
/// A record of the cloud: a file, a directory, or a link to a directory.
/// </summary>
public sealed class Record
{
    /// <summary>
    /// Who owns the record ("U-…" for a user, "G-…" for a group).
    /// </summary>
    public string OwnerId { get; set; } = string.Empty;

    /// <summary>
    /// The record's id ("R-…"), unique for its owner.
    /// </summary>
    public string RecordId { get; set; } = string.Empty;

    /// <summary>
    /// The record's name inside its directory.
    /// </summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// What the record is: "directory", "link", or the kind of its asset.
    /// </summary>
    public string RecordType { get; set; } = string.Empty;

    /// <summary>
    /// The record's asset; for a link, the id address of the directory it points at.
    /// </summary>
    public string? AssetURI { get; set; }

    /// <summary>
    /// The path of the directory holding the record, such as "Inventory\Plugin"; "" at the root.
    /// </summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>
    /// Can anybody see the record?
    /// </summary>
    public bool IsPublic { get; set; }

    /// <summary>
    /// When the record was last stored.
    /// </summary>
    public DateTime LastModificationTime { get; set; }

    /// <summary>
    /// When the record was first stored, once it has been.
    /// </summary>
    public DateTime? CreationTime { get; set; }

    /// <summary>
    /// The record's id address.
    /// </summary>
    public Uri GetUrl(Platform platform) => new($"{platform.RecordScheme}:///{OwnerId}/{RecordId}");

    internal Record Copy() => (Record)MemberwiseClone();
}

/// <summary>
/// The engine's local database: the assets it imported, and the records its record manager saved or
/// fetched.
/// </summary>
public sealed class LocalDB
{
    /// <summary>
    /// What becomes of a file that is imported.
    /// </summary>
    public enum ImportLocation
    {
        /// <summary>
        /// The file is moved into the database.
        /// </summary>
        Move,
    }

    private readonly string _folder = Path.Combine(Path.GetTempPath(), "uristorage-localdb", Guid.NewGuid().ToString("N"));
    private readonly ConcurrentDictionary<(string OwnerId, string RecordId), Record> _records = new();

    /// <summary>
    /// A new path in the temporary folder, with the given extension.
    /// </summary>
    public string GetTempFilePath(string extension) => Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.{extension}");

    /// <summary>
    /// Takes a file into the database as an asset, and gives the URI the asset is known by.
    /// </summary>
    public Task<Uri> ImportLocalAssetAsync(string path, ImportLocation location)
    {
        var name = Guid.NewGuid().ToString("N") + Path.GetExtension(path);

        Directory.CreateDirectory(_folder);
        File.Move(path, Path.Combine(_folder, name));

        return Task.FromResult(new Uri($"local:///{name}"));
    }

    /// <summary>
    /// A record the database knows, or <see langword="null"/>.
    /// </summary>
    public Task<Record?> TryFetchRecordAsync(string ownerId, string recordId)
        => Task.FromResult(_records.TryGetValue((ownerId, recordId), out var record) ? record.Copy() : null);

    internal string GetAssetPath(Uri assetUri) => Path.Combine(_folder, Path.GetFileName(assetUri.AbsolutePath));

    internal void Remember(Record record) => _records[(record.OwnerId, record.RecordId)] = record.Copy();

    internal void Forget(Record record) => _records.TryRemove((record.OwnerId, record.RecordId), out _);
}
