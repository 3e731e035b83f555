using Microsoft.Xna.Framework;

namespace StarmadeRemake.World;

/// <summary>
/// Terrain colour palette of a mesh planet, from the sea floor up to the snow line. PlanetPatch
/// blends these by biome; MeshPlanetRenderer picks the atmosphere tint from DeepOcean (warm when
/// red beats blue, grey when blue is under 80, else pale blue).
/// </summary>
public struct MeshPlanetColors
{
    public Color DeepOcean;
    public Color ShallowOcean;
    public Color Beach;
    public Color Lowland;
    public Color Highland;
    public Color Mountain;
    public Color Snow;

    /// <summary>
    /// Earth-like: blue seas, green lowlands, grey peaks.
    /// </summary>
    public static MeshPlanetColors Default => new()
    {
        DeepOcean = new Color(20, 50, 110),
        ShallowOcean = new Color(40, 100, 160),
        Beach = new Color(210, 195, 150),
        Lowland = new Color(70, 120, 50),
        Highland = new Color(110, 105, 75),
        Mountain = new Color(115, 110, 105),
        Snow = new Color(240, 245, 250)
    };

    /// <summary>
    /// Grey regolith with no sea; the "ocean" colours only show in the deepest basins.
    /// </summary>
    public static MeshPlanetColors Moon => new()
    {
        DeepOcean = new Color(60, 60, 65),
        ShallowOcean = new Color(75, 75, 80),
        Beach = new Color(150, 150, 155),
        Lowland = new Color(125, 125, 130),
        Highland = new Color(105, 105, 110),
        Mountain = new Color(90, 90, 95),
        Snow = new Color(190, 190, 195)
    };

    /// <summary>
    /// Lava in the low ground, black basalt above, ash on the peaks.
    /// </summary>
    public static MeshPlanetColors Volcanic => new()
    {
        DeepOcean = new Color(180, 50, 15),
        ShallowOcean = new Color(230, 110, 30),
        Beach = new Color(45, 35, 30),
        Lowland = new Color(55, 40, 35),
        Highland = new Color(70, 50, 40),
        Mountain = new Color(40, 32, 30),
        Snow = new Color(95, 90, 85)
    };

    /// <summary>
    /// Sand and sandstone with small oasis lakes.
    /// </summary>
    public static MeshPlanetColors Desert => new()
    {
        DeepOcean = new Color(60, 100, 120),
        ShallowOcean = new Color(90, 140, 150),
        Beach = new Color(230, 205, 150),
        Lowland = new Color(215, 180, 120),
        Highland = new Color(185, 140, 95),
        Mountain = new Color(150, 105, 75),
        Snow = new Color(245, 235, 215)
    };
}
