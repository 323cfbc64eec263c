namespace UriStorage;

/// <summary>
/// A file on a local disk
/// </summary>
public sealed class LocalFile : IStoredFile
{
	private readonly string _filePath;

	/// <summary>
	/// Should only be constructed internally by a <see cref="LocalFileFolder"/>
	/// </summary>
	/// <param name="filePath">The path that the file is located at</param>
	/// <param name="name">The files name</param>
	internal LocalFile(string filePath, string name)
	{
		_filePath = filePath;
		Name = name;
	}

	/// <inheritdoc/>
	public string Name { get; }

	/// <remarks>
	/// Only exposed as internal for unit tests.
	/// </remarks>
	internal string FilePath => _filePath;

	/// <inheritdoc/>
	public Task<string> ReadAsync(CancellationToken cancellationToken = default)
	{
		// A missing file is reported as an IOException with the path, so callers see one exception
		// type whether the file is absent or unreadable.
		if (!File.Exists(_filePath))
		{
			throw new IOException($"The file at {_filePath} doesn't exist.");
		}

		return File.ReadAllTextAsync(
			_filePath,
			cancellationToken);
	}

	/// <inheritdoc/>
	public async Task WriteAsync(string content, CancellationToken cancellationToken = default)
	{
		// The full path is resolved first so a bare relative name still yields its parent folder;
		// only a root path gives a null directory.
		var directory = Path.GetDirectoryName(Path.GetFullPath(_filePath));

		// The folder needs to exist before we can write to it
		if (directory is not null)
		{
			Directory.CreateDirectory(directory);
		}

		await File.WriteAllTextAsync(
			_filePath,
			content,
			cancellationToken
		).ConfigureAwait(false);
	}

	/// <inheritdoc/>
	public Task DeleteAsync(CancellationToken cancellationToken = default)
	{
		// Deleting a file that is already gone does not throw, so deleting twice is harmless.
		File.Delete(_filePath);
		return Task.CompletedTask;
	}

	/// <inheritdoc/>
	public override string ToString() => _filePath;
}
