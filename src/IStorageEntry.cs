namespace UriStorage;

/// <summary>
/// An entry inside a stored folder — either a file or another folder.
/// </summary>
public interface IStorageEntry
{
    /// <summary>
    /// The entry's name, without its path.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// What the entry is.
    /// </summary>
    StorageEntryKind Kind { get; }

    /// <summary>
    /// When the entry was last modified, if known.
    /// </summary>
    DateTimeOffset? LastModified { get; }

    /// <summary>
    /// When the entry was created, if known.
    /// </summary>
    DateTimeOffset? Created { get; }
}
