/*
 * Runs the settings screen: a slowly turning galaxy, nebula and starfield backdrop under a 2D
 * panel of audio sliders, graphics options split into Display, Quality and Effects tabs, and a
 * read-only controls list. Each Update first rebuilds the rows' display strings from AudioManager
 * and the loaded GameSettings, then handles mouse drags, tab switches, mouse clicks and keys in
 * that order, and an active drag blocks all but Back. Audio rows write straight to AudioManager,
 * while graphics rows edit the in-memory GameSettings and reach the GraphicsDeviceManager and disk
 * only when an APPLY CHANGES row is activated. The drawing code and the mouse hit tests compute
 * the same layout from the same constants, so both must change together.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using System;
using System.Linq;
using System.Collections.Generic;

namespace StarmadeRemake.GameStates;

/// <summary>
/// Enter must run before DrawUI because the fonts and the pixel texture are created there, and Exit
/// disposes them again.
/// </summary>
public class SettingsMenuState : IGameState
{
    /// <summary>
    /// Supplies the graphics device, content, audio manager, galaxy, renderers and state manager
    /// that this screen reads and drives.
    /// </summary>
    private readonly Game1 _game;
    /// <summary>
    /// The backdrop camera stays at the origin and only turns; DrawBackground sets its yaw and
    /// pitch each frame from _backgroundRotation.
    /// </summary>
    private readonly Camera3D _menuCamera;
    private readonly StarfieldRenderer _starfieldRenderer;
    private readonly NebulaRenderer _nebulaRenderer;
    private readonly GalaxyRenderer _galaxyRenderer;
    /// <summary>
    /// These three are created in Enter and disposed in Exit; the null! initializers only satisfy
    /// nullability until Enter runs.
    /// </summary>
    private Texture2D _pixelTexture = null!;
    private BitmapFont _font = null!;
    private BitmapFont _titleFont = null!;
    
    /// <summary>
    /// Enter resets _selectedIndex and the graphics tab but not this field, so the category last
    /// shown is kept between Enter calls on the same instance.
    /// </summary>
    private SettingsCategory _currentCategory = SettingsCategory.Audio;
    private int _selectedIndex = 0;
    /// <summary>
    /// Seconds since Enter; it drives the title glow and the selection pulse.
    /// </summary>
    private float _menuAnimationTime = 0;
    private GraphicsTab _currentGraphicsTab = GraphicsTab.Display;
    /// <summary>
    /// Tracks one mouse drag on a slider; -1 means no row is being dragged, and while the flag is
    /// set, keyboard navigation, category and tab switching, click handling and keyboard adjustment
    /// are all skipped.
    /// </summary>
    private bool _isDraggingSlider = false;
    private int _draggingSettingIndex = -1;
    /// <summary>
    /// Grows by 0.1 radians per second in Update and drives both the backdrop yaw and its pitch
    /// sway.
    /// </summary>
    private float _backgroundRotation = 0f;
    /// <summary>
    /// Loaded once in the constructor; graphics rows edit this object, and only
    /// ApplyGraphicsSettings pushes it to the device and saves it, so unapplied edits stay here for
    /// as long as this instance lives.
    /// </summary>
    private GameSettings _gameSettings;
    /// <summary>
    /// Index into GameSettings.GetCommonResolutions for the pending resolution; it keeps 0 when the
    /// saved size matches no entry, so the first entry is then shown as pending.
    /// </summary>
    private int _resolutionIndex = 0;
    
    // HUD color scheme
    private static readonly Color HudPanel = new Color(10, 20, 30, 200);
    /// <summary>
    /// These colors are multiplied by floats when drawn, which scales alpha along with RGB to fade
    /// them.
    /// </summary>
    private static readonly Color HudPrimary = new Color(80, 200, 255);
    private static readonly Color HudAccent = new Color(120, 180, 255);
    private static readonly Color HudDim = new Color(100, 120, 140);
    private static readonly Color HudHighlight = new Color(150, 220, 255);
    private static readonly Color HudSuccess = new Color(80, 255, 120);
    
    /// <summary>
    /// Holds only the Audio and Controls lists; Graphics rows are kept per tab in
    /// _graphicsSettings, and GetActiveSettingsList routes Graphics there because this dictionary
    /// has no Graphics key.
    /// </summary>
    private readonly Dictionary<SettingsCategory, List<SettingItem>> _settings = new();
    private readonly Dictionary<GraphicsTab, List<SettingItem>> _graphicsSettings = new();
    
    /// <summary>
    /// Member order matters: HandleInput wraps with modulo 3, and the tab drawing and hit tests map
    /// slot i to (SettingsCategory)i, so these entries must stay in the order of the AUDIO,
    /// GRAPHICS, CONTROLS labels.
    /// </summary>
    private enum SettingsCategory
    {
        Audio,
        Graphics,
        Controls
    }
    
    /// <summary>
    /// Same contract as SettingsCategory: Z/X wrap with modulo 3 and slot i of the DISPLAY,
    /// QUALITY, EFFECTS strip maps to (GraphicsTab)i.
    /// </summary>
    private enum GraphicsTab
    {
        Display,
        Quality,
        Effects
    }

    /// <summary>
    /// One row of a list. Because it is a struct, reading it from a List gives a copy, so any
    /// change to Value must be written back with list[i] = item, as RefreshSettings does.
    /// </summary>
    private struct SettingItem
    {
        public string Label;
        /// <summary>
        /// Display text rebuilt by RefreshSettings; it starts empty and stays empty for rows that
        /// code leaves blank, such as APPLY CHANGES and the Controls lines.
        /// </summary>
        public string Value;
        /// <summary>
        /// Audio rows forward the new value to AudioManager here, while graphics rows are changed
        /// through AdjustGraphicsSetting's index cases rather than through these delegates.
        /// </summary>
        public Action<float> AdjustAction;
        public Func<float> GetValue;
        /// <summary>
        /// Min, Max and Step bound and pace audio adjustment; rows whose Max is not above Min are
        /// not draggable in HandleMouseSliderDrag.
        /// </summary>
        public float Min;
        public float Max;
        public float Step;
        /// <summary>
        /// "P0" selects the hand-built percent display in RefreshSettings, and an empty Format
        /// leaves Value untouched there.
        /// </summary>
        public string Format;

        /// <summary>
        /// The defaults describe a 0 to 1 value stepped by 0.05 with no decimals; every row built
        /// in InitializeSettings passes all eight arguments explicitly, so the defaults are not
        /// used by them.
        /// </summary>
        public SettingItem(string label, Action<float> adjust, Func<float> getValue, float min = 0f, float max = 1f, float step = 0.05f, string format = "F0")
        {
            Label = label;
            Value = "";
            AdjustAction = adjust;
            GetValue = getValue;
            Min = min;
            Max = max;
            Step = step;
            Format = format;
        }
    }
    
    /// <summary>
    /// Builds everything except the per-Enter GPU resources: loads saved settings, finds the
    /// matching resolution index, sets up the backdrop camera and renderers, then the row lists.
    /// </summary>
    public SettingsMenuState(Game1 game)
    {
        _game = game;
        _gameSettings = GameSettings.Load();
        
        // Find current resolution in list
        var resolutions = GameSettings.GetCommonResolutions();
        // Linear search for an entry with the saved width and height; the first match wins and
        // ends the loop.
        for (int i = 0; i < resolutions.Length; i++)
        {
            if (resolutions[i].Width == _gameSettings.ResolutionWidth && resolutions[i].Height == _gameSettings.ResolutionHeight)
            {
                _resolutionIndex = i;
                break;
            }
        }
        
        // Initialize animated background
        _menuCamera = new Camera3D(Microsoft.Xna.Framework.Vector3.Zero);
        _menuCamera.Yaw = 0f;
        // -0.3 is the base pitch in radians; DrawBackground adds a sway of up to 0.1 around it.
        _menuCamera.Pitch = -0.3f;
        // The aspect ratio is taken from the viewport here and refreshed again only in
        // ApplyGraphicsSettings after the back buffer changes.
        _menuCamera.UpdateAspectRatio(game.GraphicsDevice.Viewport.Width, game.GraphicsDevice.Viewport.Height);
        
        _starfieldRenderer = new StarfieldRenderer(game.GraphicsDevice, 5000);
        _nebulaRenderer = new NebulaRenderer(game.GraphicsDevice);
        // The nebula renderer loads its content here so that its first Draw in DrawBackground has
        // what it needs.
        _nebulaRenderer.LoadContent(game.Content);
        _galaxyRenderer = new GalaxyRenderer(game.GraphicsDevice);
        
        InitializeSettings();
    }
    
    /// <summary>
    /// Builds the row lists. In the Graphics lists row position is the contract: RefreshSettings
    /// and AdjustGraphicsSetting both switch on the row index, so inserting or reordering a row
    /// needs matching changes in both switches, and APPLY CHANGES must stay at the index each
    /// switch expects (3, 5 and 9).
    /// </summary>
    private void InitializeSettings()
    {
        _settings[SettingsCategory.Audio] = new List<SettingItem>
        {
            new("MASTER VOLUME", v => _game.AudioManager.MasterVolume = v, () => _game.AudioManager.MasterVolume, 0.0f, 1.0f, 0.05f, "P0"),
            new("MUSIC VOLUME", v => _game.AudioManager.MusicVolume = v, () => _game.AudioManager.MusicVolume, 0.0f, 1.0f, 0.05f, "P0"),
            new("SFX VOLUME", v => _game.AudioManager.SfxVolume = v, () => _game.AudioManager.SfxVolume, 0.0f, 1.0f, 0.05f, "P0"),
            new("AMBIENT VOLUME", v => _game.AudioManager.AmbientVolume = v, () => _game.AudioManager.AmbientVolume, 0.0f, 1.0f, 0.05f, "P0"),
        };
        
        // RESOLUTION and APPLY CHANGES carry no-op delegates and a 0 to 0 range; what they do
        // lives in AdjustGraphicsSetting's index cases.
        _graphicsSettings[GraphicsTab.Display] = new List<SettingItem>
        {
            new("RESOLUTION", v => { }, () => 0f, 0f, 0f, 0f, ""),
            new("FULLSCREEN", v => _gameSettings.IsFullScreen = v > 0.5f, () => _gameSettings.IsFullScreen ? 1f : 0f, 0f, 1f, 1f, ""),
            new("VSYNC", v => _gameSettings.VSync = v > 0.5f, () => _gameSettings.VSync ? 1f : 0f, 0f, 1f, 1f, ""),
            new("APPLY CHANGES", v => { }, () => 0f, 0f, 0f, 0f, ""),
        };
        
        // The range 0 to 3 with step 1 matches the four labels GetQualityString produces, OFF
        // through HIGH.
        _graphicsSettings[GraphicsTab.Quality] = new List<SettingItem>
        {
            new("POST-PROCESSING", v => _gameSettings.PostProcessingQuality = (GraphicsQuality)(int)v, () => (int)_gameSettings.PostProcessingQuality, 0f, 3f, 1f, ""),
            new("SHADER QUALITY", v => _gameSettings.ShaderQuality = (GraphicsQuality)(int)v, () => (int)_gameSettings.ShaderQuality, 0f, 3f, 1f, ""),
            new("PARTICLE QUALITY", v => _gameSettings.ParticleQuality = (GraphicsQuality)(int)v, () => (int)_gameSettings.ParticleQuality, 0f, 3f, 1f, ""),
            new("TERRAIN TEXTURES", v => _gameSettings.TerrainTextureQuality = (GraphicsQuality)(int)v, () => (int)_gameSettings.TerrainTextureQuality, 0f, 3f, 1f, ""),
            new("SHADOW QUALITY", v => _gameSettings.ShadowQuality = (GraphicsQuality)(int)v, () => (int)_gameSettings.ShadowQuality, 0f, 3f, 1f, ""),
            new("APPLY CHANGES", v => { }, () => 0f, 0f, 0f, 0f, ""),
        };
        
        // Effects rows are on/off toggles stored as 0 or 1; AdjustGraphicsSetting flips the
        // booleans directly by row index.
        _graphicsSettings[GraphicsTab.Effects] = new List<SettingItem>
        {
            new("LENS FLARE", v => _gameSettings.EnableLensFlare = v > 0.5f, () => _gameSettings.EnableLensFlare ? 1f : 0f, 0f, 1f, 1f, ""),
            new("BLOOM", v => _gameSettings.EnableBloom = v > 0.5f, () => _gameSettings.EnableBloom ? 1f : 0f, 0f, 1f, 1f, ""),
            new("VIGNETTE", v => _gameSettings.EnableVignette = v > 0.5f, () => _gameSettings.EnableVignette ? 1f : 0f, 0f, 1f, 1f, ""),
            new("BLACK HOLE LENSING", v => _gameSettings.EnableBlackHoleLensing = v > 0.5f, () => _gameSettings.EnableBlackHoleLensing ? 1f : 0f, 0f, 1f, 1f, ""),
            new("ATMOSPHERE", v => _gameSettings.EnableAtmosphere = v > 0.5f, () => _gameSettings.EnableAtmosphere ? 1f : 0f, 0f, 1f, 1f, ""),
            new("CLOUDS", v => _gameSettings.EnableClouds = v > 0.5f, () => _gameSettings.EnableClouds ? 1f : 0f, 0f, 1f, 1f, ""),
            new("CHROMATIC ABERRATION", v => _gameSettings.EnableChromaticAberration = v > 0.5f, () => _gameSettings.EnableChromaticAberration ? 1f : 0f, 0f, 1f, 1f, ""),
            new("FILM GRAIN", v => _gameSettings.EnableFilmGrain = v > 0.5f, () => _gameSettings.EnableFilmGrain ? 1f : 0f, 0f, 1f, 1f, ""),
            new("TRIPLANAR MAPPING", v => _gameSettings.EnableTriplanarMapping = v > 0.5f, () => _gameSettings.EnableTriplanarMapping ? 1f : 0f, 0f, 1f, 1f, ""),
            new("APPLY CHANGES", v => { }, () => 0f, 0f, 0f, 0f, ""),
        };
        
        // These rows are display text only: no-op delegates, 0 to 0 ranges and an empty Format, so
        // RefreshSettings leaves their Value empty and the slider drag code skips them.
        _settings[SettingsCategory.Controls] = new List<SettingItem>
        {
            new("FLIGHT CONTROLS", v => { }, () => 0f, 0f, 0f, 0f, ""),
            new("WASD/ARROWS: MOVE", v => { }, () => 0f, 0f, 0f, 0f, ""),
            new("SPACE: UP | C: DOWN", v => { }, () => 0f, 0f, 0f, 0f, ""),
            new("SHIFT: WARP BOOST", v => { }, () => 0f, 0f, 0f, 0f, ""),
            new("ESC: MENU", v => { }, () => 0f, 0f, 0f, 0f, ""),
        };
    }
    
    /// <summary>
    /// Allocates GPU resources each time the state is entered; Exit disposes them, so Enter and
    /// Exit must stay paired to avoid leaks or drawing with disposed objects.
    /// </summary>
    public void Enter()
    {
        _pixelTexture = new Texture2D(_game.GraphicsDevice, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });
        _font = new BitmapFont(_game.GraphicsDevice, 8, 14);
        _titleFont = new BitmapFont(_game.GraphicsDevice, 12, 20);
        // Resets the animation clock, the selection and the graphics tab, frees the mouse so the
        // cursor can hover and drag, and fills Value strings so the first DrawUI already shows
        // text.
        _menuAnimationTime = 0;
        _selectedIndex = 0;
        _currentGraphicsTab = GraphicsTab.Display;
        
        // Release mouse capture for menu
        InputManager.ReleaseMouse();
        
        // Refresh settings from current game state
        RefreshSettings();
    }
    
    /// <summary>
    /// Graphics resolves through the current tab, and every other category indexes _settings. The
    /// list returned is the stored one, so index writes through it update the kept rows.
    /// </summary>
    private List<SettingItem> GetActiveSettingsList()
    {
        return _currentCategory == SettingsCategory.Graphics ? _graphicsSettings[_currentGraphicsTab] : _settings[_currentCategory];
    }
    
    public void Exit()
    {
        // The null-conditional calls let Exit run without throwing even if Enter never assigned
        // these fields.
        _font?.Dispose();
        _titleFont?.Dispose();
        _pixelTexture?.Dispose();
    }
    
    /// <summary>
    /// Per frame: advance the animation clocks, rebuild display strings, update the galaxy, then
    /// handle input. Because strings are rebuilt before input, a change made this frame appears in
    /// Value on the next frame.
    /// </summary>
    public void Update(GameTime gameTime)
    {
        // dt is in seconds, so every animation rate in this class is per second.
        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _menuAnimationTime += dt;
        
        // Update background rotation
        _backgroundRotation += dt * 0.1f;
        
        // Refresh displayed setting values
        RefreshSettings();
        
        // Update galaxy for background
        if (_game.Galaxy != null)
            _galaxyRenderer.Update(_game.Galaxy, Vector3.Zero, dt);
        
        HandleInput(dt);
    }
    
    /// <summary>
    /// Rewrites Value on the rows of the active list only; rows of the other graphics tabs keep
    /// whatever text they had when they were last active.
    /// </summary>
    private void RefreshSettings()
    {
        // Sync settings with actual game state
        var categorySettings = GetActiveSettingsList();
        // Clamps the selection into the active list's range; Math.Max makes the upper bound 0 for
        // an empty list. For example, index 7 against the four Display rows becomes 3.
        _selectedIndex = Math.Clamp(_selectedIndex, 0, Math.Max(0, categorySettings.Count - 1));
        
        for (int i = 0; i < categorySettings.Count; i++)
        {
            var setting = categorySettings[i];
            
            // Handle graphics tabs differently
            if (_currentCategory == SettingsCategory.Graphics)
            {
                // Cases mirror the row positions in InitializeSettings; a row index with no case
                // keeps its old Value.
                switch (_currentGraphicsTab)
                {
                    case GraphicsTab.Display:
                        switch (i)
                        {
                            case 0: // Resolution
                                if (i == 0)
                                {
                                    // Show the current resolution based on the pending _resolutionIndex
                                    var res = GameSettings.GetCommonResolutions()[_resolutionIndex];
                                    // Shows the pending resolution from _resolutionIndex, which
                                    // can differ from the current back buffer until Apply; a 1280
                                    // by 720 entry reads "1280x720".
                                    setting.Value = $"{res.Width}x{res.Height}";
                                }
                                break;
                            case 1: // Fullscreen
                                setting.Value = _gameSettings.IsFullScreen ? "ON" : "OFF";
                                break;
                            case 2: // VSync
                                setting.Value = _gameSettings.VSync ? "ON" : "OFF";
                                break;
                            case 3: // Apply
                                setting.Value = "";
                                break;
                        }
                        break;
                    
                    case GraphicsTab.Quality:
                        switch (i)
                        {
                            case 0:
                                setting.Value = GetQualityString(_gameSettings.PostProcessingQuality);
                                break;
                            case 1:
                                setting.Value = GetQualityString(_gameSettings.ShaderQuality);
                                break;
                            case 2:
                                setting.Value = GetQualityString(_gameSettings.ParticleQuality);
                                break;
                            case 3:
                                setting.Value = GetQualityString(_gameSettings.TerrainTextureQuality);
                                break;
                            case 4:
                                setting.Value = GetQualityString(_gameSettings.ShadowQuality);
                                break;
                            case 5:
                                setting.Value = "";
                                break;
                        }
                        break;
                    
                    case GraphicsTab.Effects:
                        switch (i)
                        {
                            case 0:
                                setting.Value = _gameSettings.EnableLensFlare ? "ON" : "OFF";
                                break;
                            case 1:
                                setting.Value = _gameSettings.EnableBloom ? "ON" : "OFF";
                                break;
                            case 2:
                                setting.Value = _gameSettings.EnableVignette ? "ON" : "OFF";
                                break;
                            case 3:
                                setting.Value = _gameSettings.EnableBlackHoleLensing ? "ON" : "OFF";
                                break;
                            case 4:
                                setting.Value = _gameSettings.EnableAtmosphere ? "ON" : "OFF";
                                break;
                            case 5:
                                setting.Value = _gameSettings.EnableClouds ? "ON" : "OFF";
                                break;
                            case 6:
                                setting.Value = _gameSettings.EnableChromaticAberration ? "ON" : "OFF";
                                break;
                            case 7:
                                setting.Value = _gameSettings.EnableFilmGrain ? "ON" : "OFF";
                                break;
                            case 8:
                                setting.Value = _gameSettings.EnableTriplanarMapping ? "ON" : "OFF";
                                break;
                            case 9:
                                setting.Value = "";
                                break;
                        }
                        break;
                }
            }
            else
            {
                // Update value display for audio/controls
                if (setting.GetValue != null && setting.Format != "")
                {
                    // Only rows with a non-empty Format get here, so Controls rows are skipped and
                    // their Value stays empty.
                    float val = setting.GetValue();
                    // Percent is formatted by hand with truncation rather than through ToString:
                    // 0.5 gives "50%" and 0.999 gives "99%".
                    if (setting.Format == "P0")
                        setting.Value = $"{(int)(val * 100)}%";
                    else
                        setting.Value = val.ToString(setting.Format);
                }
            }
            
            // Writes the changed copy back into the list; without it the new Value would be lost
            // with the struct copy.
            categorySettings[i] = setting;
        }
    }
    
    /// <summary>
    /// Any value outside the four named cases is shown as HIGH.
    /// </summary>
    private string GetQualityString(GraphicsQuality quality)
    {
        return quality switch
        {
            GraphicsQuality.Off => "OFF",
            GraphicsQuality.Low => "LOW",
            GraphicsQuality.Medium => "MEDIUM",
            GraphicsQuality.High => "HIGH",
            _ => "HIGH"
        };
    }
    
    /// <summary>
    /// Within one frame the slider is handled first, so a press that grabs a slider sets
    /// _isDraggingSlider before navigation, switching, clicks and keyboard adjustment check it and
    /// stand down. Back is checked whatever the drag state and clears the drag flag.
    /// </summary>
    private void HandleInput(float dt)
    {
        var categorySettings = GetActiveSettingsList();

        // Mouse slider dragging (check first to determine if mouse is consumed)
        bool mouseConsumedBySlider = HandleMouseSliderDrag(categorySettings);
        
        // Navigate settings
        if (!_isDraggingSlider)
        {
            // Up/W and Down/S step once per press and wrap: on a four-row list, Up from row 0
            // gives (0 - 1 + 4) % 4 = 3. Every list built in InitializeSettings has rows, so Count
            // is never zero here.
            if (InputManager.IsKeyPressed(Keys.Up) || InputManager.IsKeyPressed(Keys.W))
                _selectedIndex = (_selectedIndex - 1 + categorySettings.Count) % categorySettings.Count;
            if (InputManager.IsKeyPressed(Keys.Down) || InputManager.IsKeyPressed(Keys.S))
                _selectedIndex = (_selectedIndex + 1) % categorySettings.Count;
        }
        
        // Switch categories
        if (!_isDraggingSlider)
        {
            // Tab and E both step forward and Q steps back; 3 is the number of categories. Each
            // switch resets the row and the graphics tab.
            if (InputManager.IsKeyPressed(Keys.Tab))
            {
                int nextCat = ((int)_currentCategory + 1) % 3;
                _currentCategory = (SettingsCategory)nextCat;
                _selectedIndex = 0;
                _currentGraphicsTab = GraphicsTab.Display;
            }
            
            if (InputManager.IsKeyPressed(Keys.Q))
            {
                // Adding 3 before the modulo keeps the result non-negative: from Audio (0), (0 - 1
                // + 3) % 3 = 2, which is Controls.
                int prevCat = ((int)_currentCategory - 1 + 3) % 3;
                _currentCategory = (SettingsCategory)prevCat;
                _selectedIndex = 0;
                _currentGraphicsTab = GraphicsTab.Display;
            }
            
            if (InputManager.IsKeyPressed(Keys.E))
            {
                int nextCat = ((int)_currentCategory + 1) % 3;
                _currentCategory = (SettingsCategory)nextCat;
                _selectedIndex = 0;
                _currentGraphicsTab = GraphicsTab.Display;
            }
        }
        
        // Graphics tab navigation with bumper keys (Z and X)
        if (_currentCategory == SettingsCategory.Graphics && !_isDraggingSlider)
        {
            // Z and X wrap over the three graphics tabs; categorySettings is fetched again so the
            // mouse and keyboard code below act on the new tab's rows in the same frame.
            if (InputManager.IsKeyPressed(Keys.Z))
            {
                // Previous tab
                int prevTab = ((int)_currentGraphicsTab - 1 + 3) % 3;
                _currentGraphicsTab = (GraphicsTab)prevTab;
                _selectedIndex = 0;
                categorySettings = GetActiveSettingsList();
            }
            
            if (InputManager.IsKeyPressed(Keys.X))
            {
                // Next tab
                int nextTab = ((int)_currentGraphicsTab + 1) % 3;
                _currentGraphicsTab = (GraphicsTab)nextTab;
                _selectedIndex = 0;
                categorySettings = GetActiveSettingsList();
            }
        }
        
        // Mouse navigation - clickable tabs and settings (skip if mouse was handled by slider)
        if (!_isDraggingSlider)
        {
            // Runs after keyboard navigation and re-selects whichever row the cursor rests on
            // every frame, so a hovered row overrides a row chosen with Up or Down.
            HandleMouseNavigation(categorySettings, mouseConsumedBySlider);
        }
        
        // Adjust settings with keyboard
        if (!_isDraggingSlider)
        {
            // Graphics rows change by discrete steps, once per press; Left/A cycles backward and
            // Right/D, Enter and Space cycle forward, and any of these keys runs Apply when an
            // APPLY CHANGES row is selected.
            if (_currentCategory == SettingsCategory.Graphics)
            {
                // Graphics tabs have discrete options
                if (InputManager.IsKeyPressed(Keys.Left) || InputManager.IsKeyPressed(Keys.A))
                    AdjustGraphicsSetting(false);
                if (InputManager.IsKeyPressed(Keys.Right) || InputManager.IsKeyPressed(Keys.D))
                    AdjustGraphicsSetting(true);
                if (InputManager.IsKeyPressed(Keys.Enter) || InputManager.IsKeyPressed(Keys.Space))
                    AdjustGraphicsSetting(true);
            }
            else
            {
                // Audio/Controls have adjustable values
                var setting = categorySettings[_selectedIndex];
                // Audio rows change while a key is held (IsKeyDown) at 2 × Step per second: with
                // Step 0.05 that is 0.1 per second, about 0.0017 per frame at 60 fps, so 0 to 1
                // takes 10 seconds. Results are clamped to Min..Max; on Controls rows the delegate
                // ignores the value.
                if (setting.AdjustAction != null)
                {
                    bool changed = false;
                    if (InputManager.IsKeyDown(Keys.Left) || InputManager.IsKeyDown(Keys.A))
                    {
                        float newVal = MathHelper.Clamp(setting.GetValue() - setting.Step * dt * 2, setting.Min, setting.Max);
                        setting.AdjustAction(newVal);
                        changed = true;
                    }
                    if (InputManager.IsKeyDown(Keys.Right) || InputManager.IsKeyDown(Keys.D))
                    {
                        float newVal = MathHelper.Clamp(setting.GetValue() + setting.Step * dt * 2, setting.Min, setting.Max);
                        setting.AdjustAction(newVal);
                        changed = true;
                    }
                    if (changed)
                    {
                        categorySettings[_selectedIndex] = setting;
                    }
                }
            }
        }
        
        // Back to main menu
        if (InputManager.IsKeyPressed(Keys.Back))
        {
            // Clears the drag state before switching away so no drag is still marked active the
            // next time this state updates.
            _isDraggingSlider = false;
            _game.StateManager.SwitchToImmediate<MainMenuState>();
        }
    }
    
    /// <summary>
    /// Escape behaves like Back: ends any drag, switches immediately to MainMenuState and returns
    /// true to report the key as handled.
    /// </summary>
    public bool HandleEscape()
    {
        _isDraggingSlider = false;
        _game.StateManager.SwitchToImmediate<MainMenuState>();
        return true;
    }
    
    /// <summary>
    /// Hit-tests the same rectangles the Draw methods lay out. A click on a category or graphics
    /// tab switches and returns at once, so that click cannot also land on a row. Hovering a row
    /// selects it without a click; clicking a Graphics row cycles it forward, while clicks on other
    /// rows only select.
    /// </summary>
    private void HandleMouseNavigation(List<SettingItem> categorySettings, bool mouseConsumedBySlider)
    {
        var viewport = _game.GraphicsDevice.Viewport;
        int centerX = (int)(viewport.Width / 2.0);
        var mousePos = InputManager.MousePosition;
        bool leftClick = InputManager.IsLeftMousePressed();
        
        // Category tabs
        string[] categories = { "AUDIO", "GRAPHICS", "CONTROLS" };
        int tabWidth = 150;
        // Centers three 150-pixel slots: on a 1280-wide viewport, centerX 640 gives 640 - 225 =
        // 415, tabs at x 415, 565 and 715, each 140 wide to leave 10-pixel gaps. DrawCategoryTabs
        // uses the same numbers.
        int tabStartX = (int)(centerX - (categories.Length * tabWidth) / 2.0);
        int tabY = 140;
        
        for (int i = 0; i < categories.Length; i++)
        {
            Rectangle tabRect = new(tabStartX + (i * tabWidth), tabY, tabWidth - 10, 30);
            if (tabRect.Contains(mousePos) && leftClick)
            {
                _currentCategory = (SettingsCategory)i;
                _selectedIndex = 0;
                _currentGraphicsTab = GraphicsTab.Display;
                return;
            }
        }

        // Graphics tabs (when in Graphics category)
        int currentYOffset = 180; // Category tab Y position
        // In Graphics the tab strip at y 180 pushes the list to 220, matching DrawUI and the 220
        // in HandleMouseSliderDrag.
        if (_currentCategory == SettingsCategory.Graphics)
        {
            string[] graphicsTabs = { "DISPLAY", "QUALITY", "EFFECTS" };
            int graphicsTabWidth = 140;
            // Three 140-pixel slots centered the same way: on a 1280 viewport they start at 640 -
            // 210 = 430, giving tabs at 430, 570 and 710, each 130 wide.
            int graphicsTabStartX = (int)(centerX - (graphicsTabs.Length * graphicsTabWidth) / 2.0);
            int graphicsTabY = 180;
            currentYOffset = 220; // Graphics tabs add 40px
            
            for (int i = 0; i < graphicsTabs.Length; i++)
            {
                Rectangle gTabRect = new(graphicsTabStartX + (i * graphicsTabWidth), graphicsTabY, graphicsTabWidth - 10, 28);
                if (gTabRect.Contains(mousePos) && leftClick)
                {
                    _currentGraphicsTab = (GraphicsTab)i;
                    _selectedIndex = 0;
                    return;
                }
            }
        }
        
        // Settings items - clicking cycles through options
        int panelWidth = 600;
        // The 600-wide panel is centered, so on a 1280 viewport panelX is 340.
        int panelX = (int)(centerX - panelWidth / 2.0);
        int listStartY = currentYOffset;
        
        for (int i = 0; i < categorySettings.Count; i++)
        {
            // Row i's hit box starts 8 pixels above its text y and is 40 tall within a 50-pixel
            // pitch, so the 10-pixel gaps select nothing. For row 2 in Audio: y = 180 + 20 + 100 =
            // 300 and the box spans 292 to 332.
            int y = listStartY + 20 + (i * 50);
            Rectangle settingRect = new(panelX + 10, y - 8, panelWidth - 20, 40);
            
            if (settingRect.Contains(mousePos))
            {
                // Hover alone moves the selection, with or without a click.
                _selectedIndex = i;
                
                // Only trigger selection change if slider wasn't handling this setting
                if (leftClick && !mouseConsumedBySlider)
                {
                    ActivateSettingWithMouse(i);
                }
                // Row boxes do not overlap, so stopping at the first hit skips nothing.
                break;
            }
        }
    }
    
    /// <summary>
    /// Steps through the enum with wrap at both ends: forward from High returns Off and backward
    /// from Off returns High. The middle cases use enum arithmetic, so the cycle follows the
    /// declared numeric order of GraphicsQuality.
    /// </summary>
    private GraphicsQuality CycleQualitySetting(GraphicsQuality quality, bool forward)
    {
        // Cycle: Off -> Low -> Medium -> High -> Off
        return forward switch
        {
            true when quality == GraphicsQuality.High => GraphicsQuality.Off,
            true => quality + 1,
            false when quality == GraphicsQuality.Off => GraphicsQuality.High,
            _ => quality - 1
        };
    }
    
    /// <summary>
    /// Applies one discrete step to the selected graphics row, reading _selectedIndex as a row
    /// position exactly as RefreshSettings does. Direction matters only for resolution and quality
    /// rows; toggles flip and APPLY CHANGES runs either way.
    /// </summary>
    private void AdjustGraphicsSetting(bool forward)
    {
        if (_currentCategory != SettingsCategory.Graphics)
            return;
            
        switch (_currentGraphicsTab)
        {
            case GraphicsTab.Display:
                switch (_selectedIndex)
                {
                    case 0: // Resolution
                        var resolutions = GameSettings.GetCommonResolutions();
                        // Wraps both ways: with 6 entries, forward from 5 gives 0 and backward
                        // from 0 gives (0 - 1 + 6) % 6 = 5. The size goes into _gameSettings at
                        // once but reaches the back buffer only on Apply.
                        _resolutionIndex = forward ? (_resolutionIndex + 1) % resolutions.Length : (_resolutionIndex - 1 + resolutions.Length) % resolutions.Length;
                        var res = resolutions[_resolutionIndex];
                        _gameSettings.ResolutionWidth = res.Width;
                        _gameSettings.ResolutionHeight = res.Height;
                        break;
                    case 1: // Fullscreen
                        _gameSettings.IsFullScreen = !_gameSettings.IsFullScreen;
                        break;
                    case 2: // VSync
                        _gameSettings.VSync = !_gameSettings.VSync;
                        break;
                    case 3: // Apply
                        ApplyGraphicsSettings();
                        break;
                }
                break;
                
            case GraphicsTab.Quality:
                switch (_selectedIndex)
                {
                    case 0:
                        _gameSettings.PostProcessingQuality = CycleQualitySetting(_gameSettings.PostProcessingQuality, forward);
                        break;
                    case 1:
                        _gameSettings.ShaderQuality = CycleQualitySetting(_gameSettings.ShaderQuality, forward);
                        break;
                    case 2:
                        _gameSettings.ParticleQuality = CycleQualitySetting(_gameSettings.ParticleQuality, forward);
                        break;
                    case 3:
                        _gameSettings.TerrainTextureQuality = CycleQualitySetting(_gameSettings.TerrainTextureQuality, forward);
                        break;
                    case 4:
                        _gameSettings.ShadowQuality = CycleQualitySetting(_gameSettings.ShadowQuality, forward);
                        break;
                    case 5:
                        ApplyGraphicsSettings();
                        break;
                }
                break;
                
            case GraphicsTab.Effects:
                switch (_selectedIndex)
                {
                    case 0:
                        _gameSettings.EnableLensFlare = !_gameSettings.EnableLensFlare;
                        break;
                    case 1:
                        _gameSettings.EnableBloom = !_gameSettings.EnableBloom;
                        break;
                    case 2:
                        _gameSettings.EnableVignette = !_gameSettings.EnableVignette;
                        break;
                    case 3:
                        _gameSettings.EnableBlackHoleLensing = !_gameSettings.EnableBlackHoleLensing;
                        break;
                    case 4:
                        _gameSettings.EnableAtmosphere = !_gameSettings.EnableAtmosphere;
                        break;
                    case 5:
                        _gameSettings.EnableClouds = !_gameSettings.EnableClouds;
                        break;
                    case 6:
                        _gameSettings.EnableChromaticAberration = !_gameSettings.EnableChromaticAberration;
                        break;
                    case 7:
                        _gameSettings.EnableFilmGrain = !_gameSettings.EnableFilmGrain;
                        break;
                    case 8:
                        _gameSettings.EnableTriplanarMapping = !_gameSettings.EnableTriplanarMapping;
                        break;
                    case 9:
                        ApplyGraphicsSettings();
                        break;
                }
                break;
        }
    }
    
    /// <summary>
    /// Pushes display preferences to the GraphicsDeviceManager and then reads the new viewport for
    /// the camera, so the aspect update must follow ApplyChanges. Quality settings are handed to
    /// the game next, and the settings object is saved last.
    /// </summary>
    private void ApplyGraphicsSettings()
    {
        // Apply resolution and display settings
        var graphics = _game.GraphicsDeviceManager;
        graphics.PreferredBackBufferWidth = _gameSettings.ResolutionWidth;
        graphics.PreferredBackBufferHeight = _gameSettings.ResolutionHeight;
        graphics.IsFullScreen = _gameSettings.IsFullScreen;
        graphics.SynchronizeWithVerticalRetrace = _gameSettings.VSync;
        graphics.ApplyChanges();
        
        // Update camera aspect ratio for new resolution
        _menuCamera.UpdateAspectRatio(_game.GraphicsDevice.Viewport.Width, _game.GraphicsDevice.Viewport.Height);
        
        // Apply quality settings to game
        ApplyQualitySettings();
        
        // This is the only place the screen saves; graphics edits left unapplied are not written
        // by this code.
        _gameSettings.Save();
    }
    
    /// <summary>
    /// The null checks let this run when the game has no MeshPlanetRenderer; the triplanar flag is
    /// forwarded to that renderer separately from ApplyGraphicsQuality.
    /// </summary>
    private void ApplyQualitySettings()
    {
        var game = _game;
        if (game != null)
        {
            // Apply graphics quality settings to game state
            game.ApplyGraphicsQuality(_gameSettings);
            
            // Apply triplanar texture mapping setting
            if (game.MeshPlanetRenderer != null)
                game.MeshPlanetRenderer.SetTriplanarMapping(_gameSettings.EnableTriplanarMapping);
        }
    }
    
    /// <summary>
    /// A click on a non-Graphics row does nothing here; HandleMouseNavigation has already selected
    /// it by hover.
    /// </summary>
    private void ActivateSettingWithMouse(int settingIndex)
    {
        if (_currentCategory != SettingsCategory.Graphics)
            return;
            
        _selectedIndex = settingIndex;
        // Cycle through options on click
        AdjustGraphicsSetting(true);
    }
    
    /// <summary>
    /// Starts a drag when a press lands on a draggable row's slider band, moves the value with the
    /// cursor while the button is held, and ends the drag on release. Returns true only in the
    /// frame a drag starts.
    /// </summary>
    private bool HandleMouseSliderDrag(List<SettingItem> categorySettings)
    {
        bool mouseHandledBySlider = false;
        var viewport = _game.GraphicsDevice.Viewport;
        int centerX = (int)(viewport.Width / 2.0);
        int panelWidth = 600;
        int panelX = (int)(centerX - panelWidth / 2.0);
        // Must match the list start DrawUI uses: 220 under the graphics tab strip, otherwise 180.
        int listStartY = _currentCategory == SettingsCategory.Graphics ? 220 : 180;
        
        var mousePos = InputManager.MousePosition;
        bool mouseDown = InputManager.IsLeftMouseDown();
        
        // Check if clicking on a slider bar
        if (InputManager.IsLeftMousePressed() && !_isDraggingSlider)
        {
            for (int i = 0; i < categorySettings.Count; i++)
            {
                var setting = categorySettings[i];
                // Every row carries a non-null AdjustAction, so Graphics rows and rows whose Min
                // equals Max (Controls) are skipped here and cannot start a drag.
                if (setting.AdjustAction == null || _currentCategory == SettingsCategory.Graphics || setting.Max <= setting.Min)
                    continue;
                
                // The grab band runs from panelX + 170 across 360 pixels and from row y + 20 for
                // 20 pixels, taller than the 4-pixel track drawn at y + 25. On a 1280 viewport,
                // Audio row 0 gives x 510 to 870 and y 220 to 240.
                int y = listStartY + 20 + (i * 50);
                int sliderX = panelX + 20;
                int sliderWidth = panelWidth - 40 - 200;
                int sliderBarX = sliderX + 150;
                int sliderBarY = y + 20;
                int sliderBarHeight = 20;
                
                // Check if mouse is over slider bar area
                if (mousePos.X >= sliderBarX && mousePos.X <= sliderBarX + sliderWidth &&
                    mousePos.Y >= sliderBarY && mousePos.Y <= sliderBarY + sliderBarHeight)
                {
                    _isDraggingSlider = true;
                    _draggingSettingIndex = i;
                    _selectedIndex = i;
                    mouseHandledBySlider = true;
                    break;
                }
            }
        }
        
        // Handle dragging
        if (_isDraggingSlider && mouseDown && _draggingSettingIndex >= 0 && _draggingSettingIndex < categorySettings.Count)
        {
            var setting = categorySettings[_draggingSettingIndex];
            if (setting.AdjustAction != null)
            {
                int sliderX = panelX + 20;
                int sliderWidth = panelWidth - 40 - 200;
                int sliderBarX = sliderX + 150;
                
                // Calculate value based on mouse X position
                float t = MathHelper.Clamp((float)(mousePos.X - sliderBarX) / sliderWidth, 0f, 1f);
                // Maps the clamped cursor fraction onto Min..Max: with the bar at 510 and 360
                // wide, x 690 gives t = 180 / 360 = 0.5 and a value of 0.5; x left of 510 gives
                // Min and right of 870 gives Max. Vertical position is ignored once a drag has
                // begun.
                float newValue = setting.Min + t * (setting.Max - setting.Min);
                
                // Update the setting
                setting.AdjustAction(newValue);
            }
        }
        
        // Release dragging when mouse up
        if (!mouseDown && _isDraggingSlider)
        {
            // The drag ends on the first frame the button is up, wherever the cursor is.
            _isDraggingSlider = false;
            _draggingSettingIndex = -1;
        }
        
        return mouseHandledBySlider;
    }
    
    /// <summary>
    /// Clears to near black and draws only the 3D backdrop; the 2D panel is drawn separately in
    /// DrawUI.
    /// </summary>
    public void Draw(GameTime gameTime)
    {
        _game.GraphicsDevice.Clear(new Color(5, 5, 15));
        DrawBackground();
    }
    
    private void DrawBackground()
    {
        // Update camera slightly for rotation
        _menuCamera.Yaw = _backgroundRotation;
        // Pitch sways ±0.1 radians around -0.3; since rotation grows 0.1 per second, the sine
        // argument grows 0.05 per second, one full sway about every 126 seconds.
        _menuCamera.Pitch = -0.3f + MathF.Sin(_backgroundRotation * 0.5f) * 0.1f;
        // Runs after yaw and pitch are set so the renderers below see this frame's view.
        _menuCamera.Update();
        
        // Draw galaxy background
        if (_game.Galaxy != null)
        {
            // The nebula advances here with the global delta time rather than in Update, and only
            // while a galaxy exists; the starfield draws either way, after the nebula and galaxy.
            _nebulaRenderer.Update(Core.Time.DeltaTime);
            _nebulaRenderer.Draw(_game.Galaxy.Nebulae, Vector3.Zero, _menuCamera);
            _galaxyRenderer.Draw(_game.Galaxy, _menuCamera);
        }
        
        // Draw starfield
        _starfieldRenderer.Draw(_menuCamera);
    }
    
    /// <summary>
    /// Draws the overlay in one default SpriteBatch pass; the y positions 140, 180 and 220 are the
    /// same numbers the mouse hit tests use.
    /// </summary>
    public void DrawUI(SpriteBatch spriteBatch)
    {
        var viewport = _game.GraphicsDevice.Viewport;
        int centerX = (int)(viewport.Width / 2.0);
        
        spriteBatch.Begin();
        
        // Title
        DrawTitle(spriteBatch, centerX, 80);
        
        // Category tabs
        DrawCategoryTabs(spriteBatch, centerX, 140);
        
        int settingsStartY = 180;
        
        // Graphics tabs (only for graphics category)
        if (_currentCategory == SettingsCategory.Graphics)
        {
            DrawGraphicsTabs(spriteBatch, centerX, 180);
            settingsStartY = 220; // Move settings down to make room for graphics tabs
        }
        
        // Settings list
        DrawSettingsList(spriteBatch, centerX, settingsStartY);
        
        // Footer
        DrawFooter(spriteBatch, viewport);
        
        spriteBatch.End();
    }
    
    private void DrawTitle(SpriteBatch spriteBatch, int centerX, int y)
    {
        string title = "SETTINGS";
        
        // Glow effect behind title
        float glowIntensity = 0.5f + 0.5f * MathF.Sin(_menuAnimationTime * 2f);
        // glowIntensity swings 0 to 1 with a period of π seconds, so the halo color runs from 0.3
        // to 0.5 of HudPrimary, alpha included.
        Color glowColor = HudPrimary * (0.3f + glowIntensity * 0.2f);
        
        // Draws the title at all 24 offsets within two pixels, skipping the center, to form a halo
        // beneath the main text drawn afterwards.
        for (int dx = -2; dx <= 2; dx++)
        {
            for (int dy = -2; dy <= 2; dy++)
            {
                if (dx != 0 || dy != 0)
                {
                    Vector2 glowPos = new Vector2(
                        centerX - _titleFont.MeasureString(title).X / 2 + dx,
                        y + dy);
                    _titleFont.DrawText(spriteBatch, title, glowPos, glowColor);
                }
            }
        }
        
        // Main title
        Vector2 titlePos = new(
            centerX - _titleFont.MeasureString(title).X / 2f,
            y);
        _titleFont.DrawText(spriteBatch, title, titlePos, HudPrimary);
    }
    
    private void DrawCategoryTabs(SpriteBatch spriteBatch, int centerX, int y)
    {
        string[] categories = { "AUDIO", "GRAPHICS", "CONTROLS" };
        int tabWidth = 150;
        int tabStartX = (int)(centerX - (categories.Length * tabWidth) / 2.0);
        
        for (int i = 0; i < categories.Length; i++)
        {
            // Compares the enum's integer to the slot index, which is why the label array must
            // follow SettingsCategory's order.
            bool isSelected = (int)_currentCategory == i;
            Color color = isSelected ? HudPrimary : HudDim;
            Color bgColor = isSelected ? HudPanel : new Color(5, 10, 15, 150);
            
            int x = tabStartX + (i * tabWidth);
            
            // Draw tab background
            spriteBatch.Draw(_pixelTexture, new Rectangle(x, y, tabWidth - 10, 30), bgColor);
            
            // Draw accent line for selected tab
            if (isSelected)
            {
                // A 2-pixel accent line along the bottom of the 30-pixel tab marks the selected
                // one.
                spriteBatch.Draw(_pixelTexture, new Rectangle(x, y + 28, tabWidth - 10, 2), color);
            }
            
            // Draw tab text
            string text = categories[i];
            // Centers the label in the 140-pixel tab; (tabWidth - 10) / 2 is integer division and
            // gives 70.
            Vector2 textPos = new(x + (tabWidth - 10) / 2 - _font.MeasureString(text).X / 2f, y + 8);
            _font.DrawText(spriteBatch, text, textPos, color);
        }
    }
    
    private void DrawGraphicsTabs(SpriteBatch spriteBatch, int centerX, int y)
    {
        string[] tabNames = { "DISPLAY", "QUALITY", "EFFECTS" };
        int tabWidth = 140;
        int tabStartX = (int)(centerX - (tabNames.Length * tabWidth) / 2.0);
        
        for (int i = 0; i < tabNames.Length; i++)
        {
            bool isSelected = (int)_currentGraphicsTab == i;
            Color color = isSelected ? HudPrimary : HudDim;
            Color bgColor = isSelected ? HudPanel : new Color(5, 10, 15, 150);
            
            int x = tabStartX + (i * tabWidth);
            
            // Draw tab background
            spriteBatch.Draw(_pixelTexture, new Rectangle(x, y, tabWidth - 10, 28), bgColor);
            
            // Draw accent line for selected tab
            if (isSelected)
            {
                spriteBatch.Draw(_pixelTexture, new Rectangle(x, y + 26, tabWidth - 10, 2), color);
            }
            
            // Draw tab text
            string text = tabNames[i];
            // Same centering for the 130-pixel graphics tabs: (140 - 10) / 2 gives 65.
            Vector2 textPos = new(x + (tabWidth - 10) / 2 - _font.MeasureString(text).X / 2f, y + 6);
            _font.DrawText(spriteBatch, text, textPos, color);
        }
    }
    
    /// <summary>
    /// Panel height is rows × 50 plus 40, so four Audio rows give 240, drawn from startY with a
    /// 2-pixel border along the bottom edge.
    /// </summary>
    private void DrawSettingsList(SpriteBatch spriteBatch, int centerX, int startY)
    {
        var categorySettings = GetActiveSettingsList();

        int panelWidth = 600;
        int panelX = (int)(centerX - panelWidth / 2.0);
        int itemHeight = 50;
        int panelHeight = categorySettings.Count * itemHeight + 40;
        
        // Panel background
        spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, startY, panelWidth, panelHeight), HudPanel);
        
        // Border
        spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, startY + panelHeight - 2, panelWidth, 2), HudPrimary * 0.6f);
        
        for (int i = 0; i < categorySettings.Count; i++)
        {
            var setting = categorySettings[i];
            bool isSelected = i == _selectedIndex;
            bool isDragging = _isDraggingSlider && _draggingSettingIndex == i;
            
            // Row y uses the same formula as HandleMouseNavigation and HandleMouseSliderDrag; rows
            // start 20 pixels in from the panel edge and are 40 narrower than it.
            int y = startY + 20 + (i * itemHeight);
            
            DrawSettingItem(spriteBatch, setting, panelX + 20, y, panelWidth - 40, isSelected, isDragging);
        }
    }
    
    /// <summary>
    /// Picks a row style: APPLY CHANGES in Graphics gets an [ENTER] button, other Graphics rows
    /// with text get a right-aligned value, and non-Graphics rows with a delegate get a value plus
    /// a slider while selected or dragged. Every row built in InitializeSettings has a delegate, so
    /// Controls rows also take the slider branch.
    /// </summary>
    private void DrawSettingItem(SpriteBatch spriteBatch, SettingItem setting, int x, int y, int width, bool isSelected, bool isDragging)
    {
        // Selection indicator
        if (isSelected)
        {
            // The pulse has a period of π/2 seconds and scales the bar's color between 0.6 and
            // 1.0.
            float pulse = 0.5f + 0.5f * MathF.Sin(_menuAnimationTime * 4f);
             Color indicatorColor = HudHighlight * (0.6f + pulse * 0.4f);
            spriteBatch.Draw(_pixelTexture, new Rectangle(x - 5, y, 3, 30), indicatorColor);
        }
        
        Color labelColor = isSelected ? HudHighlight : HudDim;
        _font.DrawText(spriteBatch, setting.Label, new Vector2(x, y + 8), labelColor);
        
        // Check if this is an action button (Apply Changes in Graphics category)
        bool isActionButton = _currentCategory == SettingsCategory.Graphics && setting.Label == "APPLY CHANGES";
        
        // Matched by label text, so renaming the APPLY CHANGES label would drop the button style.
        if (isActionButton)
        {
            // Draw action button with special indicator
            Color buttonColor = isSelected ? HudSuccess : HudDim;
            if (isSelected)
            {
                spriteBatch.Draw(_pixelTexture, new Rectangle(x + width - 120, y + 5, 100, 20), HudSuccess * 0.2f);
            }
            _font.DrawText(spriteBatch, "[ENTER]", new Vector2(x + width - 115, y + 8), buttonColor);
        }
        else
        {
            bool isGraphicsCat = _currentCategory == SettingsCategory.Graphics;
            // A Graphics row whose Value is still empty falls through to the last branch.
            if (isGraphicsCat && !string.IsNullOrEmpty(setting.Value))
            {
                // Graphics settings with discrete options (text display)
                string valueText = setting.Value;
                // Right-aligns the value so its last character ends at the row's right edge.
                int valueX = x + width - (int)_font.MeasureString(valueText).X;
                _font.DrawText(spriteBatch, valueText, new Vector2(valueX, y + 8), isSelected ? HudPrimary : HudDim);
                
                // Draw < > indicator for adjustable settings (but not on action button)
                if (isSelected && !isActionButton)
                {
                    _font.DrawText(spriteBatch, "< >", new Vector2(valueX - 30, y + 8), HudDim * 0.6f);
                }
            }
            else if (setting.AdjustAction != null && !isGraphicsCat)
            {
                // Audio/Controls settings with slider
                string valueText = setting.Value;
                int valueX = x + width - (int)_font.MeasureString(valueText).X;
                _font.DrawText(spriteBatch, valueText, new Vector2(valueX, y + 8), isSelected ? HudPrimary : HudDim);
                
                // Slider bar - more space from the text
                if (isSelected || isDragging)
                {
                    // Fraction of the range filled: a volume of 0.5 on 0 to 1 with a 360-pixel
                    // track fills 180 pixels, and the 8-pixel handle then starts at sliderX + 176.
                    float percent = (setting.GetValue() - setting.Min) / (setting.Max - setting.Min);
                    // Uses the same 360-pixel width and x + 150 offset as the drag hit test, so
                    // the drawn track and the grab band line up horizontally.
                    int sliderWidth = width - 200;  // More padding on the right
                    int sliderX = x + 150;  // More space from label
                    int sliderY = y + 25;
                    int sliderHeight = 4;
                    
                    // Background track
                    Color trackColor = isSelected ? HudDim * 0.5f : HudDim * 0.3f;
                    spriteBatch.Draw(_pixelTexture, new Rectangle(sliderX, sliderY, sliderWidth, sliderHeight), trackColor);
                    
                    // Filled portion
                    int filledWidth = (int)(sliderWidth * percent);
                    Color fillColor = isSelected ? HudPrimary : HudAccent * 0.7f;
                    spriteBatch.Draw(_pixelTexture, new Rectangle(sliderX, sliderY, filledWidth, sliderHeight), fillColor);
                    
                    // Slider handle
                    int handleSize = isDragging ? 10 : 8;
                    int handleX = sliderX + filledWidth - handleSize / 2;
                    Color handleColor = isSelected ? HudHighlight : HudAccent;
                    // Centers the handle on the 4-pixel track: (8 - 4) / 2 = 2 pixels above
                    // sliderY, or 3 for the 10-pixel handle shown while dragging.
                    spriteBatch.Draw(_pixelTexture, new Rectangle(handleX, sliderY - (handleSize - sliderHeight) / 2, handleSize, handleSize), handleColor);
                    
                    // Adjust indicators (hidden when dragging)
                    if (isSelected && !_isDraggingSlider)
                    {
                        // The arrows sit 10 pixels past the track's right end and are hidden while
                        // any slider is being dragged.
                        _font.DrawText(spriteBatch, "< >", new Vector2(sliderX + sliderWidth + 10, y + 8), HudDim * 0.6f);
                    }
                }
            }
            else
            {
                // Controls display - not adjustable, not a graphics setting
                // Left align if it's a control heading, indented if it's just text
                if (setting.Label.Contains("CONTROLS"))
                    _font.DrawText(spriteBatch, setting.Label, new Vector2(x, y + 8), HudAccent);
                else
                    _font.DrawText(spriteBatch, setting.Label, new Vector2(x + 20, y + 8), HudDim * 0.8f);
            }
        }
    }
    
    /// <summary>
    /// Draws one hint line centered horizontally, 40 pixels above the bottom edge of the viewport.
    /// </summary>
    private void DrawFooter(SpriteBatch spriteBatch, Viewport viewport)
    {
        string footerText = "UP/DOWN: Navigate  |  LEFT/RIGHT: Adjust  |  Z/X: Graphics Tabs  |  Q/E/TAB: Switch Category  |  ESC: Back";
        int y = viewport.Height - 40;
        _font.DrawText(spriteBatch, footerText, new Vector2(viewport.Width / 2 - _font.MeasureString(footerText).X / 2f, y), HudDim * 0.6f);
    }
}
