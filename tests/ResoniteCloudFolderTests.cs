/*
 * Tests cloud folders that are reached through resrec addresses and run against a fresh engine.
 * The constructor logs that engine in as U-a, marks it ready and installs it as Engine.Current,
 * and Dispose clears that and Userspace.AutoLoginInProgress again. Most tests open folders through
 * StorageProviders.Default, so they depend on that global engine being set first. The tests cover
 * creating folders and files, listing, reading and writing, links and id addresses, waiting for
 * readiness and login, and refused addresses.
 */
using FrooxEngine;
using MonkeyLoader.Logging;
using SkyFrost.Base;
using Record = FrooxEngine.Store.Record;

namespace UriStorage.Tests;

// The tests of one class don't run in parallel, which those setting Engine.Current need.
public sealed class ResoniteCloudFolderTests : IDisposable
{
    private readonly Engine _engine = new();

    /// <summary>
    /// The engine is logged in and made ready before it is published, so calls made through the
    /// default provider don't wait, as the waiting test shows they otherwise would.
    /// </summary>
    public ResoniteCloudFolderTests()
    {
        _engine.Cloud.Session.LogIn("U-a");
        _engine.MakeReady();
        Engine.Current = _engine;
    }

    /// <summary>
    /// Both values are static, so resetting them keeps this engine and any auto-login flag from
    /// leaking into later tests.
    /// </summary>
    public void Dispose()
    {
        Engine.Current = null;
        Userspace.AutoLoginInProgress = null;
    }

    /// <summary>
    /// The default provider picks the folder kind from the address scheme.
    /// </summary>
    private static IStoredFolder Folder(string address) => StorageProviders.Default.Create(new Uri(address));

    /// <summary>
    /// Names come back in listing order, so assertions on them also check ordering.
    /// </summary>
    private static async Task<string[]> ListNamesAsync(IStoredFolder folder)
        => [.. (await folder.ListAsync()).Select(entry => entry.Name)];

    [Fact]
    public async Task A_plugin_keeps_its_files_in_a_cloud_folder()
    {
        var folder = Folder("resrec:///U-a/Inventory/Plugin/Data");
        await folder.EnsureExistsAsync();
        // The second call must neither fail nor add a duplicate; the parent listing below shows
        // one Data entry.
        await folder.EnsureExistsAsync();
        // The intermediate Plugin folder was never created explicitly, so this listing also shows
        // it was made on the way.
        Assert.Equal(["Data"], await ListNamesAsync(Folder("resrec:///U-a/Inventory/Plugin")));
        // A folder directly under the owner's root, which has no directory record, is created too.
        await Folder("resrec:///U-a/Plugin").EnsureExistsAsync();
        Assert.Empty(await Folder("resrec:///U-a/Plugin").ListAsync());

        await folder.CreateFileAsync("notes.txt", "first");
        Assert.True(await folder.FileExistsAsync("notes.txt"));
        await folder.CreateFolderAsync("Sub");
        // Creating an existing name again returns a usable folder without a second entry, as the
        // listing below has one Sub.
        var sub = await folder.CreateFolderAsync("Sub");
        await sub.CreateFileAsync("inner.txt", "inner");
        Assert.True(await sub.FileExistsAsync("inner.txt"));

        var entries = await folder.ListAsync();
        Assert.Equal(["Sub", "notes.txt"], entries.Select(entry => entry.Name));
        Assert.Equal([StorageEntryKind.Folder, StorageEntryKind.File], entries.Select(entry => entry.Kind));

        // Index 1 is the file, going by the order asserted just above.
        var file = folder.OpenFile(entries[1]);
        Assert.Equal("first", await file.ReadAsync());
        await file.WriteAsync("second");
        Assert.Equal("second", await file.ReadAsync());
        // Listing again and opening a new handle shows that the write reached storage and not only
        // this handle.
        Assert.Equal("second", await folder.OpenFile((await folder.ListAsync())[1]).ReadAsync());

        await file.DeleteAsync();
        Assert.Equal(["Sub"], await ListNamesAsync(folder));
    }

