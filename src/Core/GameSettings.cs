using System.Text.Json;

namespace StarmadeRemake.Core;

/// <summary>
/// Display, quality and effect settings, kept as settings.json in the game's ApplicationData
/// folder, next to the saves folder SaveManager uses. Defaults match the values the renderers
/// start with.
/// </summary>
public class GameSettings
{
    private const string FileName = "settings.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public int ResolutionWidth { get; set; } = 1280;
    public int ResolutionHeight { get; set; } = 720;
    public bool IsFullScreen { get; set; } = false;
    public bool VSync { get; set; } = true;

    public GraphicsQuality PostProcessingQuality { get; set; } = GraphicsQuality.High;
    public GraphicsQuality ShaderQuality { get; set; } = GraphicsQuality.High;
    public GraphicsQuality ParticleQuality { get; set; } = GraphicsQuality.High;
    public GraphicsQuality TerrainTextureQuality { get; set; } = GraphicsQuality.High;
    public GraphicsQuality ShadowQuality { get; set; } = GraphicsQuality.Medium;

    public bool EnableLensFlare { get; set; } = true;
    public bool EnableBloom { get; set; } = true;
    public bool EnableVignette { get; set; } = true;
    public bool EnableBlackHoleLensing { get; set; } = true;
    public bool EnableAtmosphere { get; set; } = true;
    public bool EnableClouds { get; set; } = true;
    public bool EnableChromaticAberration { get; set; } = true;
    public bool EnableFilmGrain { get; set; } = false;
    public bool EnableTriplanarMapping { get; set; } = true;

    public string PlayerName { get; set; } = "Player";

    /// <summary>
    /// The resolutions the settings menu cycles through, smallest first.
    /// </summary>
    public static (int Width, int Height)[] GetCommonResolutions() => new[]
    {
        (1280, 720),
        (1366, 768),
        (1600, 900),
        (1920, 1080),
        (2560, 1440),
        (3840, 2160)
    };

    /// <summary>
    /// Returns a new object each call. A missing file, or one that can't be read or parsed, gives
    /// the defaults.
    /// </summary>
    public static GameSettings Load()
    {
        try
        {
            var path = GetSettingsPath();
            if (File.Exists(path))
            {
                var json = File.ReadAllText(path);
                // A file holding the JSON literal null deserializes to null and gives the defaults.
                return JsonSerializer.Deserialize<GameSettings>(json, JsonOptions) ?? new GameSettings();
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameSettings] Could not read settings, using defaults: {ex.Message}");
        }

        return new GameSettings();
    }

    /// <summary>
    /// A failed write is reported on the console; the settings stay in force for this run.
    /// </summary>
    public void Save()
    {
        try
        {
            var path = GetSettingsPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(this, JsonOptions));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[GameSettings] Could not save settings: {ex.Message}");
        }
    }

    /// <summary>
    /// ApplicationData/StarmadeRemake/settings.json: the saves live in the "saves" folder beside it.
    /// </summary>
    private static string GetSettingsPath()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "StarmadeRemake",
            FileName);
    }
}
