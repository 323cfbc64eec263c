using FrooxEngine;
using MonkeyLoader.Logging;

namespace UriStorage;

/// <summary>
/// Opens directories of cloud records as <c>resrec</c> storage folders.
/// </summary>
public sealed class ResoniteCloudStorageProvider : IStorageProvider
{
    /// <summary>
    /// A provider working on the running engine, without a logger.
    /// </summary>
    public static ResoniteCloudStorageProvider Default { get; } = new(() => Engine.Current!);

    private readonly Func<Engine> _engineAccessor;
    private readonly Logger? _logger;

    /// <summary>
    /// Creates a provider whose folders reach the cloud through the given engine.
    /// </summary>
    /// <param name="engineAccessor">Gives the engine at the time a folder is used, as it may not run yet.</param>
    /// <param name="logger">Where the folders report what they do, if anywhere.</param>
    public ResoniteCloudStorageProvider(Func<Engine> engineAccessor, Logger? logger = null)
    {
        _engineAccessor = engineAccessor;
        _logger = logger;
    }

    /// <inheritdoc/>
    public IEnumerable<string> Schemes { get; } = [StorageSchemes.Record];

    /// <inheritdoc/>
    public bool CanHandle(Uri folder)
        => folder is not null && folder.IsAbsoluteUri && StorageSchemes.GetScheme(folder) == StorageSchemes.Record;

    /// <inheritdoc/>
    public IStoredFolder Create(Uri folder)
    {
        if (!CanHandle(folder))
        {
            throw new ArgumentException($"\"{folder}\" isn't a {StorageSchemes.Record} address.", nameof(folder));
        }

        return new ResoniteCloudFolder(folder, _engineAccessor, _logger);
    }
}
