using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using StarmadeRemake.Core;
using Xunit;

namespace Game.Tests;

public class AudioTests
{
    [Fact]
    public void VolumesSetOnOneManagerComeBackOnTheNext()
    {
        // On Linux the ApplicationData folder is $XDG_CONFIG_HOME; here it doesn't exist yet, as
        // on a machine where nothing has made it.
        var root = Directory.CreateTempSubdirectory("audio-settings").FullName;
        var dir = Path.Combine(root, "config");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        try
        {

            var first = new AudioManager();
            first.MasterVolume = 0.25f;
            first.MusicVolume = 0.5f;
            first.SfxVolume = 0f;
            first.AmbientVolume = 1.5f; // out of range: kept as 1

            var second = new AudioManager();
            second.LoadSettings();
            Assert.Equal(0.25f, second.MasterVolume);
            Assert.Equal(0.5f, second.MusicVolume);
            Assert.Equal(0f, second.SfxVolume);
            Assert.Equal(1f, second.AmbientVolume);

            // A damaged file keeps the defaults instead of failing the start-up.
            var path = Path.Combine(dir, "StarmadeRemake", "audio.json");
            Assert.True(File.Exists(path));
            File.WriteAllText(path, "{ not json");
            var third = new AudioManager();
            third.LoadSettings();
            Assert.Equal(new AudioManager().MasterVolume, third.MasterVolume);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", TestEnvironment.ConfigHome);
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void PlayAndThrustCallsDoNotThrowWithoutAnAudioDevice()
    {
        var audio = new AudioManager();
        audio.LoadSettings();
        // No sound assets ship, so every sound is a silent placeholder; without a device none can be made.
        audio.LoadContent(new ContentManager(new GameServiceContainer(), "Content"));

        audio.StartMusic();
        audio.StartSpaceshipAmbient();
        audio.StartMusic();
        audio.SetThrusting(true, 1.4f);
        audio.PlayLaser();
        audio.SetBlackHoleProximity(0.5f);
        audio.SetIntenseProximity(0.5f);
        audio.SetPulsarProximity(1f);
        audio.SetMusicVolume(0f);
        for (int i = 0; i < 5; i++)
            audio.Update(0.5f);
        audio.SetThrusting(false, 0f);
        audio.MasterVolume = 0.3f;
        audio.Update(1f);
        audio.Dispose();
    }
}
