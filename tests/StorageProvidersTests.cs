/*
 * Checks how StorageProviders.Default turns addresses into folder kinds and how it describes
 * supported and unsupported ones.
 */
namespace UriStorage.Tests;

public class StorageProvidersTests
{
    [Fact]
    public void Default_creates_the_folder_kind_of_each_address()
    {
        // The escaped %20 comes back as a space in DirectoryPath.
        var local = Assert.IsType<LocalFileFolder>(StorageProviders.Default.Create(new Uri("file:///tmp/plugin%20data")));
        Assert.Equal("/tmp/plugin data", local.DirectoryPath);

        // A relative address has no scheme and still yields a local folder with its path
        // unescaped.
        var relative = Assert.IsType<LocalFileFolder>(
            StorageProviders.Default.Create(new Uri("plugin%20data/notes", UriKind.Relative)));
        Assert.Equal("plugin data/notes", relative.DirectoryPath);

        Assert.IsType<ResoniteCloudFolder>(StorageProviders.Default.Create(new Uri("resrec:///U-a/Inventory/Plugin")));
    }

    [Fact]
    public void Describe_explains_each_kind_of_address_and_Create_refuses_an_unknown_scheme()
    {
        var providers = StorageProviders.Default;

        Assert.Equal("No location is configured.", providers.Describe(null));
        Assert.Equal("The resrec scheme is supported.", providers.Describe(new Uri("resrec:///U-a/Inventory")));
        Assert.StartsWith("Plain http isn't supported", providers.Describe(new Uri("http://example.com/data")));
        Assert.Equal("The \"ftp\" scheme isn't supported. Supported schemes: file, resrec.",
            providers.Describe(new Uri("ftp://example.com/data")));
        // Create refuses with NotSupportedException the same scheme that Describe reports as
        // unsupported.
        Assert.Throws<NotSupportedException>(() => providers.Create(new Uri("ftp://example.com/data")));
    }
}
