namespace DynamicIsland.Core.Robot;

/// <summary>
/// Mochi's palette as hex colour strings. The island's surface is pinned opaque near-black
/// (<see cref="IslandBackground"/>).
/// </summary>
public readonly record struct MochiColors(string Body, string Shade, string Outline, string Eyes,
    string Heart)
{
    /// <summary>The island background, opaque near-black in every palette.</summary>
    public const string IslandBackground = "#0B0B0C";

    /// <summary>The colours for a palette.</summary>
    public static MochiColors For(MochiPalette palette) => palette switch
    {
        MochiPalette.Black => new MochiColors(
            Body: "#1E1E1E", Shade: "#343434", Outline: "#484848", Eyes: "#FFFFFF", Heart: "#F5484D"),
        MochiPalette.Cream => new MochiColors(
            Body: "#F5F1E8", Shade: "#DED7C8", Outline: "#3A3A3A", Eyes: "#1E1E1E", Heart: "#F5484D"),
        _ => For(MochiPalette.Black),
    };
}
