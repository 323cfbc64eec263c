namespace UriStorage;

/// <summary>
/// The URI schemes folders can be addressed by.
/// </summary>
public static class StorageSchemes
{
    /// <summary>
    /// The scheme that denotes a folder on the local machine.
    /// </summary>
    public const string LocalFile = "file";

    /// <summary>
    /// The scheme that denotes folders stored in Resonite's cloud.
    /// </summary>
    public const string Record = "resrec";

    /// <summary>
    /// The scheme a location uses — <see cref="LocalFile"/> for a location that doesn't have one
    /// (a plain file path).
    /// </summary>
    public static string GetScheme(Uri location) =>
        location.IsAbsoluteUri ? location.Scheme.ToLowerInvariant() : LocalFile;
}
