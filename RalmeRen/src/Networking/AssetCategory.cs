namespace RalmeRen.Networking;

/// <summary>
/// Kind of an asset file; selects the folder rules a name resolves through. Travels as one byte.
/// </summary>
public enum AssetCategory : byte
{
    Unknown = 0,
    File = 1,
    Gan = 2,
    Image = 3,
    Head = 4,
    Body = 5,
    Sound = 6,
    Level = 7,
    Font = 8,
    /// <summary>Images of script GUI controls.</summary>
    UiImage = 9,
    /// <summary>GUI skins.</summary>
    Gui = 10,
}
