namespace UriStorage;

/// <summary>
/// What a stored entry is.
/// </summary>
public enum StorageEntryKind
{
    /// <summary>
    /// A file, read and written as text.
    /// </summary>
    File,

    /// <summary>
    /// A folder, which can contain files and folders itself.
    /// </summary>
    Folder,
}
