// Stand-in for the game's engine, not the real one: only the members UriStorage calls, plus making
// it ready. Its cloud is the in-memory one of SkyFrost.Base.cs.
using FrooxEngine.Store;
using SkyFrost.Base;

namespace FrooxEngine;

/// <summary>
/// The engine a plugin runs in.
/// </summary>
public sealed class Engine
{
    /// <summary>
    /// Creates an engine that isn't ready yet, with nobody logged in.
    /// </summary>
    public Engine()
    {
        RecordManager = new RecordManager(this);
        AssetManager = new AssetManager(LocalDB);
    }

    /// <summary>
    /// The running engine, if any.
    /// </summary>
    public static Engine? Current { get; set; }

    /// <summary>
    /// Has the engine finished starting up?
    /// </summary>
    public bool IsReady { get; private set; }

    /// <summary>
    /// Raised when the engine has finished starting up.
    /// </summary>
    public event Action? OnReady;

    /// <summary>
    /// The cloud the engine talks to.
    /// </summary>
    public Cloud Cloud { get; } = new();

    /// <summary>
    /// The engine's local database.
    /// </summary>
    public LocalDB LocalDB { get; } = new();

    /// <summary>
    /// Saves and fetches records.
    /// </summary>
    public RecordManager RecordManager { get; }

    /// <summary>
    /// Finds the files of assets.
    /// </summary>
    public AssetManager AssetManager { get; }

    /// <summary>
    /// Finishes starting up.
    /// </summary>
    public void MakeReady()
    {
        IsReady = true;
        OnReady?.Invoke();
    }
}

/// <summary>
/// The user's own space of the engine.
/// </summary>
public static class Userspace
{
    /// <summary>
    /// Is a user being logged in automatically? <see langword="null"/> before that is known.
    /// </summary>
    public static bool? AutoLoginInProgress { get; set; }
}

/// <summary>
/// Finds the files of assets.
/// </summary>
public sealed class AssetManager
{
    private readonly LocalDB _localDB;

    internal AssetManager(LocalDB localDB) => _localDB = localDB;

    /// <summary>
    /// The local file of an imported asset.
    /// </summary>
    public Task<string> GatherAssetFile(Uri assetUri) => Task.FromResult(_localDB.GetAssetPath(assetUri));
}

/// <summary>
/// Saves, fetches, changes and deletes the cloud's records, remembering them in the local database.
/// </summary>
public sealed class RecordManager
{
    private readonly Engine _engine;

    internal RecordManager(Engine engine) => _engine = engine;

    /// <summary>
    /// How a save ended.
    /// </summary>
    /// <param name="Saved">Was the record stored?</param>
    public sealed record RecordSaveResult(bool Saved);

    /// <summary>
    /// Stores the record, replacing the one of the same id.
    /// </summary>
    public Task<RecordSaveResult> SaveRecord(Record record)
    {
        _engine.LocalDB.Remember(_engine.Cloud.Records.Store(record));
        return Task.FromResult(new RecordSaveResult(true));
    }

    /// <summary>
    /// Deletes the record.
    /// </summary>
    public void DeleteRecord(Record record)
    {
        _engine.Cloud.Records.Remove(record);
        _engine.LocalDB.Forget(record);
    }

    /// <summary>
    /// Fetches a record from the cloud.
    /// </summary>
    public Task<CloudResult<Record>> FetchRecord(string ownerId, string recordId)
    {
        var fetched = _engine.Cloud.Records.Fetch(ownerId, recordId);

        if (fetched.Entity is { } record)
            _engine.LocalDB.Remember(record);

        return Task.FromResult(fetched);
    }

    /// <summary>
    /// Changes the record of an id address, storing it when <paramref name="change"/> returns true.
    /// </summary>
    public async Task ModifyRecord(Uri recordUri, Func<Record, bool> change)
    {
        var fetched = await _engine.Cloud.Records.GetRecord<Record>(recordUri).ConfigureAwait(false);

        if (fetched.Entity is { } record && change(record))
            await SaveRecord(record).ConfigureAwait(false);
    }
}

/// <summary>
/// A directory of records: an owner's root, a directory record, or a link to one.
/// </summary>
public sealed class RecordDirectory
{
    private const string DirectoryRecordType = "directory";
    private const string LinkRecordType = "link";

    /// <summary>
    /// How much of the directory is loaded.
    /// </summary>
    public enum LoadState
    {
        /// <summary>
        /// Nothing has been loaded yet.
        /// </summary>
        NotLoaded,

        /// <summary>
        /// The directory's records are loaded from the cloud.
        /// </summary>
        FullyLoaded,
    }

    /// <summary>
    /// The directory at the given path of an owner's records; "" is the owner's root.
    /// </summary>
    public RecordDirectory(string ownerId, string path, Engine engine)
    {
        OwnerId = ownerId;
        Path = path;
        Engine = engine;
    }

