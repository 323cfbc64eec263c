namespace UriStorage;

/// <summary>
/// A folder on the local disk
/// </summary>
public sealed class LocalFileFolder : IStoredFolder
{
	private readonly string _directoryPath;

	/// <summary>
	/// Should only be constructed internally by <see cref="LocalFileStorageProvider"/>
	/// </summary>
	/// <param name="directoryPath">The path of the directory this folder represents</param>
	internal LocalFileFolder(string directoryPath)
	{
		_directoryPath = directoryPath;
	}

	/// <remarks>
	/// Exposed internally so that unit tests can check the path
	/// </remarks>
	internal string DirectoryPath => _directoryPath;

	/// <inheritdoc/>
	public Task<IReadOnlyList<IStorageEntry>> ListAsync(CancellationToken cancellationToken = default)
	{
		// If this folder doesn't exist, then its obviously empty
		if (!Directory.Exists(_directoryPath))
		{
			return
				Task.FromResult<IReadOnlyList<IStorageEntry>>(Array.Empty<IStorageEntry>());
		}

		// Get both files in this folder, and folders in this folder. Only
		// entries with valid names are listed, so all entries are addressable.
		var entries =
			Directory.GetDirectories(_directoryPath)
				.Select(path => Entry.From(
					Path.GetFileName(path),
					StorageEntryKind.Folder,
					path
				)).Concat(Directory.GetFiles(_directoryPath)
					.Select(path => Entry.From(
						Path.GetFileName(path),
						StorageEntryKind.File,
						path
					)))
				.Where(entry => StorageFileName.IsValid(entry.Name))
				.OrderBy(entry => entry.Name, StringComparer.Ordinal)
				.ToArray();

		return Task.FromResult<IReadOnlyList<IStorageEntry>>(entries);
	}

	/// <inheritdoc/>
	public IStoredFile OpenFile(IStorageEntry entry)
	{
		Own(
			entry,
			StorageEntryKind.File);

		// We don't need to do awaits in these so they are just non-async
		return new LocalFile(
			Path.Combine(_directoryPath, entry.Name),
			entry.Name);
	}

	/// <inheritdoc/>
	public IStoredFolder OpenFolder(IStorageEntry entry)
	{
		Own(
			entry,
			StorageEntryKind.Folder);

		return new LocalFileFolder(
			Path.Combine(_directoryPath, entry.Name));
	}

	/// <inheritdoc/>
	public async Task<IStoredFile> CreateFileAsync(
		string name,
		string content,
		CancellationToken cancellationToken = default)
	{
		var path = GetVerifiedPath(name);

		// Creating the parent first lets a file be created in a folder that was listed as empty
		// because it did not exist yet.
		Directory.CreateDirectory(_directoryPath);

		await File.WriteAllTextAsync(
			path,
			content,
			cancellationToken
		).ConfigureAwait(false);

		// The file keeps the unresolved combined path, matching what OpenFile would build for the
		// same name.
		return new LocalFile(path, name);
	}

	/// <inheritdoc/>
	public Task<IStoredFolder> CreateFolderAsync(
		string name,
		CancellationToken cancellationToken = default)
	{
		var newFolder = new LocalFileFolder(GetVerifiedPath(name));

		// The folder is created synchronously, so the returned task is already complete and a
		// cancellation token has no effect.
		newFolder.EnsureExistsAsync(cancellationToken).GetAwaiter().GetResult();

		return Task.FromResult<IStoredFolder>(newFolder);
	}

	/// <inheritdoc/>
	public Task<bool> FileExistsAsync(string name, CancellationToken cancellationToken = default) =>
		Task.FromResult(File.Exists(GetVerifiedPath(name)));

	/// <inheritdoc/>
	public Task EnsureExistsAsync(CancellationToken cancellationToken = default)
	{
		Directory.CreateDirectory(_directoryPath);
		return Task.CompletedTask;
	}

	// Only entries listed by a local file folder, of the expected kind, can be opened
	private static void Own(IStorageEntry entry, StorageEntryKind expected)
	{
		// Entries from other folder types carry no local path, so only this class's own record
		// type is accepted.
		if (entry is not Entry)
		{
			throw new ArgumentException(
				$"\"{entry.Name}\" doesn't belong to a local file folder.",
				nameof(entry));
		}

		// Opening a folder entry as a file, or the reverse, is rejected before any path is built.
		if (entry.Kind != expected)
		{
			throw new ArgumentException(
				$"\"{entry.Name}\" is a {entry.Kind}, not a {expected}.",
				nameof(entry));
		}
	}

	private string GetVerifiedPath(string name)
	{
		// The name rules are checked before the path is built
		StorageFileName.Validate(name);

		var path = Path.Combine(_directoryPath, name);

		// Both sides are compared as full paths, so "..", "." and relative folder paths are
		// resolved before the prefix check.
		var targetDir = Path.GetFullPath(_directoryPath);
		// Covers the case where the full path is n:\ on windows
		var dirWithSeparator = targetDir.EndsWith(Path.DirectorySeparatorChar)
		                       ? targetDir
		                       : targetDir + Path.DirectorySeparatorChar;

		// Make sure it doesn't traverse outside this directory
		if (!Path.GetFullPath(path).StartsWith(dirWithSeparator, StringComparison.Ordinal))
		{
			throw new ArgumentException($"\"{name}\" resolves outside the folder {_directoryPath}.", nameof(name));
		}

		return path;
	}

	private sealed record Entry(
		string Name,
		StorageEntryKind Kind,
		DateTimeOffset? LastModified,
		DateTimeOffset? Created)
		: IStorageEntry
	{
		public static Entry From(string name, StorageEntryKind kind, string path)
		{
			try
			{
				// Timestamps are read through FileSystemInfo, which reports a fixed placeholder
				// time rather than throwing for a missing path, so a vanished entry is checked for.
				FileSystemInfo info = kind == StorageEntryKind.Folder
				                      ? new DirectoryInfo(path)
				                      : new FileInfo(path);

				if (!info.Exists)
				{
					return new Entry(name, kind, null, null);
				}

				return new Entry(name, kind, info.LastWriteTimeUtc, info.CreationTimeUtc);
			}
			catch (IOException)
			{
				// The entry vanished (or is otherwise unreadable) between being
				// enumerated and being inspected, so it has no known timestamps.
				return new Entry(name, kind, null, null);
			}
		}
	}
}
