namespace UriStorage;

/// <summary>
/// Provides <see cref="IStoredFolder"/>s of one or more URI schemes.
/// </summary>
public interface IStorageProvider
{
    /// <summary>
    /// The URI schemes this provider can handle.
    /// </summary>
    IEnumerable<string> Schemes { get; }

    /// <summary>
    /// Is a folder of the given address one this provider can handle?
    /// </summary>
    bool CanHandle(Uri folder);

    /// <summary>
    /// Creates the folder at the given address.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown when the address isn't one this provider can handle.</exception>
    IStoredFolder Create(Uri folder);
}
