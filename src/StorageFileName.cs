namespace UriStorage;

/// <summary>
/// The rules a file or folder name inside a stored folder follows: a single name, without any path.
/// </summary>
public static class StorageFileName
{
    // Both separators are refused on every platform, so a name means the same in every kind of folder.
    private static readonly char[] InvalidCharacters = [.. Path.GetInvalidFileNameChars(), '/', '\\'];

    /// <summary>
    /// Is the given name one a stored folder can address?
    /// </summary>
    public static bool IsValid(string? name)
        => !string.IsNullOrEmpty(name)
           && name is not ("." or "..")
           && name.IndexOfAny(InvalidCharacters) < 0;

    /// <summary>
    /// Makes sure the given name is one a stored folder can address.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown when the name isn't valid.</exception>
    public static void Validate(string? name)
    {
        if (!IsValid(name))
        {
            throw new ArgumentException($"\"{name}\" isn't a valid name: a name can't be empty, \".\" or \"..\", " +
                                        "or hold a path separator or a character invalid in file names.", nameof(name));
        }
    }
}