    [Fact]
    public async Task Listed_folders_and_links_open_onto_their_files()
    {
        var folder = Folder("resrec:///U-a/Inventory");
        var sub = await folder.CreateFolderAsync("Sub");
        await sub.CreateFileAsync("inner.txt", "inner");
        // The link record is saved directly with Path Inventory so it lists beside Sub, and its
        // AssetURI points at Sub's location.
        await _engine.RecordManager.SaveRecord(new Record
        {
            OwnerId = "U-a",
            RecordId = RecordHelper.GenerateRecordID(),
            Name = "Shortcut",
            RecordType = "link",
            AssetURI = ((ResoniteCloudFolder)sub).Location.ToString(),
            Path = "Inventory",
        });

        var entries = await folder.ListAsync();
        Assert.Equal(["Shortcut", "Sub"], entries.Select(entry => entry.Name));

        // Whether the entry is a folder or a link, opening it must show Sub's single file.
        foreach (var entry in entries)
        {
            var opened = folder.OpenFolder(entry);
            Assert.Equal("inner", await opened.OpenFile(Assert.Single(await opened.ListAsync())).ReadAsync());
            Assert.True(await opened.FileExistsAsync("inner.txt"));
        }
    }

    [Fact]
    public async Task An_id_address_opens_the_directory_of_its_path()
    {
        var sub = await Folder("resrec:///U-a/Inventory").CreateFolderAsync("Sub");
        await sub.CreateFileAsync("inner.txt", "inner");

        Assert.Equal(["inner.txt"], await ListNamesAsync(Folder("resrec:///U-a/Inventory/Sub")));
        // A created folder's Location is an id address, and opening it must list the same content
        // as the path address.
        Assert.Equal(["inner.txt"], await ListNamesAsync(Folder(((ResoniteCloudFolder)sub).Location.ToString())));
    }

    [Fact]
    public async Task A_call_waits_for_the_engine_to_be_ready_and_a_user_logged_in()
    {
        var engine = new Engine();
        var log = new StringWriter();
        // The factory captures the local variable, so reassigning engine later switches the same
        // folder onto the new engine.
        var provider = new ResoniteCloudStorageProvider(() => engine, new Logger(log));
        var folder = provider.Create(new Uri("resrec:///U-a/Inventory"));

        var listing = folder.ListAsync();
        engine.MakeReady();
        await Task.Delay(100);
        // The engine is ready but nobody is logged in, so the listing is still pending after 100
        // ms.
        Assert.False(listing.IsCompleted);
        engine.Cloud.Session.LogIn("U-a");
        // The new Inventory is empty, and the logger has recorded the wait.
        Assert.Empty(await listing.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("Waiting for the engine", log.ToString());

        // An automatic login in progress counts as logged in; nobody is yet, so there's no Inventory.
        engine = new Engine();
        // With the flag set, readiness alone ends the wait, and the listing then fails with
        // IOException.
        Userspace.AutoLoginInProgress = true;
        var proceeding = folder.ListAsync();
        Assert.False(proceeding.IsCompleted);
        engine.MakeReady();
        await Assert.ThrowsAsync<IOException>(() => proceeding.WaitAsync(TimeSpan.FromSeconds(10)));

        engine = new Engine();
        using var cancellation = new CancellationTokenSource();
        var cancelled = folder.ListAsync(cancellation.Token);
        cancellation.Cancel();
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
    }

    [Fact]
    public async Task Addresses_that_cannot_be_used_are_refused()
    {
        _engine.Cloud.Session.LogIn("U-b");
        // The later login leaves U-a as the session user, so U-b's addresses are refused while
        // U-a's missing records raise IOException.
        _engine.Cloud.Session.LogIn("U-a");

        await Assert.ThrowsAsync<InvalidOperationException>(() => Folder("resrec:///U-b/Inventory").EnsureExistsAsync());
        await Assert.ThrowsAsync<InvalidOperationException>(() => Folder("resrec:///U-b/Inventory/Plugin").EnsureExistsAsync());
        await Assert.ThrowsAsync<IOException>(() => Folder("resrec:///U-a/R-missing").EnsureExistsAsync());
        await Assert.ThrowsAsync<IOException>(() => Folder("resrec:///U-a/Inventory/Missing").ListAsync());

        // With no current engine the default provider has nothing to use; Dispose still runs its
        // reset afterwards.
        Engine.Current = null;
        await Assert.ThrowsAsync<InvalidOperationException>(() => Folder("resrec:///U-a/Inventory").ListAsync());
    }
}