    /// <summary>
    /// The directory of a directory or link record.
    /// </summary>
    /// <param name="record">The directory or link record.</param>
    /// <param name="parent">The directory it's listed in, if known; nothing here needs it.</param>
    /// <param name="engine">The engine to reach the cloud through.</param>
    public RecordDirectory(Record record, RecordDirectory? parent, Engine engine)
        : this(record.OwnerId, JoinPath(record.Path, record.Name), engine)
    {
        EntryRecord = record;

        if (!IsLink)
            DirectoryRecord = record;
    }

    /// <summary>
    /// How much of the directory is loaded.
    /// </summary>
    public LoadState CurrentLoadState { get; private set; }

    /// <summary>
    /// The engine the directory is reached through.
    /// </summary>
    public Engine Engine { get; }

    /// <summary>
    /// Who owns the directory's records.
    /// </summary>
    public string OwnerId { get; private set; }

    /// <summary>
    /// Where the directory stands, such as "Inventory\Plugin".
    /// </summary>
    public string Path { get; }

    /// <summary>
    /// The record the directory was reached by: its directory record, or the link to it.
    /// </summary>
    public Record? EntryRecord { get; private set; }

    /// <summary>
    /// The directory's own record; none at an owner's root or where there's no directory.
    /// </summary>
    public Record? DirectoryRecord { get; private set; }

    /// <summary>
    /// Was the directory reached by a link?
    /// </summary>
    public bool IsLink => EntryRecord?.RecordType == LinkRecordType;

    /// <summary>
    /// The directory's name.
    /// </summary>
    public string Name => EntryRecord?.Name ?? Path[(Path.LastIndexOf('\\') + 1)..];

    /// <summary>
    /// The path the directory's own records are stored under.
    /// </summary>
    public string ChildRecordPath => DirectoryRecord is { } directory ? JoinPath(directory.Path, directory.Name) : Path;

    /// <summary>
    /// Can the logged-in user write to the directory? Only to records of their own.
    /// </summary>
    public bool CanWrite => Engine.Cloud.Session.CurrentSession?.UserId == OwnerId;

    /// <summary>
    /// The records in the directory that aren't directories or links.
    /// </summary>
    public IReadOnlyList<Record> Records => [.. GetChildren().Where(record => !IsDirectory(record))];

    /// <summary>
    /// The directories in the directory, and those its links point at.
    /// </summary>
    public IReadOnlyList<RecordDirectory> Subdirectories
        => [.. GetChildren().Where(IsDirectory).Select(record => new RecordDirectory(record, this, Engine))];

    /// <summary>
    /// Loads the directory: finds its record, and where that's a link, the directory it points at.
    /// </summary>
    public async Task EnsureFullyLoaded()
    {
        if (EntryRecord is null && Path.Length > 0)
        {
            var parentPath = Path[..Math.Max(0, Path.LastIndexOf('\\'))];
            EntryRecord = Engine.Cloud.Records.All.FirstOrDefault(record =>
                record.OwnerId == OwnerId && record.Path == parentPath && record.Name == Name && IsDirectory(record));
        }

        DirectoryRecord = IsLink
            ? (await Engine.Cloud.Records.GetRecord<Record>(
                new Uri(EntryRecord!.AssetURI ?? string.Empty, UriKind.RelativeOrAbsolute)).ConfigureAwait(false)).Entity
            : EntryRecord;
        OwnerId = DirectoryRecord?.OwnerId ?? OwnerId;
        CurrentLoadState = LoadState.FullyLoaded;
    }

    /// <summary>
    /// Stores a record in the directory, unless it's stored already.
    /// </summary>
    public bool TryAddRecord(Record record) => Engine.Cloud.Records.TryAdd(record);

    /// <summary>
    /// The subdirectory of the given name, if any.
    /// </summary>
    public RecordDirectory? GetSubdirectory(string name, bool ignoreCase)
        => Subdirectories.FirstOrDefault(subdirectory => string.Equals(
            subdirectory.Name, name, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal));

    /// <summary>
    /// Stores a new directory record in the directory.
    /// </summary>
    public RecordDirectory AddSubdirectory(string name, bool isPublic)
    {
        var record = Engine.Cloud.Records.Store(new Record
        {
            OwnerId = OwnerId,
            RecordId = RecordHelper.GenerateRecordID(),
            Name = name,
            RecordType = DirectoryRecordType,
            Path = ChildRecordPath,
            IsPublic = isPublic,
        });

        return new RecordDirectory(record, this, Engine);
    }

    private IEnumerable<Record> GetChildren()
    {
        var childRecordPath = ChildRecordPath;
        return Engine.Cloud.Records.All.Where(record => record.OwnerId == OwnerId && record.Path == childRecordPath);
    }

    private static bool IsDirectory(Record record) => record.RecordType is DirectoryRecordType or LinkRecordType;

    private static string JoinPath(string path, string name) => path.Length == 0 ? name : $"{path}\\{name}";
}
