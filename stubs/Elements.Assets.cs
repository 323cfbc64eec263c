// Stand-in for the engine's asset helpers, not the real ones: only the members UriStorage calls.
namespace Elements.Assets;

/// <summary>
/// What kind of asset a file holds.
/// </summary>
public enum AssetClass
{
    /// <summary>
    /// Not a kind of asset the engine knows.
    /// </summary>
    Unknown,

    /// <summary>
    /// Text.
    /// </summary>
    Text,

    /// <summary>
    /// An image.
    /// </summary>
    Image,

    /// <summary>
    /// A sound.
    /// </summary>
    Audio,
}

/// <summary>
/// Tells what kind of asset a file holds.
/// </summary>
public static class AssetHelper
{
    private static readonly Dictionary<string, AssetClass> ClassesByExtension = new()
    {
        [".txt"] = AssetClass.Text,
        [".json"] = AssetClass.Text,
        [".xml"] = AssetClass.Text,
        [".csv"] = AssetClass.Text,
        [".png"] = AssetClass.Image,
        [".jpg"] = AssetClass.Image,
        [".jpeg"] = AssetClass.Image,
        [".webp"] = AssetClass.Image,
        [".wav"] = AssetClass.Audio,
        [".ogg"] = AssetClass.Audio,
        [".mp3"] = AssetClass.Audio,
        [".flac"] = AssetClass.Audio,
    };

    /// <summary>
    /// The kind of asset a file of the given name holds, told by its extension.
    /// </summary>
    public static AssetClass IdentifyClass(string fileName, bool ignoreCase)
    {
        var extension = Path.GetExtension(fileName);

        return ClassesByExtension.GetValueOrDefault(ignoreCase ? extension.ToLowerInvariant() : extension);
    }
}
