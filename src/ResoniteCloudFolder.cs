using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Elements.Assets;
using FrooxEngine;
using FrooxEngine.Store;
using MonkeyLoader.Logging;
using SkyFrost.Base;

namespace UriStorage;

/// <summary>
/// Record storage sitting on a directory record of the Resonite cloud.
/// </summary>
public sealed class ResoniteCloudFolder : IStoredFolder
{
    private const string DirectoryRecordType = "directory";
    private const string LinkRecordType = "link";
    private const string FileRecordType = "file";

    private readonly Func<Engine> _engineAccessor;
    private readonly Logger? _logger;

    /// <summary>
    /// A directory that was already resolved, if any.
    /// </summary>
    private readonly RecordDirectory? _loaded;

    internal ResoniteCloudFolder(Uri location, Func<Engine> engineAccessor, Logger? logger = null)
    {
        Location = location;
        _engineAccessor = engineAccessor;
        _logger = logger;
    }

    internal ResoniteCloudFolder(
        Uri location, Func<Engine> engineAccessor, RecordDirectory directory, Logger? logger = null)
        : this(location, engineAccessor, logger)
        => _loaded = directory;

    internal Uri Location { get; }

    private Engine Engine
        => _engineAccessor() ?? throw new InvalidOperationException(
            "Resonite storage needs the engine to be running.");

    /// <summary>
    /// Waits for the engine to be ready and the cloud to be logged in or logging in.
    /// Subscribes to <see cref="Engine.OnReady"/> and to <see cref="SessionManager.SessionChanged"/>
    /// rather than polling.
    /// </summary>
    private async Task<Engine> GetReadyEngineAsync(CancellationToken cancellationToken)
    {
        var engine = Engine;
        var cloud = engine.Cloud;

        if (IsReady(engine))
            return engine;

        _logger?.Info(() => "Waiting for the engine and cloud to be ready before using record storage.");

        // Continuations run asynchronously so the awaiting code doesn't resume inline on the
        // thread raising OnReady or SessionChanged, inside the engine's event dispatch.
        var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        // A session change, such as a logout, completes the wait only when the engine is ready too.
        void TryCompleteFromSession(UserSession session) => TryComplete();

        void TryComplete()
        {
            if (IsReady(engine))
                ready.TrySetResult(true);
        }

        // Handlers are registered before the second check below, so a change in between is seen by
        // the check or by the handler.
        engine.OnReady += TryComplete;
        var session = cloud?.Session;
        if (session != null)
            session.SessionChanged += TryCompleteFromSession;

        try
        {
            // Check again now, since the session could've been established
            // between the check above and registering the handler.
            TryComplete();
            // On cancellation WaitAsync throws OperationCanceledException; the finally block still
            // removes both handlers.
            await ready.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            engine.OnReady -= TryComplete;
            // The session is read again here, so the handler is removed from whichever session is
            // current at this point.
            var currentSession = cloud?.Session;
            if (currentSession != null)
                currentSession.SessionChanged -= TryCompleteFromSession;
        }

        return engine;
    }

    private static bool IsReady(Engine engine)
    {
        if (!engine.IsReady || engine.Cloud == null)
            return false;

        // A login still in progress counts as ready, so callers may proceed before a session
        // exists.
        return engine.Cloud.Session?.CurrentSession != null || IsLoggingIn(engine);
    }

    private static bool IsLoggingIn(Engine engine)
        => Userspace.AutoLoginInProgress ?? false;

