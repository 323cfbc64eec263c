namespace UriStorage;

/// <summary>
/// The providers available to a plugin, addressed by URI scheme.
/// </summary>
public sealed class StorageProviders
{
    /// <summary>
    /// The default set of providers: local files and ResoniteCloud folders.
    /// </summary>
    public static StorageProviders Default { get; } = new([
        new LocalFileStorageProvider(),
        ResoniteCloudStorageProvider.Default]);

    private readonly IReadOnlyList<IStorageProvider> _providers;

    /// <summary>
    /// Creates a provider set from the given providers.
    /// </summary>
    public StorageProviders(IEnumerable<IStorageProvider> providers)
    {
        // Copies the sequence once, so later changes to a source collection don't alter this set
        // and a lazy query isn't re-run.
        _providers = [.. providers];
    }

    /// <summary>
    /// The schemes any of the providers can handle.
    /// </summary>
    public IReadOnlyList<string> SupportedSchemes =>
        [.. _providers.SelectMany(provider => provider.Schemes).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(scheme => scheme, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Is a location of the given address supported?
    /// </summary>
    public bool CanHandle(Uri? folder) => folder is not null && _providers.Any(provider => provider.CanHandle(folder));

    /// <summary>
    /// Creates a folder of the given address.
    /// </summary>
    /// <exception cref="NotSupportedException">Thrown when the address' scheme isn't supported.</exception>
    public IStoredFolder Create(Uri folder)
    {
        // The first provider in construction order that claims the address wins, so with
        // overlapping schemes the order of the given list decides.
        var provider = _providers.FirstOrDefault(candidate => candidate.CanHandle(folder));

        if (provider is null)
        {
            throw new NotSupportedException(Describe(folder));
        }

        return provider.Create(folder);
    }

    /// <summary>
    /// Explains whether a location of the given address is supported, and if not, why not.
    /// </summary>
    public string Describe(Uri? folder)
    {
        if (folder is null)
        {
            return "No location is configured.";
        }

        // A relative address, such as a plain path, is reported as the file scheme.
        var scheme = StorageSchemes.GetScheme(folder);

        if (CanHandle(folder))
        {
            return $"The {scheme} scheme is supported.";
        }

        // Plain http gets its own message because no provider lists it, so without this check it
        // would fall through to the generic unsupported-scheme text.
        if (scheme.Equals("http", StringComparison.OrdinalIgnoreCase))
        {
            return "Plain http isn't supported, as the data and credentials would be sent unencrypted. " +
                   "Use https instead.";
        }

        // Reached only for a non-null address that no provider claims; the list of supported
        // schemes is rebuilt from the providers on each call.
        return $"The \"{scheme}\" scheme isn't supported. Supported schemes: " +
               $"{string.Join(", ", SupportedSchemes)}.";
    }
}
