/*
 * Checks that GameSettings saved by Save come back unchanged from Load, and that Load returns
 * defaults when settings.json is missing or holds broken JSON. Settings are compared through their
 * JSON serialisation.
 */
using System.Text.Json;
using StarmadeRemake.Core;
using Xunit;

namespace Game.Tests;

public class SettingsTests
{
    private static string Json(GameSettings settings) => JsonSerializer.Serialize(settings);

    [Fact]
    public void AppliedSettingsSurviveARestartAndAMissingOrBrokenFileGivesDefaults()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StarmadeRemake");
        // Guards that ApplicationData resolves under the temp folder, so the real user settings
        // file is never read or overwritten.
        Assert.StartsWith(Path.GetTempPath(), folder);
        var file = Path.Combine(folder, "settings.json");
        var defaults = Json(new GameSettings());

        // Needs a fresh folder: a settings file left from an earlier run fails this assertion.
        Assert.False(File.Exists(file));
        Assert.Equal(defaults, Json(GameSettings.Load()));

        // What the settings menu stages and then saves with APPLY CHANGES.
        var settings = GameSettings.Load();
        settings.ResolutionWidth = 1920;
        settings.ResolutionHeight = 1080;
        settings.IsFullScreen = true;
        settings.ShadowQuality = GraphicsQuality.Off;
        settings.EnableFilmGrain = true;
        settings.EnableBloom = false;
        settings.Save();

        var loaded = GameSettings.Load();
        Assert.Equal(Json(settings), Json(loaded));
        Assert.NotEqual(defaults, Json(loaded));

        // Truncated JSON that cannot be parsed.
        File.WriteAllText(file, "{ \"resolutionWidth\": ");
        Assert.Equal(defaults, Json(GameSettings.Load()));
    }
}