    /// <inheritdoc />
    public async Task<IReadOnlyList<IStorageEntry>> ListAsync(CancellationToken cancellationToken = default)
    {
        var directory = await GetDirectoryAsync(cancellationToken).ConfigureAwait(false);

        // A directory served from the local cache alone may be missing cloud records, so listing
        // insists on a full load and throws rather than return a partial list.
        if (directory.CurrentLoadState != RecordDirectory.LoadState.FullyLoaded)
        {
            _logger?.Info(() =>
                $"The record directory at {Location} only has its local cache loaded " +
                $"({directory.CurrentLoadState}); loading it from the cloud.");

            if (!await ReloadDirectoryAsync(directory, cancellationToken).ConfigureAwait(false))
            {
                throw new IOException(
                    $"The record directory at {Location} couldn't be loaded from the " +
                    $"cloud, so only its {directory.CurrentLoadState} contents are known.");
            }
        }

        // Files and folders without a name, or with a name StorageFileName rejects, are dropped.
        // Ordinal sorting keeps the order the same on every machine and culture.
        IStorageEntry[] entries = directory.Records
            .Where(record => IsFile(record) && !string.IsNullOrEmpty(record.Name))
            .Select(record => (IStorageEntry)new Entry(record, StorageEntryKind.File))
            .Concat(directory.Subdirectories
                .Where(subdirectory => !string.IsNullOrEmpty(subdirectory.Name))
                .Select(subdirectory => new Entry(subdirectory, StorageEntryKind.Folder)))
            .Where(entry => StorageFileName.IsValid(entry.Name))
            .OrderBy(entry => entry.Name, StringComparer.Ordinal)
            .ToArray();

        // Otherwise a folder whose records have no usable name just looks empty.
        if (entries.Length == 0)
        {
            // The warning fires only when everything present was filtered out, not when the folder
            // is truly empty.
            var totalEntries = directory.Records.Count + directory.Subdirectories.Count;
            if (totalEntries > 0)
            {
                _logger?.Warn(() =>
                    $"{Location} holds {directory.Records.Count} record(s) and " +
                    $"{directory.Subdirectories.Count} subfolder(s), but none have a " +
                    $"usable name: " +
                    FormatUnnamed(
                        directory.Records.Select(record => record.Name)
                        .Concat(directory.Subdirectories.Select(subdirectory => subdirectory.Name))));
            }
        }

        return entries;
    }

    /// <inheritdoc />
    public IStoredFile OpenFile(IStorageEntry entry)
    {
        // The type and kind are checked before the casts below, so a foreign entry or a wrong kind
        // throws ArgumentException instead of InvalidCastException.
        Own(entry, StorageEntryKind.File);

        return new ResoniteCloudFile(((Entry)entry).Record!, this);
    }

    /// <inheritdoc />
    public IStoredFolder OpenFolder(IStorageEntry entry)
    {
        Own(entry, StorageEntryKind.Folder);

        var directory = ((Entry)entry).Directory!;

        // The child folder gets the directory it was listed from, so opening it needs no further
        // lookup.
        return new ResoniteCloudFolder(DirectoryUrl(directory), _engineAccessor, directory, _logger);
    }

    /// <inheritdoc />
    public async Task<IStoredFile> CreateFileAsync(
        string name, string content, CancellationToken cancellationToken = default)
    {
        StorageFileName.Validate(name);

        var engine = await GetReadyEngineAsync(cancellationToken).ConfigureAwait(false);
        var directory = await GetDirectoryAsync(cancellationToken).ConfigureAwait(false);

        // The asset has to exist before a record referring to it can be saved.
        var assetUri = await ImportAssetAsync(engine, content, cancellationToken).ConfigureAwait(false);

        // The record is built and added on the thread pool because EnsureFullyLoaded is waited on
        // synchronously.
        var record = await Task.Run(() =>
        {
            var newRecord = new Record
            {
                OwnerId = directory.OwnerId,
                RecordId = RecordHelper.GenerateRecordID(),
                Name = name,
                RecordType = GetRecordType(name),
                AssetURI = assetUri.ToString(),
                Path = directory.ChildRecordPath
            };

            // The new record inherits the permissions of its folder.
            if (directory.DirectoryRecord != null)
                RecordHelper.InheritPermissions(newRecord, directory.DirectoryRecord);

            directory.TryAddRecord(newRecord);

            directory.EnsureFullyLoaded().GetAwaiter().GetResult();

            return newRecord;
        }, cancellationToken).ConfigureAwait(false);

        // The save isn't awaited: the file is returned before the record reaches the cloud, and a
        // failed save is only logged.
        engine.RecordManager.SaveRecord(record).ContinueWith(task =>
            _logger?.Warn(() => $"Saving the record for \"{record.Name}\" to {Location} failed:\n" + task.Exception),
            TaskContinuationOptions.OnlyOnFaulted);

        return new ResoniteCloudFile(record, this);
    }

