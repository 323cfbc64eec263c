// Stand-in for the game's cloud client, not the real one: only the members UriStorage calls, plus
// logging a user in. Its records are kept in memory and are lost when the process ends.
using System.Collections.Concurrent;
using System.Net;
using FrooxEngine.Store;

namespace SkyFrost.Base;

/// <summary>
/// The cloud an engine talks to: who is logged in, and the records of every owner.
/// </summary>
public sealed class Cloud
{
    /// <summary>
    /// Creates a cloud with no records and nobody logged in.
    /// </summary>
    public Cloud() => Session = new SessionManager(Records);

    /// <summary>
    /// Who is logged in.
    /// </summary>
    public SessionManager Session { get; }

    /// <summary>
    /// The records of every owner.
    /// </summary>
    public CloudRecords Records { get; } = new();

    /// <summary>
    /// What the records' addresses look like.
    /// </summary>
    public Platform Platform { get; } = new();
}

/// <summary>
/// What the records' addresses look like.
/// </summary>
public sealed class Platform
{
    /// <summary>
    /// The URI scheme of record addresses.
    /// </summary>
    public string RecordScheme => "resrec";
}

/// <summary>
/// A logged-in user.
/// </summary>
/// <param name="UserId">The user's id, which owns their records ("U-…").</param>
public sealed record UserSession(string UserId);

/// <summary>
/// Keeps track of who is logged in.
/// </summary>
public sealed class SessionManager
{
    private readonly CloudRecords _records;

    internal SessionManager(CloudRecords records) => _records = records;

    /// <summary>
    /// The logged-in user, if any.
    /// </summary>
    public UserSession? CurrentSession { get; private set; }

    /// <summary>
    /// Raised when a user logs in.
    /// </summary>
    public event Action<UserSession>? SessionChanged;

    /// <summary>
    /// Logs the given user in. Every user has an "Inventory" directory at the root of their records,
    /// so one is made for a user who has none yet.
    /// </summary>
    public void LogIn(string userId)
    {
        if (!_records.All.Any(record => record.OwnerId == userId && record.Path.Length == 0 && record.Name == "Inventory"))
        {
            _records.Store(new Record
            {
                OwnerId = userId,
                RecordId = RecordHelper.GenerateRecordID(),
                Name = "Inventory",
                RecordType = "directory",
            });
        }

        CurrentSession = new UserSession(userId);
        SessionChanged?.Invoke(CurrentSession);
    }
}

/// <summary>
/// The answer of a cloud call.
/// </summary>
public sealed class CloudResult<T>(HttpStatusCode state, T? entity, string content)
    where T : class
{
    /// <summary>
    /// Did the call succeed?
    /// </summary>
    public bool IsOK => State == HttpStatusCode.OK;

    /// <summary>
    /// What the call gave, when it succeeded.
    /// </summary>
    public T? Entity { get; } = entity;

    /// <summary>
    /// How the call ended.
    /// </summary>
    public HttpStatusCode State { get; } = state;

    /// <summary>
    /// What the cloud said about it.
    /// </summary>
    public string Content { get; } = content;
}

/// <summary>
/// The records of every owner, and how their addresses are read.
/// </summary>
public sealed class CloudRecords
{
    private readonly ConcurrentDictionary<(string OwnerId, string RecordId), Record> _records = new();

    /// <summary>
    /// Reads an id address, <c>resrec:///{ownerId}/{recordId}</c>.
    /// </summary>
    public bool ExtractRecordID(Uri uri, out string ownerId, out string recordId)
    {
        var elements = GetElements(uri);
        ownerId = elements.FirstOrDefault() ?? string.Empty;
        recordId = elements.Length == 2 ? elements[1] : string.Empty;

        return elements.Length == 2 && IsOwnerId(ownerId) && recordId.StartsWith("R-", StringComparison.Ordinal);
    }

    /// <summary>
    /// Reads a path address, <c>resrec:///{ownerId}/{a}/{b}</c>, giving the path "a\b".
    /// </summary>
    public bool ExtractRecordPath(Uri uri, out string ownerId, out string path)
    {
        var elements = GetElements(uri);
        ownerId = elements.FirstOrDefault() ?? string.Empty;
        path = string.Join('\\', elements.Skip(1));

        return IsOwnerId(ownerId);
    }

    /// <summary>
    /// Gets the record of an id address.
    /// </summary>
    public Task<CloudResult<T>> GetRecord<T>(Uri uri)
        where T : class
    {
        if (!ExtractRecordID(uri, out var ownerId, out var recordId))
        {
            return Task.FromResult(new CloudResult<T>(
                HttpStatusCode.BadRequest, null, $"{uri} isn't the address of a record id."));
        }

        var fetched = Fetch(ownerId, recordId);

        return Task.FromResult(new CloudResult<T>(fetched.State, fetched.Entity as T, fetched.Content));
    }

    /// <summary>
    /// Copies of all records stored now.
    /// </summary>
    internal IEnumerable<Record> All => _records.Values.Select(record => record.Copy());

    internal CloudResult<Record> Fetch(string ownerId, string recordId)
        => _records.TryGetValue((ownerId, recordId), out var record)
            ? new CloudResult<Record>(HttpStatusCode.OK, record.Copy(), string.Empty)
            : new CloudResult<Record>(HttpStatusCode.NotFound, null, $"There's no record {ownerId}:{recordId}.");

    /// <summary>
    /// Stores a copy of the record, replacing the one of the same id.
    /// </summary>
    internal Record Store(Record record)
    {
        var stored = Stamp(record);
        _records[(stored.OwnerId, stored.RecordId)] = stored;
        return stored.Copy();
    }

    /// <summary>
    /// Stores a copy of the record unless one of the same id is stored already.
    /// </summary>
    internal bool TryAdd(Record record) => _records.TryAdd((record.OwnerId, record.RecordId), Stamp(record));

    internal void Remove(Record record) => _records.TryRemove((record.OwnerId, record.RecordId), out _);

    private static Record Stamp(Record record)
    {
        var stamped = record.Copy();
        stamped.LastModificationTime = DateTime.UtcNow;
        stamped.CreationTime ??= stamped.LastModificationTime;
        return stamped;
    }

    private static bool IsOwnerId(string id) => id.StartsWith("U-", StringComparison.Ordinal) || id.StartsWith("G-", StringComparison.Ordinal);

    // A record address has no host; its path elements are the owner, then the record's path or id.
    private static string[] GetElements(Uri uri)
        => uri.IsAbsoluteUri && uri.Scheme == "resrec" && uri.Host.Length == 0
            ? [.. uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString)]
            : [];
}

/// <summary>
/// Helps to make records.
/// </summary>
public static class RecordHelper
{
    /// <summary>
    /// A new, unique record id.
    /// </summary>
    public static string GenerateRecordID() => "R-" + Guid.NewGuid();

    /// <summary>
    /// Gives a record the permissions of the directory it's stored in.
    /// </summary>
    public static void InheritPermissions(Record record, Record directoryRecord) => record.IsPublic = directoryRecord.IsPublic;
}
