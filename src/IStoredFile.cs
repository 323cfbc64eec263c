namespace UriStorage;

/// <summary>
/// A file saved inside a <see cref="IStoredFolder"/>.
/// </summary>
public interface IStoredFile
{
    /// <summary>
    /// The name of the file.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Reads the content of the file as text.
    /// </summary>
    Task<string> ReadAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Writes content to the file, replacing whatever it contained before.
    /// </summary>
    Task WriteAsync(string content, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes the file.
    /// </summary>
    Task DeleteAsync(CancellationToken cancellationToken = default);
}