    /// <summary>
    /// The record type to store a file under: the asset class identified from its name,
    /// or a plain file when there's none.
    /// </summary>
    private static string GetRecordType(string fileName)
    {
        var assetClass = AssetHelper.IdentifyClass(fileName, true);

        // Names with no recognised asset class are stored as "file"; otherwise the enum name is
        // lowercased, so AssetClass.Text gives "text".
        return assetClass == AssetClass.Unknown
            ? FileRecordType
            : assetClass.ToString().ToLowerInvariant();
    }

    /// <inheritdoc />
    public async Task<IStoredFolder> CreateFolderAsync(
        string name, CancellationToken cancellationToken = default)
    {
        StorageFileName.Validate(name);

        var directory = await GetDirectoryAsync(cancellationToken).ConfigureAwait(false);

        var subdirectory = await Task.Run(() =>
        {
            // An existing subdirectory of that name is reused, so creating the same folder twice
            // returns the same directory.
            var created = directory.GetSubdirectory(name, false)
                ?? directory.AddSubdirectory(name, false);

            created.EnsureFullyLoaded().GetAwaiter().GetResult();

            return created;
        }, cancellationToken).ConfigureAwait(false);

        return new ResoniteCloudFolder(DirectoryUrl(subdirectory), _engineAccessor, subdirectory, _logger);
    }

    /// <inheritdoc />
    public async Task<bool> FileExistsAsync(string name, CancellationToken cancellationToken = default)
    {
        StorageFileName.Validate(name);

        var directory = await GetDirectoryAsync(cancellationToken).ConfigureAwait(false);

        // Only file records count; a folder of the same name gives false.
        return directory.Records.Any(record => IsFile(record) && record.Name == name);
    }

    /// <inheritdoc />
    public async Task EnsureExistsAsync(CancellationToken cancellationToken = default)
    {
        var engine = await GetReadyEngineAsync(cancellationToken).ConfigureAwait(false);

        // EnsureDirectoryExists blocks on cloud calls, so it runs on the thread pool.
        await Task.Run(() => EnsureDirectoryExists(engine), cancellationToken).ConfigureAwait(false);
    }

    #region directory handling

    /// <summary>
    /// Directory and link records are folders; every other record is a file.
    /// </summary>
    private static bool IsFile(Record record)
        => record.RecordType is not (DirectoryRecordType or LinkRecordType);

