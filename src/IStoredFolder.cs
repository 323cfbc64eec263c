namespace UriStorage;

/// <summary>
/// A folder a plugin stores its own data in. What lies behind one depends on its scheme — the local
/// disk, Resonite's cloud, and so on.
/// </summary>
public interface IStoredFolder
{
    /// <summary>
    /// Lists the files and folders directly inside this one.
    /// </summary>
    Task<IReadOnlyList<IStorageEntry>> ListAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a handle onto a file inside this folder. Doesn't touch the storage behind it — use
    /// <see cref="FileExistsAsync"/> to check whether the file actually exists there, or
    /// <see cref="IStoredFile.ReadAsync"/> / <see cref="IStoredFile.WriteAsync"/> to read or write it.
    /// </summary>
    /// <param name="entry">The entry, as returned from <see cref="ListAsync"/>.</param>
    IStoredFile OpenFile(IStorageEntry entry);

    /// <summary>
    /// Creates a handle onto a folder inside this one.
    /// </summary>
    /// <param name="entry">The entry, as returned from <see cref="ListAsync"/>.</param>
    IStoredFolder OpenFolder(IStorageEntry entry);

    /// <summary>
    /// Creates or overwrites a file inside this folder.
    /// </summary>
    /// <param name="name">The name of the file, without any path.</param>
    /// <param name="content">The content to write.</param>
    Task<IStoredFile> CreateFileAsync(string name, string content, CancellationToken cancellationToken = default);

    /// <summary>
    /// Checks whether a file of the given name exists inside this folder.
    /// </summary>
    Task<bool> FileExistsAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a subfolder inside this folder.
    /// </summary>
    /// <param name="name">The name of the folder, without any path.</param>
    Task<IStoredFolder> CreateFolderAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Makes sure the folder itself exists, creating it if it doesn't.
    /// </summary>
    Task EnsureExistsAsync(CancellationToken cancellationToken = default);
}
