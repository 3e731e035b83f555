using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace StarmadeRemake.Core;

/// <summary>
/// Plays the game's music, the ship's ambience, the engine loop, turret lasers and the three
/// proximity layers (intense drone, black hole, pulsar), and keeps the player's four volumes.
/// Each sound is loaded from content when it exists and otherwise stands in as a short silent
/// placeholder. On a machine without an audio device everything runs on silently.
/// </summary>
public class AudioManager : IDisposable
{
    private const int SampleRate = 22050;

    // Loudness changes per second while a layer follows its target, so thrust and proximity
    // steps fade instead of clicking.
    private const float EngineFadeRate = 3f;
    private const float ProximityFadeRate = 1f;
    private const float MusicDuckRate = 0.5f;

    private SoundEffect? _music, _ambient, _engine, _laser, _intense, _blackHole, _pulsar;
    private SoundEffectInstance? _musicInstance, _ambientInstance, _engineInstance;
    private SoundEffectInstance? _intenseInstance, _blackHoleInstance, _pulsarInstance;

    // Set once when the first sound can't be created (no device, OpenAL missing); no sound is
    // tried again after that.
    private bool _audioUnavailable;

    private float _masterVolume = 1f;
    private float _musicVolume = 0.7f;
    private float _sfxVolume = 0.8f;
    private float _ambientVolume = 0.6f;

    // Targets set by the callers and the levels that follow them in Update.
    private float _musicDuckTarget = 1f, _musicDuck = 1f;
    private float _engineTarget, _engineLevel;
    private float _intenseTarget, _intenseLevel;
    private float _blackHoleTarget, _blackHoleLevel;
    private float _pulsarTarget, _pulsarLevel;

    public float MasterVolume { get => _masterVolume; set => SetVolume(ref _masterVolume, value); }
    public float MusicVolume { get => _musicVolume; set => SetVolume(ref _musicVolume, value); }
    public float SfxVolume { get => _sfxVolume; set => SetVolume(ref _sfxVolume, value); }
    public float AmbientVolume { get => _ambientVolume; set => SetVolume(ref _ambientVolume, value); }

