/*
 * Tests local folders made by StorageProviders.Default from plain file paths under a fresh
 * temporary root. Each test works in its own subfolder of that root, and Dispose deletes the root
 * with everything in it.
 */
namespace UriStorage.Tests;

public sealed class LocalFileFolderTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets a root of its own.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("uristorage-tests").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// The path is absolute, so the Uri is a file URI.
    /// </summary>
    private IStoredFolder Folder(string name) => StorageProviders.Default.Create(new Uri(Path.Combine(_root, name)));

    [Fact]
    public async Task A_plugin_keeps_its_files_in_a_local_folder()
    {
        var folder = Folder("Plugin");
        await folder.EnsureExistsAsync();
        Assert.True(Directory.Exists(Path.Combine(_root, "Plugin")));

        await folder.CreateFileAsync("notes.txt", "first");
        Assert.True(await folder.FileExistsAsync("notes.txt"));
        var sub = await folder.CreateFolderAsync("Sub");
        await sub.CreateFileAsync("inner.txt", "inner");

        // Ordinal order puts "Sub" before "notes.txt", where a culture's order wouldn't.
        var entries = await folder.ListAsync();
        Assert.Equal(["Sub", "notes.txt"], entries.Select(entry => entry.Name));
        Assert.Equal([StorageEntryKind.Folder, StorageEntryKind.File], entries.Select(entry => entry.Kind));

        var opened = folder.OpenFolder(entries[0]);
        Assert.Equal("inner", await opened.OpenFile(Assert.Single(await opened.ListAsync())).ReadAsync());

        var file = folder.OpenFile(entries[1]);
        Assert.Equal("first", await file.ReadAsync());
        await file.WriteAsync("second");
        Assert.Equal("second", await file.ReadAsync());

        // The second delete of a missing file is expected to pass quietly, while reading it
        // afterwards must throw IOException.
        await file.DeleteAsync();
        await file.DeleteAsync();
        Assert.False(await folder.FileExistsAsync("notes.txt"));
        await Assert.ThrowsAsync<IOException>(() => file.ReadAsync());
    }

    [Fact]
    public async Task Only_single_valid_names_are_created()
    {
        var folder = Folder("Names");

        // Each name breaks a StorageFileName rule: empty, exactly "." or "..", holding a
        // separator, or holding a character invalid in file names.
        foreach (var name in new[] { "", ".", "..", "a/b", "a\\b", "../escaped.txt", "a\0b" })
        {
            await Assert.ThrowsAsync<ArgumentException>("name", () => folder.CreateFileAsync(name, "text"));
        }

        // A refused name must leave nothing on disk, not even the folder itself.
        Assert.Empty(Directory.GetFileSystemEntries(_root));

        // ".hidden" and "..." are allowed, as only the exact names "." and ".." are refused.
        foreach (var name in new[] { "notes.txt", ".hidden", "a b", "..." })
        {
            await folder.CreateFileAsync(name, "text");
        }

        Assert.Equal(4, (await folder.ListAsync()).Count);
    }

    [Fact]
    public async Task Listing_leaves_out_names_that_cannot_be_addressed()
    {
        var folder = Folder("Listing");
        await folder.CreateFileAsync("kept.txt", "text");
        // A backslash is an ordinary character of a file name on this system.
        await File.WriteAllTextAsync(Path.Combine(_root, "Listing", "a\\b"), "text");

        // "a\b" holds a backslash, which StorageFileName refuses, so the listing leaves it out.
        Assert.Equal(["kept.txt"], (await folder.ListAsync()).Select(entry => entry.Name));
    }

    [Fact]
    public async Task Entries_of_another_kind_or_folder_type_are_refused()
    {
        var folder = Folder("Open");
        await folder.CreateFileAsync("notes.txt", "text");
        await folder.CreateFolderAsync("Sub");
        var entries = await folder.ListAsync();

        // In ordinal order, entries[0] is the folder "Sub" and entries[1] is "notes.txt", so each
        // call asks for the wrong kind.
        Assert.Throws<ArgumentException>("entry", () => folder.OpenFile(entries[0]));
        Assert.Throws<ArgumentException>("entry", () => folder.OpenFolder(entries[1]));
        // The name and kind match a real file, but an entry of a type the folder didn't make is
        // still refused.
        Assert.Throws<ArgumentException>("entry",
            () => folder.OpenFile(new OtherEntry("notes.txt", StorageEntryKind.File, null, null)));

        // A cloud folder must refuse an entry listed by a local folder.
        var cloudFolder = StorageProviders.Default.Create(new Uri("resrec:///U-a/Inventory"));
        Assert.Throws<ArgumentException>("entry", () => cloudFolder.OpenFile(entries[1]));
    }

    private sealed record OtherEntry(
        string Name, StorageEntryKind Kind, DateTimeOffset? LastModified, DateTimeOffset? Created) : IStorageEntry;
}
