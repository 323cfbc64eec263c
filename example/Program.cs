// What a plugin does with a folder of its own: takes a folder address, a file name and the file's
// text, and stores the file there through StorageProviders.Default.
using FrooxEngine;
using UriStorage;

if (args.Length != 3)
{
    Console.Error.WriteLine("Usage: Example <folder URI or path> <file name> <text>");
    return 2;
}

var address = new Uri(args[0], UriKind.RelativeOrAbsolute);
var providers = StorageProviders.Default;

Console.WriteLine(providers.Describe(address));

if (!providers.CanHandle(address))
    return 1;

if (StorageSchemes.GetScheme(address) == StorageSchemes.Record)
{
    // The host's part, which the game plays for a real plugin: a running engine, ready, with the
    // owner of the address logged in. Here it is the stand-in engine of stubs/.
    var engine = new Engine();
    engine.Cloud.Records.ExtractRecordPath(address, out var ownerId, out _);
    engine.Cloud.Session.LogIn(ownerId);
    engine.MakeReady();
    Engine.Current = engine;
}

var folder = providers.Create(address);
await folder.EnsureExistsAsync();
var file = await folder.CreateFileAsync(args[1], args[2]);

var entries = await folder.ListAsync();
foreach (var entry in entries)
    Console.WriteLine($"{entry.Name} ({entry.Kind})");

// The created file is looked for by its own name.
var listed = entries.First(entry => entry.Kind == StorageEntryKind.File && entry.Name == file.Name);
Console.WriteLine(await folder.OpenFile(listed).ReadAsync());

return 0;
