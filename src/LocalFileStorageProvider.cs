namespace UriStorage;

/// <summary>
/// Opens local file folders as <c>file</c> storage folders
/// </summary>
public sealed class LocalFileStorageProvider : IStorageProvider
{
	/// <inheritdoc/>
	public IEnumerable<string> Schemes { get; } = ["file"];

	/// <inheritdoc/>
	public bool CanHandle(Uri folder) => folder is not null && (!folder.IsAbsoluteUri || folder.IsFile);

	/// <inheritdoc/>
	public IStoredFolder Create(Uri folder)
	{
		// Relative URIs are accepted as local paths, so anything that is not an absolute URI of
		// another scheme lands here.
		if (!CanHandle(folder))
		{
			throw new ArgumentException($"\"{folder}\" is not a local file path.", nameof(folder));
		}

		// Absolute file URIs give their decoded local path; relative ones are unescaped by hand,
		// so "%20" becomes a space in either case.
		return new LocalFileFolder(
			folder.IsAbsoluteUri
			? folder.LocalPath
			// file uri without host or anything
			: Uri.UnescapeDataString(folder.OriginalString)
		);
	}
}
