using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace StarmadeRemake.Core;

/// <summary>
/// Plays the game's music, the ship's ambience, the engine loop, turret lasers and the three
/// proximity layers (intense drone, black hole, pulsar), and keeps the player's four volumes.
/// Each sound is loaded from content when it exists and otherwise generated here as a short
/// waveform. On a machine without an audio device everything runs on silently.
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
    /// Loads every sound, one try per asset; a sound with no asset is generated instead.
    /// </summary>
    public void LoadContent(ContentManager content)
    {
        _music = LoadOrGenerate(content, "Audio/Music", GenerateMusic);
        _ambient = LoadOrGenerate(content, "Audio/ShipAmbient", GenerateShipHum);
        _engine = LoadOrGenerate(content, "Audio/Engine", GenerateEngine);
        _laser = LoadOrGenerate(content, "Audio/Laser", GenerateLaser);
        _intense = LoadOrGenerate(content, "Audio/IntenseDrone", GenerateIntenseDrone);
        _blackHole = LoadOrGenerate(content, "Audio/BlackHole", GenerateBlackHoleRumble);
        _pulsar = LoadOrGenerate(content, "Audio/Pulsar", GeneratePulsarPulses);

        _musicInstance = CreateLoop(_music);
        _ambientInstance = CreateLoop(_ambient);
        _engineInstance = CreateLoop(_engine);
        _intenseInstance = CreateLoop(_intense);
        _blackHoleInstance = CreateLoop(_blackHole);
        _pulsarInstance = CreateLoop(_pulsar);
        ApplyVolumes();
    }

    private SoundEffect? LoadOrGenerate(ContentManager content, string assetName, Func<float[]> generate)
    {
        if (_audioUnavailable)
            return null;

        try
        {
            return content.Load<SoundEffect>(assetName);
        }
        catch (Exception)
        {
            // No such asset: generated below
        }

        try
        {
            return new SoundEffect(ToPcm16(generate()), SampleRate, AudioChannels.Mono);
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

    // ---- Generated sounds: mono float samples in -1..1 at SampleRate. Loops are built so their
    // end joins their start: tones have whole cycles over the loop or fade across the seam.

    private static float[] Samples(float seconds) => new float[(int)(seconds * SampleRate)];

    /// <summary>
    /// Slow pad over four chords, 2 s each. Each chord sounds under a sin² window 4 s long, so
    /// neighbouring chords cross-fade and the windows add up to 1; the last chord's window wraps
    /// over the loop's start.
    /// </summary>
    private static float[] GenerateMusic()
    {
        float[][] chords =
        {
            new[] { 110.00f, 164.81f, 220.00f, 261.63f }, // A minor
            new[] { 87.31f, 130.81f, 174.61f, 220.00f },  // F major
            new[] { 130.81f, 196.00f, 261.63f, 329.63f }, // C major
            new[] { 98.00f, 146.83f, 196.00f, 246.94f }   // G major
        };
        const float step = 2f;
        var samples = Samples(chords.Length * step);
        int n = samples.Length;
        int window = (int)(2 * step * SampleRate);
        for (int c = 0; c < chords.Length; c++)
        {
            int start = (int)(c * step * SampleRate);
            for (int k = 0; k < window; k++)
            {
                float t = k / (float)SampleRate;
                float w = MathF.Sin(MathF.PI * k / window);
                w *= w;
                float v = 0f;
                foreach (float f in chords[c])
                {
                    // A slightly detuned second voice gives the pad a slow shimmer.
                    v += MathF.Sin(MathHelper.TwoPi * f * t) + 0.5f * MathF.Sin(MathHelper.TwoPi * f * 1.003f * t);
                }
                samples[(start + k) % n] += 0.12f * w * v / chords[c].Length;
            }
        }
        return samples;
    }

    /// <summary>
    /// Low hum of the ship's systems: 50 Hz mains-like tone with harmonics and a slow beat
    /// (whole cycles over 2 s), plus soft filtered noise.
    /// </summary>
    private static float[] GenerateShipHum()
    {
        var samples = Samples(2f);
        var noise = FilteredNoise(samples.Length, 0.02f, 1);
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)SampleRate;
            float beat = 0.8f + 0.2f * MathF.Sin(MathHelper.TwoPi * 1f * t);
            float tone = MathF.Sin(MathHelper.TwoPi * 50f * t)
                       + 0.5f * MathF.Sin(MathHelper.TwoPi * 100.5f * t)
                       + 0.25f * MathF.Sin(MathHelper.TwoPi * 150f * t);
            samples[i] = 0.25f * beat * tone + 0.3f * noise[i];
        }
        return samples;
    }

    /// <summary>
    /// Engine roar: a rough 60 Hz sawtooth over louder low-passed noise. Pitch follows thrust.
    /// </summary>
    private static float[] GenerateEngine()
    {
        var samples = Samples(1f);
        var noise = FilteredNoise(samples.Length, 0.08f, 2);
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)SampleRate;
            float saw = 2f * (t * 60f - MathF.Floor(t * 60f + 0.5f));
            float flutter = 0.85f + 0.15f * MathF.Sin(MathHelper.TwoPi * 12f * t);
            samples[i] = 0.25f * saw * flutter + 0.6f * noise[i];
        }
        return samples;
    }

    /// <summary>
    /// Laser zap: a square-ish tone falling from 1800 Hz to 250 Hz in 0.25 s, decaying fast.
    /// </summary>
    private static float[] GenerateLaser()
    {
        var samples = Samples(0.25f);
        float phase = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            float p = i / (float)samples.Length;
            float freq = MathHelper.Lerp(1800f, 250f, MathF.Sqrt(p));
            phase += MathHelper.TwoPi * freq / SampleRate;
            float tone = MathF.Tanh(3f * MathF.Sin(phase));
            float env = MathF.Exp(-5f * p) * MathF.Min(1f, i / 50f);
            samples[i] = 0.5f * tone * env;
        }
        return samples;
    }

    /// <summary>
    /// Tense drone: a dissonant low cluster (beating tones) with a 0.5 Hz swell.
    /// </summary>
    private static float[] GenerateIntenseDrone()
    {
        var samples = Samples(4f);
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)SampleRate;
            float swell = 0.7f + 0.3f * MathF.Sin(MathHelper.TwoPi * 0.5f * t);
            float v = MathF.Sin(MathHelper.TwoPi * 73.25f * t)
                    + MathF.Sin(MathHelper.TwoPi * 77.75f * t)
                    + 0.6f * MathF.Sin(MathHelper.TwoPi * 146.5f * t)
                    + 0.4f * MathF.Sin(MathHelper.TwoPi * 155.5f * t);
            samples[i] = 0.18f * swell * v;
        }
        return samples;
    }

    /// <summary>
    /// Black hole: very low 30 Hz rumble with deep noise, breathing once every 4 s.
    /// </summary>
    private static float[] GenerateBlackHoleRumble()
    {
        var samples = Samples(4f);
        var noise = FilteredNoise(samples.Length, 0.01f, 3);
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)SampleRate;
            float breath = 0.6f + 0.4f * MathF.Sin(MathHelper.TwoPi * 0.25f * t);
            float v = MathF.Sin(MathHelper.TwoPi * 30f * t) + 0.5f * MathF.Sin(MathHelper.TwoPi * 45.25f * t);
            samples[i] = breath * (0.35f * v + 0.8f * noise[i]);
        }
        return samples;
    }

    /// <summary>
    /// Pulsar: sharp ticks four times a second, each a short decaying 900 Hz burst over a faint
    /// 220 Hz tone.
    /// </summary>
    private static float[] GeneratePulsarPulses()
    {
        var samples = Samples(2f);
        const float period = 0.25f;
        for (int i = 0; i < samples.Length; i++)
        {
            float t = i / (float)SampleRate;
            float sinceTick = t % period;
            float tick = MathF.Exp(-sinceTick * 40f) * MathF.Sin(MathHelper.TwoPi * 900f * sinceTick);
            samples[i] = 0.6f * tick + 0.08f * MathF.Sin(MathHelper.TwoPi * 220f * t);
        }
        return samples;
    }

    /// <summary>
    /// White noise through a one-pole low-pass (smaller alpha = darker), normalised to about
    /// -1..1. The filter runs over the buffer twice so the end flows into the start.
    /// </summary>
    private static float[] FilteredNoise(int length, float alpha, int seed)
    {
        var random = new Random(seed);
        var white = new float[length];
        for (int i = 0; i < length; i++)
            white[i] = random.NextSingle() * 2f - 1f;

        var result = new float[length];
        float y = 0f, peak = 1e-6f;
        for (int pass = 0; pass < 2; pass++)
        {
            for (int i = 0; i < length; i++)
            {
                y += alpha * (white[i] - y);
                result[i] = y;
                if (pass == 1)
                    peak = Math.Max(peak, Math.Abs(y));
            }
        }
        for (int i = 0; i < length; i++)
            result[i] /= peak;
        return result;
    }

    private static byte[] ToPcm16(float[] samples)
    {
        var pcm = new byte[samples.Length * 2];
        for (int i = 0; i < samples.Length; i++)
        {
            short s = (short)(MathHelper.Clamp(samples[i], -1f, 1f) * short.MaxValue);
            pcm[2 * i] = (byte)s;
            pcm[2 * i + 1] = (byte)(s >> 8);
        }
        return pcm;
    }
}