    internal async Task<RecordDirectory> GetDirectoryAsync(CancellationToken cancellationToken)
    {
        // A folder opened from a loaded directory reuses it and never waits for the engine here.
        if (_loaded is not null)
            return _loaded;

        var engine = await GetReadyEngineAsync(cancellationToken).ConfigureAwait(false);

        // ResolveDirectory blocks on cloud calls, so it runs on the thread pool. A null result
        // becomes an IOException.
        return await Task.Run(() => ResolveDirectory(engine)
            ?? throw new IOException(
                $"The record directory at {Location} doesn't exist."), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Loads <paramref name="directory"/> from the cloud and reports whether it
    /// ended up fully loaded.
    /// </summary>
    private async Task<bool> ReloadDirectoryAsync(RecordDirectory directory, CancellationToken cancellationToken)
    {
        await GetReadyEngineAsync(cancellationToken).ConfigureAwait(false);

        await Task.Run(async () =>
        {
            await directory.EnsureFullyLoaded().ConfigureAwait(false);

            _logger?.Debug(() =>
                $"Loading {Location} from the cloud left it {directory.CurrentLoadState}.");
        }, cancellationToken).ConfigureAwait(false);

        return directory.CurrentLoadState == RecordDirectory.LoadState.FullyLoaded;
    }

    /// <summary>
    /// Deletes a record.
    /// </summary>
    internal void DeleteRecord(Record record)
        => Engine.RecordManager.DeleteRecord(record);

    #endregion directory handling

    #region record handling

    /// <summary>
    /// Uploads <paramref name="content"/> as an asset and returns the URI to refer to it by.
    /// </summary>
    private static async Task<Uri> ImportAssetAsync(
        Engine engine, string content, CancellationToken cancellationToken)
    {
        // The content goes through a temporary file because the local database imports assets from
        // disk.
        var tempPath = engine.LocalDB.GetTempFilePath("json");
        await File.WriteAllTextAsync(tempPath, content, cancellationToken).ConfigureAwait(false);

        try
        {
            // With ImportLocation.Move the database takes the file on success, so the temporary
            // file is deleted only when the import throws.
            return await engine.LocalDB
                .ImportLocalAssetAsync(tempPath, LocalDB.ImportLocation.Move)
                .ConfigureAwait(false);
        }
        catch
        {
            File.Delete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Replaces the content of an already existing record.
    /// </summary>
    internal async Task WriteRecordAsync(Record record, string content, CancellationToken cancellationToken)
    {
        var engine = await GetReadyEngineAsync(cancellationToken).ConfigureAwait(false);
        // The new asset is imported before the record is changed, so the record never points at an
        // asset that doesn't exist.
        var assetUri = await ImportAssetAsync(engine, content, cancellationToken).ConfigureAwait(false);

        await Task.Run(async () =>
        {
            await engine.RecordManager
                .ModifyRecord(record.GetUrl(engine.Cloud.Platform), current =>
                {
                    current.AssetURI = assetUri.ToString();
                    // Returning true tells ModifyRecord the record was changed and should be
                    // saved.
                    return true;
                })
                .ConfigureAwait(false);

            // The in-memory record is updated too, so later reads through it fetch the new asset.
            record.AssetURI = assetUri.ToString();
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Retrieves the content of a record.
    /// </summary>
    internal async Task<string> ReadRecordAsync(Record record, CancellationToken cancellationToken)
    {
        // A record without an asset URI throws before waiting for the engine.
        if (string.IsNullOrEmpty(record.AssetURI))
            throw new IOException($"The record for \"{record.Name}\" has no asset.");

        var engine = await GetReadyEngineAsync(cancellationToken).ConfigureAwait(false);
        // The stored asset URI must be absolute; anything else makes the Uri constructor throw.
        var assetUri = new Uri(record.AssetURI);

        var filePath = await engine.AssetManager.GatherAssetFile(assetUri).ConfigureAwait(false);

        return await File.ReadAllTextAsync(filePath, cancellationToken).ConfigureAwait(false);
    }

    #endregion record handling

    #region resolution

    /// <summary>
    /// Resolves <see cref="Location"/> to a loaded directory, or <see langword="null"/> when
    /// there's no directory record there yet.
    /// </summary>
    private RecordDirectory? ResolveDirectory(Engine engine)
    {
        // An id URI always resolves by id and never returns null. A missing or non-directory
        // record throws.
        if (engine.Cloud!.Records.ExtractRecordID(Location, out var ownerId, out var recordId))
            return ResolveDirectoryById(engine, ownerId, recordId);

        // A path whose last element is a GUID names a record by its id.
        if (engine.Cloud.Records.ExtractRecordPath(
                Location, out var pathOwnerId, out var targetPath))
        {
            var pathElements = SplitPath(targetPath);

            // Such a path goes through the id lookup, which throws when the record is missing
            // instead of returning null.
            if (pathElements.Length > 0 && Guid.TryParse(pathElements[^1], out _))
                return ResolveDirectoryById(engine, pathOwnerId, pathElements[^1]);

            return LoadDirectory(engine, pathOwnerId, targetPath);
        }

        // Anything that is neither an id nor a path URI is fetched as a record and loaded as a
        // directory without checking its type.
        var located = engine.Cloud.Records.GetRecord<Record>(Location)
            .GetAwaiter().GetResult();

        if (located.IsOK && located.Entity != null)
            return LoadDirectory(engine, located.Entity);

        throw new IOException($"{Location} isn't a record URI: {located.State} {located.Content}");
    }

    /// <summary>
    /// Loads the directory at <paramref name="path"/>, or returns <see langword="null"/> when
    /// there's neither a directory record nor a link there.
    /// </summary>
    private static RecordDirectory? LoadDirectory(Engine engine, string ownerId, string path)
    {
        var directory = new RecordDirectory(ownerId, path, engine);
        directory.EnsureFullyLoaded().GetAwaiter().GetResult();

        // A path with neither a directory record nor a link yields null, which callers treat as
        // "doesn't exist yet" rather than as an error.
        return directory.DirectoryRecord is null && !directory.IsLink ? null : directory;
    }

    private static RecordDirectory LoadDirectory(Engine engine, Record record)
    {
        var directory = new RecordDirectory(record, null, engine);
        directory.EnsureFullyLoaded().GetAwaiter().GetResult();

        return directory;
    }

    /// <summary>
    /// Loads a directory by its record id. A record from the local database is preferred
    /// over fetching it from the cloud.
    /// </summary>
    private static RecordDirectory ResolveDirectoryById(
        Engine engine, string ownerId, string recordId)
    {
        // Blocks on the local database first, and only on a miss asks the cloud. A failed cloud
        // fetch throws with its state.
        var record = engine.LocalDB.TryFetchRecordAsync(ownerId, recordId).GetAwaiter().GetResult();

        if (record is null)
        {
            var fetched = engine.RecordManager.FetchRecord(ownerId, recordId)
                .GetAwaiter().GetResult();

            if (!fetched.IsOK || fetched.Entity is null)
            {
                throw new IOException(
                    $"Failed to fetch the record {ownerId}:{recordId}: {fetched.State}.");
            }

            record = fetched.Entity;
        }

        // Link records are accepted here as directories, matching IsFile.
        if (record.RecordType is not (DirectoryRecordType or LinkRecordType))
        {
            throw new IOException(
                $"{ownerId}:{recordId} is a \"{record.RecordType}\" record, not a directory.");
        }

        return LoadDirectory(engine, record);
    }

    /// <summary>
    /// Creates the directory record at <see cref="Location"/> as well as any missing parent
    /// folders. Nothing to create when there's a record there already.
    /// </summary>
    private void EnsureDirectoryExists(Engine engine)
    {
        if (ResolveDirectory(engine) is { } existing)
        {
            // An existing directory only passes when it is writable, so this also acts as a
            // permission check.
            if (!existing.CanWrite)
                throw new InvalidOperationException($"Not allowed to write to the record directory at {Location}.");

            return;
        }

        // A record id can't name something that isn't there yet, so only path URIs can be created.
        if (engine.Cloud!.Records.ExtractRecordID(Location, out _, out _))
        {
            throw new IOException($"{Location} is a record id, so a missing directory can't be created.");
        }

        if (!engine.Cloud.Records.ExtractRecordPath(Location, out var ownerId, out var path))
            throw new IOException($"{Location} isn't a record URI.");

        var pathElements = SplitPath(path);

        if (pathElements.Length > 0 && Guid.TryParse(pathElements[^1], out _))
        {
            throw new IOException($"{Location} is a record id, so a missing directory can't be created.");
        }

        // A path with no elements names the owner itself, which has no directory record to create.
        if (pathElements.Length == 0)
            throw new IOException($"\"{Location}\" is a record owner, not a directory.");

        // The owner's root, with an empty path, is loaded to check write permission before
        // anything is added.
        var root = new RecordDirectory(ownerId, string.Empty, engine);
        root.EnsureFullyLoaded().GetAwaiter().GetResult();

        if (!root.CanWrite)
            throw new InvalidOperationException($"Not allowed to write to the records of \"{ownerId}\".");

        var currentPath = string.Empty;

        // Each level is created only when loading it yields nothing, so running this again over an
        // existing path creates nothing. A missing parent is reported rather than skipped.
        foreach (var element in pathElements)
        {
            // Elements are joined with a backslash whichever separator the location used, because
            // SplitPath accepts both '\' and '/'.
            currentPath = currentPath.Length == 0 ? element : $"{currentPath}\\{element}";

            // parentPath is the accumulated path minus the last element and its separator. For
            // currentPath "Tools\Examples" with element "Examples", the length is 14 - 8 - 1 = 5,
            // giving "Tools". For the first element "Tools", 5 - 5 - 1 = -1 is clamped to 0,
            // giving "", which is the owner's root.
            var parentPath = currentPath[..Math.Max(0, currentPath.Length - element.Length - 1)];

            var existingChild = LoadDirectory(engine, ownerId, currentPath);

            if (existingChild is null)
            {
                // The owner's root has no directory record, so LoadDirectory gives null for it; the
                // root loaded above is the parent of the first element.
                var parent = (parentPath.Length == 0 ? root : LoadDirectory(engine, ownerId, parentPath))
                    ?? throw new IOException($"The record directory {parentPath} under {ownerId} doesn't exist.");

                parent.AddSubdirectory(element, false);

                existingChild = LoadDirectory(engine, ownerId, currentPath)
                    ?? throw new IOException($"The directory {currentPath} wasn't created under {ownerId}.");
            }
        }
    }

    /// <summary>
    /// The URL of the directory's entry record.
    /// </summary>
    private static Uri DirectoryUrl(RecordDirectory directory)
        => directory.EntryRecord.GetUrl(directory.Engine.Cloud!.Platform);

    #endregion resolution

    #region small helpers

    /// <summary>
    /// Ensures an entry came from a folder like this one and is of the expected kind.
    /// </summary>
    private static void Own(IStorageEntry entry, StorageEntryKind expected)
    {
        if (entry is not Entry owned)
            throw new ArgumentException(
                $"\"{entry.Name}\" doesn't belong to a record folder.", nameof(entry));

        if (owned.Kind != expected)
            throw new ArgumentException(
                $"\"{entry.Name}\" is a {owned.Kind}, not a {expected}.", nameof(entry));
    }

    private static string FormatUnnamed(IEnumerable<string?> names)
        => string.Join(", ", names.Select(name =>
            string.IsNullOrEmpty(name) ? "<empty>" : $"\"{name}\""));

    /// <summary>
    /// Splits a record path like "Tools\Examples" into its elements.
    /// </summary>
    private static string[] SplitPath(string path)
        => path.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);

    #endregion small helpers

    private sealed class Entry : IStorageEntry
    {
        public Entry(Record record, StorageEntryKind kind)
        {
            Record = record;
            Kind = kind;
            Name = record.Name;
            LastModified = AsOffset(record.LastModificationTime);
            Created = record.CreationTime is { } creationTime ? AsOffset(creationTime) : null;
        }

        /// <summary>
        /// A directory without an entry record has no timestamps.
        /// </summary>
        public Entry(RecordDirectory directory, StorageEntryKind kind)
        {
            Directory = directory;
            Kind = kind;
            Name = directory.Name;

            var entryRecord = directory.EntryRecord;

            LastModified = entryRecord is not null ? AsOffset(entryRecord.LastModificationTime) : null;
            Created = entryRecord?.CreationTime is { } creationTime ? AsOffset(creationTime) : null;
        }

        public string Name { get; }

        public StorageEntryKind Kind { get; }

        public DateTimeOffset? LastModified { get; }

        public DateTimeOffset? Created { get; }

        public Record? Record { get; }

        public RecordDirectory? Directory { get; }

        /// <summary>
        /// Times of unspecified kind are taken as UTC rather than local time, so they aren't
        /// shifted by the machine's offset.
        /// </summary>
        private static DateTimeOffset AsOffset(DateTime value)
            => value.Kind switch
            {
                DateTimeKind.Utc => new DateTimeOffset(value),
                DateTimeKind.Local => new DateTimeOffset(value.ToUniversalTime()),
                _ => new DateTimeOffset(DateTime.SpecifyKind(value, DateTimeKind.Utc))
            };
    }
}