    /// <summary>
    /// The volumes live in their own file beside the game settings, so saving the settings
    /// never overwrites them. The path is worked out on each use. DoNotVerify keeps it absolute
    /// while the folder doesn't exist yet (the default option then gives "").
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "StarmadeRemake",
        "audio.json");

    private sealed class AudioSettings
    {
        public float MasterVolume { get; set; } = 1f;
        public float MusicVolume { get; set; } = 0.7f;
        public float SfxVolume { get; set; } = 0.8f;
        public float AmbientVolume { get; set; } = 0.6f;
    }

    /// <summary>
    /// Reads the volumes the setters stored. A missing or unreadable file keeps the defaults.
    /// </summary>
    public void LoadSettings()
    {
        try
        {
            if (!File.Exists(SettingsPath))
                return;
            var data = JsonSerializer.Deserialize<AudioSettings>(File.ReadAllText(SettingsPath));
            if (data == null)
                return;
            _masterVolume = MathHelper.Clamp(data.MasterVolume, 0f, 1f);
            _musicVolume = MathHelper.Clamp(data.MusicVolume, 0f, 1f);
            _sfxVolume = MathHelper.Clamp(data.SfxVolume, 0f, 1f);
            _ambientVolume = MathHelper.Clamp(data.AmbientVolume, 0f, 1f);
            ApplyVolumes();
        }
        catch (Exception)
        {
            // Keep the defaults
        }
    }

    private void SaveSettings()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            var data = new AudioSettings
            {
                MasterVolume = _masterVolume,
                MusicVolume = _musicVolume,
                SfxVolume = _sfxVolume,
                AmbientVolume = _ambientVolume
            };
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(data));
        }
        catch (Exception)
        {
            // The volumes still apply for this run
        }
    }

    /// <summary>
    /// Clamps to 0..1, applies the new volume to what is playing and stores it when it changed.
    /// </summary>
    private void SetVolume(ref float field, float value)
    {
        value = MathHelper.Clamp(value, 0f, 1f);
        if (field == value)
            return;
        field = value;
        ApplyVolumes();
        SaveSettings();
    }

    /// <summary>
    /// Loads every sound, one try per asset; a sound with no asset gets a silent placeholder.
    /// </summary>
    public void LoadContent(ContentManager content)
    {
        _music = LoadOrPlaceholder(content, "Audio/Music");
        _ambient = LoadOrPlaceholder(content, "Audio/ShipAmbient");
        _engine = LoadOrPlaceholder(content, "Audio/Engine");
        _laser = LoadOrPlaceholder(content, "Audio/Laser");
        _intense = LoadOrPlaceholder(content, "Audio/IntenseDrone");
        _blackHole = LoadOrPlaceholder(content, "Audio/BlackHole");
        _pulsar = LoadOrPlaceholder(content, "Audio/Pulsar");

        _musicInstance = CreateLoop(_music);
        _ambientInstance = CreateLoop(_ambient);
        _engineInstance = CreateLoop(_engine);
        _intenseInstance = CreateLoop(_intense);
        _blackHoleInstance = CreateLoop(_blackHole);
        _pulsarInstance = CreateLoop(_pulsar);
        ApplyVolumes();
    }

    private SoundEffect? LoadOrPlaceholder(ContentManager content, string assetName)
    {
        if (_audioUnavailable)
            return null;

        try
        {
            return content.Load<SoundEffect>(assetName);
        }
        catch (Exception)
        {
            // No such asset: a silent placeholder below
        }

        try
        {
            // A tenth of a second of 16-bit silence, the same for every missing sound
            return new SoundEffect(new byte[SampleRate / 10 * 2], SampleRate, AudioChannels.Mono);
        }
        catch (Exception ex)
        {
            // NoAudioHardwareException without a device; OpenAL failing to load shows as other
            // exceptions. Either way the game runs on without sound.
            _audioUnavailable = true;
            Console.WriteLine($"[Audio] No audio output, running silently: {ex.Message}");
            return null;
        }
    }

    private SoundEffectInstance? CreateLoop(SoundEffect? effect)
    {
        if (effect == null || _audioUnavailable)
            return null;
        try
        {
            var instance = effect.CreateInstance();
            instance.IsLooped = true;
            return instance;
        }
        catch (NoAudioHardwareException ex)
        {
            // The sound data loaded but OpenAL has no context to play it in: run on silently.
            _audioUnavailable = true;
            Console.WriteLine($"[Audio] No audio output, running silently: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Starts the music loop; music already playing keeps playing.
    /// </summary>
    public void StartMusic()
    {
        if (_musicInstance != null && _musicInstance.State != SoundState.Playing)
            _musicInstance.Play();
    }

    /// <summary>
    /// Starts the ship's ambient hum; already playing keeps playing.
    /// </summary>
    public void StartSpaceshipAmbient()
    {
        if (_ambientInstance != null && _ambientInstance.State != SoundState.Playing)
            _ambientInstance.Play();
    }

    /// <summary>
    /// The engine loop follows the thrust: silent when not thrusting, louder and higher with
    /// intensity (0..1).
    /// </summary>
    public void SetThrusting(bool isThrusting, float intensity)
    {
        _engineTarget = isThrusting ? MathHelper.Clamp(intensity, 0f, 1f) : 0f;
    }

    /// <summary>
    /// One laser shot.
    /// </summary>
    public void PlayLaser()
    {
        // A small random pitch keeps rapid fire from sounding identical.
        float pitch = (Random.Shared.NextSingle() - 0.5f) * 0.2f;
        if (!_audioUnavailable)
            _laser?.Play(_masterVolume * _sfxVolume, pitch, 0f);
    }

    public void SetIntenseProximity(float proximity) => _intenseTarget = MathHelper.Clamp(proximity, 0f, 1f);
    public void SetBlackHoleProximity(float proximity) => _blackHoleTarget = MathHelper.Clamp(proximity, 0f, 1f);
    public void SetPulsarProximity(float proximity) => _pulsarTarget = MathHelper.Clamp(proximity, 0f, 1f);

    /// <summary>
    /// Ducking factor for the music (0 = muted, 1 = full), on top of the player's MusicVolume.
    /// </summary>
    public void SetMusicVolume(float volume) => _musicDuckTarget = MathHelper.Clamp(volume, 0f, 1f);

    /// <summary>
    /// Moves each layer's loudness toward its target and applies the volumes.
    /// </summary>
    public void Update(float deltaTime)
    {
        _musicDuck = Approach(_musicDuck, _musicDuckTarget, MusicDuckRate * deltaTime);
        _engineLevel = Approach(_engineLevel, _engineTarget, EngineFadeRate * deltaTime);
        _intenseLevel = Approach(_intenseLevel, _intenseTarget, ProximityFadeRate * deltaTime);
        _blackHoleLevel = Approach(_blackHoleLevel, _blackHoleTarget, ProximityFadeRate * deltaTime);
        _pulsarLevel = Approach(_pulsarLevel, _pulsarTarget, ProximityFadeRate * deltaTime);

        if (_engineInstance != null)
            _engineInstance.Pitch = MathHelper.Lerp(-0.4f, 0.4f, _engineLevel);

        PlayWhileAudible(_engineInstance, _engineLevel);
        PlayWhileAudible(_intenseInstance, _intenseLevel);
        PlayWhileAudible(_blackHoleInstance, _blackHoleLevel);
        PlayWhileAudible(_pulsarInstance, _pulsarLevel);
        ApplyVolumes();
    }

    private static float Approach(float current, float target, float step)
    {
        if (current < target)
            return Math.Min(current + step, target);
        return Math.Max(current - step, target);
    }

    /// <summary>
    /// A layer plays while its level is above zero and pauses when it has faded out.
    /// </summary>
    private static void PlayWhileAudible(SoundEffectInstance? instance, float level)
    {
        if (instance == null)
            return;
        if (level > 0f && instance.State != SoundState.Playing)
            instance.Play();
        else if (level <= 0f && instance.State == SoundState.Playing)
            instance.Pause();
    }

    private void ApplyVolumes()
    {
        SetInstanceVolume(_musicInstance, _masterVolume * _musicVolume * _musicDuck);
        SetInstanceVolume(_ambientInstance, _masterVolume * _ambientVolume);
        SetInstanceVolume(_engineInstance, _masterVolume * _sfxVolume * _engineLevel);
        SetInstanceVolume(_intenseInstance, _masterVolume * _ambientVolume * _intenseLevel);
        SetInstanceVolume(_blackHoleInstance, _masterVolume * _ambientVolume * _blackHoleLevel);
        SetInstanceVolume(_pulsarInstance, _masterVolume * _ambientVolume * _pulsarLevel);
    }

    private static void SetInstanceVolume(SoundEffectInstance? instance, float volume)
    {
        if (instance != null)
            instance.Volume = MathHelper.Clamp(volume, 0f, 1f);
    }

    public void Dispose()
    {
        foreach (var instance in new[] { _musicInstance, _ambientInstance, _engineInstance, _intenseInstance, _blackHoleInstance, _pulsarInstance })
        {
            instance?.Stop();
            instance?.Dispose();
        }
        foreach (var effect in new[] { _music, _ambient, _engine, _laser, _intense, _blackHole, _pulsar })
        {
            effect?.Dispose();
        }
        _musicInstance = _ambientInstance = _engineInstance = _intenseInstance = _blackHoleInstance = _pulsarInstance = null;
        _music = _ambient = _engine = _laser = _intense = _blackHole = _pulsar = null;
    }
}
