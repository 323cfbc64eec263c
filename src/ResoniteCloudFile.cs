using FrooxEngine.Store;

namespace UriStorage;

/// <summary>
/// A file stored as a record on the Resonite Cloud
/// </summary>
public sealed class ResoniteCloudFile : IStoredFile
{
	/// <summary>
	/// The record is held as given, so Name and ToString reflect this record object rather than a
	/// fresh lookup.
	/// </summary>
	private readonly Record _record;
	/// <summary>
	/// All reading, writing and deleting goes through the owning folder, which knows how to reach
	/// the cloud records.
	/// </summary>
	private readonly ResoniteCloudFolder _folder;

	/// <summary>
	/// Should only be constructed internally by <see cref="ResoniteCloudFolder"/>
	/// </summary>
	/// <param name="record">The record this file is stored in</param>
	/// <param name="folder">The folder that this file belongs to</param>
	internal ResoniteCloudFile(Record record, ResoniteCloudFolder folder)
	{
		_record = record;
		_folder = folder;
	}

	/// <inheritdoc/>
	public string Name => _record.Name;

	/// <inheritdoc/>
	public Task<string> ReadAsync(CancellationToken cancellationToken = default)
		=> _folder.ReadRecordAsync(_record, cancellationToken);

	/// <inheritdoc/>
	public Task WriteAsync(string content, CancellationToken cancellationToken = default)
		=> _folder.WriteRecordAsync(_record, content, cancellationToken);

	/// <inheritdoc/>
	public Task DeleteAsync(CancellationToken cancellationToken = default)
		=> Task.Run(() => _folder.DeleteRecord(_record), cancellationToken);

	/// <inheritdoc/>
	public override string ToString() => $"{_record.OwnerId}:{_record.RecordId} ({_record.Name})";
}
