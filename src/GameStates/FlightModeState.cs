/*
 * Flight-mode game state: this part declares the state's fields and constants, the warp and
 * hyperwarp intensity properties read from outside, construction, entry into the state and the
 * one-time setup of resources and HUD panels. The constructor only stores shared objects. Enter
 * runs on every switch into the state; it ensures a world exists and builds resources on the first
 * call only, guarded by _isInitialized. It then captures the mouse, arms turrets with the
 * projectile manager made during that setup, sizes and places the chase camera, and spawns AI
 * ships when the active star changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.AI;
using StarmadeRemake.Combat;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using StarmadeRemake.UI;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;

namespace StarmadeRemake.GameStates;

public partial class FlightModeState : IGameState
{
    /// <summary>
    /// Shared game object; Galaxy, Universe, AudioManager, Content and the graphics device are all
    /// reached through it.
    /// </summary>
    private readonly Game1 _game;
    private readonly Camera3D _camera;
    private readonly Ship _playerShip;
    private readonly ShipRenderer _shipRenderer;
    private readonly ShipController _shipController;
    /// <summary>
    /// Created per state instance in the constructor and kept for the state's lifetime.
    /// </summary>
    private readonly SpriteBatch _spriteBatch;
    private readonly GraphicsDevice _graphicsDevice;

    // Camera settings
    private float _cameraDistance;
    private float _cameraHeight;
    /// <summary>
    /// Seeded in Enter from the third-person position and copied to the camera's WorldPosition, so
    /// the camera starts there.
    /// </summary>
    private DVector3 _smoothedCameraPosition;
    private float _cameraSmoothness = 50f;

    // First-person camera state
    private bool _firstPersonMode;
    /// <summary>
    /// Set alongside the chase distances; X stays zero, so the first-person eye is centred across
    /// the ship.
    /// </summary>
    private Vector3 _firstPersonOffset;

    // UI components
    private Texture2D? _pixelTexture;
    private BitmapFont? _font;
    private NavigationHUD? _navHUD;
    /// <summary>
    /// Holds every top-level panel built in InitializeUI; null until the first Enter.
    /// </summary>
    private UISystem? _uiSystem;
    private Panel? _modeIndicatorPanel;
    private Label? _modeLabel;
    private Label? _cameraModeLabel;
    private Label? _controlsLabel;
    private Panel? _flightHUDPanel;
    private Label? _warpLabel;
    private Label? _boostLabel;
    private Label? _velocityLabel;
    private AnimatedLabel? _speedLabel;
    private Label? _positionLabel;
    private Label? _positionXLabel;
    private Label? _positionYLabel;
    private Label? _positionZLabel;
    private Label? _thrustLabel;
    private Panel? _thrustBarPanel;
    private Panel? _thrustBarFill;
    private Panel? _shipStatsPanel;
    private Label? _shipDataLabel;
    private Label? _massLabel;
    private Label? _blockCountLabel;
    private Label? _thrusterCountLabel;
    private Label? _maxThrustLabel;
    private Panel? _timeWarpPanel;
    private Label? _timeWarpLabel;
    /// <summary>
    /// Index into _timeWarpLevels; it must stay within 0..6, since CurrentTimeWarp indexes the
    /// array directly.
    /// </summary>
    private int _timeWarpIndex = 0;
    /// <summary>
    /// Seven levels, each ten times the one before: index 0 is 1x and index 6 is 1,000,000x.
    /// </summary>
    private readonly float[] _timeWarpLevels = { 1f, 10f, 100f, 1000f, 10000f, 100000f, 1000000f };
    private Panel? _altitudePanel;
    private Label? _altitudePlanetLabel;
    private Label? _altitudeLabel;
    private AnimatedLabel? _altitudeValueLabel;
    private Label? _landedLabel;

    /// <summary>
    /// For example, _timeWarpIndex 2 yields 100f; an index outside 0..6 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public float CurrentTimeWarp => _timeWarpLevels[_timeWarpIndex];

    // Cargo display
    private Panel? _cargoPanel;
    private Label? _cargoTitleLabel;
    private Panel? _cargoBarPanel;
    private Panel? _cargoBarFill;
    private Label? _cargoCapacityLabel;
    /// <summary>
    /// Replaced by a fresh Inventory in InitializeResources. Neither assignment is null, so
    /// ShipInventory returns non-null in this code despite its nullable type.
    /// </summary>
    private Inventory _shipInventory = new();
    /// <summary>
    /// InitializeUI creates none of these; it only reserves vertical space in the cargo panel for
    /// them.
    /// </summary>
    private List<Label> _cargoLabels = new();

    // Planet rendering & effects
    private VoxelPlanetRenderer? _voxelPlanetRenderer;
    private ThrusterParticleSystem? _thrusterParticles;
    private SonicBoomRenderer? _sonicBoomRenderer;
    private VoxelPlanet? _nearestVoxelPlanet;
    private MeshPlanet? _nearestMeshPlanet;
    /// <summary>
    /// Distance above the nearest planet's surface, as shown in the altitude panel's animated value
    /// label.
    /// </summary>
    private float _planetAltitude;
    private bool _isLanded;

    // Combat UI & Projectiles
    private Panel? _combatPanel;
    private Label? _weaponsModeLabel;
    private Label? _turretCountLabel;
    private Label? _targetStatusLabel;
    private Label? _combatControlsLabel;
    private ProjectileManager? _projectileManager;
    private ProjectileRenderer? _projectileRenderer;
    /// <summary>
    /// Defaults to automatic targeting, matching the "WEAPONS: AUTO" text that the combat panel
    /// starts with.
    /// </summary>
    private bool _combatAutoTarget = true;
    private Vector3? _manualTargetPoint;
    /// <summary>
    /// Remote players' ships keyed by an integer id.
    /// </summary>
    private readonly Dictionary<int, Networking.RemoteShip> _remoteShips = new();
    private AISpawner? _aiSpawner;
    private readonly List<AI.AIShip> _aiShips = new();
    /// <summary>
    /// The -1 sentinel matches the value Enter uses when there is no galaxy or active star, so no
    /// spawn occurs in that case. Entering a system with seed 42 spawns ships and stores 42;
    /// re-entering with 42 skips spawning.
    /// </summary>
    private int _lastSpawnedSystemSeed = -1;  // Track which system we've spawned ships for

    // Profiling overlay
    private bool _showProfiling;
    private readonly Stopwatch _profileStopwatch = new();
    /// <summary>
    /// Raw per-section timings keyed by section name, beside a separate smoothed copy.
    /// </summary>
    private readonly Dictionary<string, double> _profileTimings = new();
    private readonly Dictionary<string, double> _profileTimingsSmoothed = new();
    private double _totalUpdateTime;
    private double _totalUpdateTimeSmoothed;
    /// <summary>
    /// Blend factor for the smoothed timing values.
    /// </summary>
    private const double ProfileSmoothFactor = 0.1;

    // Camera shake
    private float _shakeIntensity;
    private readonly Random _shakeRandom = new();

    // Interstellar warp effect + charging
    private bool _isInterstellarWarping;
    private float _interstellarWarpProgress;
    /// <summary>
    /// Read by WarpIntensity and WarpSpeed; both report 0 when not warping, whatever value this
    /// holds.
    /// </summary>
    private float _interstellarWarpSpeedLY;   // Current warp speed in LY (drives effect + HUD)
    private float _warpTime;
    private float _warpEngageTime;
    private float _warpExitTime;
    private bool _warpExiting;
    private bool _isWarpCharging;
    private float _warpChargeTime;

    // Warp alignment threshold
    private const float WarpAlignmentThreshold = 0.95f; // ~18 degrees

    // Warp kinematics: constant acceleration in light-years per second^2.
    private const float WarpAccelerationLY = 0.5f;
    // Maximum warp speed in LY/s
    private const float WarpMaxSpeedLY = 10f;
    // Duration of engage/exit ramp animations
    private const float WarpEngageDuration = 1f;
    private const float WarpExitDuration = 1f;
    // Hyper boost precharge duration before the warp actually engages.
    private const float WarpChargeDuration = 1.5f;

    /// <summary>
    /// 0 while not warping; otherwise speed as a fraction of WarpMaxSpeedLY, clamped. For example,
    /// 5 LY/s gives 0.5, and anything at or above 10 gives 1.
    /// </summary>
    public float WarpIntensity
    {
        get
        {
            // Early return, so a stale speed left after warp ends never reaches the shader.
            if (!_isInterstellarWarping) return 0f;
            // Map current speed to 0..1 for shader (0 = normal, 1 = max warp)
            return MathHelper.Clamp(_interstellarWarpSpeedLY / WarpMaxSpeedLY, 0f, 1f);
        }
    }

    // Exposed warp speed in LY per second while warping (0 when not warping)
    public float WarpSpeed => _isInterstellarWarping ? _interstellarWarpSpeedLY : 0f;

    /// <summary>
    /// Fades linearly from 1 to 0 over WarpEngageDuration, while either warping or charging. At
    /// _warpEngageTime 0.25 the result is 0.75.
    /// </summary>
    public float WarpEngageIntensity
    {
        get
        {
            if (!_isInterstellarWarping && !_isWarpCharging) return 0f;
            // Past the ramp this returns 0 outright instead of relying on the clamp below.
            if (_warpEngageTime >= WarpEngageDuration) return 0f;
            return MathHelper.Clamp(1f - _warpEngageTime / WarpEngageDuration, 0f, 1f);
        }
    }

    /// <summary>
    /// Rises linearly from 0 toward 1 during the exit ramp. At 0.4 s it gives 0.4; at or beyond
    /// WarpExitDuration it drops to 0 rather than staying at 1.
    /// </summary>
    public float WarpExitIntensity
    {
        get
        {
            if (!_warpExiting || _warpExitTime >= WarpExitDuration) return 0f;
            return MathHelper.Clamp(_warpExitTime / WarpExitDuration, 0f, 1f);
        }
    }

    /// <summary>
    /// Charge progress from 0 to 1 over WarpChargeDuration. For example, 0.75 s of charging gives
    /// 0.5, and overlong charging clamps at 1.
    /// </summary>
    public float WarpChargeIntensity
    {
        get
        {
            if (!_isWarpCharging) return 0f;
            return MathHelper.Clamp(_warpChargeTime / WarpChargeDuration, 0f, 1f);
        }
    }

    // Boost-Warp shake effect
    private float _boostWarpShakeIntensity;

    // Hyperwarp state
    private bool _isHyperwarping;
    /// <summary>
    /// Hyperwarp flags, timers and visual values.
    /// </summary>
    private float _hyperwarpProgress;
    private float _hyperwarpTime;
    private bool _isHyperwarpCharging;     // Hyperwarp charge state
    private float _hyperwarpEngageTimer;
    private float _hyperwarpArrivalTimer;
    private float _hyperwarpShakeIntensity;
    private float _hyperwarpChargeVisual;
    private int _hyperwarpPassingGalaxyIndex;
    private float _hyperwarpGalaxyTimer;

    // Hyperwarp timing
    private const float HyperwarpEngageDuration = 0.5f;
    private const float HyperwarpArrivalDuration = 0.5f;
    /// <summary>
    /// Passes Universe.HyperwarpCharge through unclamped, but only while charging and when a
    /// universe exists; otherwise it returns 0.
    /// </summary>
    public float HyperwarpChargeIntensity
    {
        get
        {
            if (!_isHyperwarpCharging || _game.Universe == null) return 0f;
            return _game.Universe.HyperwarpCharge;
        }
    }
    /// <summary>
    /// Length of the hyperwarp transit phase, in seconds.
    /// </summary>
    private const float HyperwarpTransitDuration = 4.0f;

    // Anomaly warnings
    private float _blackHoleProximity;
    /// <summary>
    /// Glitch timer and seed for the anomaly warning display.
    /// </summary>
    private float _glitchTimer;
    private int _glitchSeed;
    /// <summary>
    /// Eight fixed warning strings for the black-hole proximity display.
    /// </summary>
    private string[] _warningMessages = new[]
    {
        "!!! GRAVITATIONAL ANOMALY DETECTED !!!",
        ">>> EXTREME TIDAL FORCES <<<",
        "### HULL STRESS CRITICAL ###",
        "*** EVENT HORIZON PROXIMITY ***",
        "!@# SPACETIME DISTORTION #@!",
        ">>> TURN BACK NOW <<<",
        "### POINT OF NO RETURN ###",
        "*** SPAGHETTIFICATION IMMINENT ***"
    };

    // Wormhole traversal
    private float _wormholeCooldown;
    /// <summary>
    /// Seconds to wait after one wormhole traversal before another.
    /// </summary>
    private const float WormholeCooldownTime = 3f;
    private Wormhole? _nearestWormhole;
    private float _wormholeProximityWarning;

    // Free-look camera state
    private bool _freeLookActive;
    /// <summary>
    /// Free-look yaw and pitch, kept apart from the ship's own orientation.
    /// </summary>
    private float _freeLookYaw;
    private float _freeLookPitch;

    // System chart overlay state
    private bool _showSystemChart;
    /// <summary>
    /// Index of the selected entry in the system chart overlay.
    /// </summary>
    private int _systemChartSelectionIndex;

    // Boost-to-Warp local travel state
    private CelestialBody? _localBoostTarget;
    /// <summary>
    /// Target and autopilot flag for boost-to-warp travel inside the current system.
    /// </summary>
    private bool _localBoostAutoPilot;

    // Autopilot navigation target
    private CelestialBody? _navigationTarget;

    // Mining state
    private bool _isMining;
    private CelestialBody? _miningTarget;
    private float _miningBeamTime;
    /// <summary>
    /// Maximum mining-beam reach, in the same units as the world distances it is compared with.
    /// </summary>
    private const float MiningBeamMaxRange = 150f;

    // Mining beam and warp ring rendering
    private BasicEffect? _miningBeamEffect;
    private BasicEffect? _warpRingEffect;
    private VertexBuffer? _warpRingVertexBuffer;
    private IndexBuffer? _warpRingIndexBuffer;
    /// <summary>
    /// Filled in by GenerateWarpRingMesh together with the ring's vertex and index buffers.
    /// </summary>
    private int _warpRingPrimitiveCount;
    /// <summary>
    /// Number of segments around the warp ring mesh.
    /// </summary>
    private const int WarpRingSegments = 64;

    // Network multiplayer
    private float _networkStateSendTimer;
    /// <summary>
    /// 1/30 s, about 33 ms between ship-state sends.
    /// </summary>
    private const float NetworkStateSendInterval = 1f / 30f;

    public StarmadeRemake.World.Inventory? ShipInventory => _shipInventory;

    // Chat UI state
    private bool _chatInputActive;
    /// <summary>
    /// Chat text being typed; starts empty.
    /// </summary>
    private string _chatInput = "";
    private readonly List<ChatMessage> _chatMessages = new();
    private float _chatFadeTimer;
    /// <summary>
    /// Chat timing and size limits: 8 s fade delay and at most 10 kept messages.
    /// </summary>
    private const float ChatFadeDelay = 8.0f;
    private const int MaxChatMessages = 10;
    private bool _showPlayerList;

    /// <summary>
    /// Set after the first successful InitializeResources, so GPU resources, UI and network
    /// subscriptions are built once per instance.
    /// </summary>
    private bool _isInitialized;

    /// <summary>
    /// Passing null clears the autopilot target.
    /// </summary>
    public void SetNavigationTarget(CelestialBody? target)
    {
        _navigationTarget = target;
    }

    public CelestialBody? NavigationTarget => _navigationTarget;

    /// <summary>
    /// Stores the shared references and creates a SpriteBatch on the game's graphics device; UI and
    /// GPU resources are deferred until the first Enter.
    /// </summary>
    public FlightModeState(Game1 game, Camera3D camera, Ship playerShip, ShipRenderer shipRenderer, ShipController shipController)
    {
        _game = game;
        _camera = camera;
        _playerShip = playerShip;
        _shipRenderer = shipRenderer;
        _shipController = shipController;
        _spriteBatch = new SpriteBatch(game.GraphicsDevice);
        _graphicsDevice = game.GraphicsDevice;
    }

    public void Enter()
    {
        // Initialize the galaxy/star system if we don't have one yet
        if (_game.Galaxy == null)
        {
            // Builds the world only when no galaxy exists yet, so re-entering the state keeps the
            // current world.
            _game.InitializeGameWorld();
        }

        // Set up resources only once; Enter() is re-called on every state switch.
        if (!_isInitialized)
        {
            // Must precede InitializeTurrets below, since this call creates the _projectileManager
            // the turrets receive.
            InitializeResources();
            _isInitialized = true;
        }

        // Captures the mouse and hides the cursor together, so mouse motion steers the ship
        // without a visible pointer.
        StarmadeRemake.Core.InputManager.CaptureMouse();
        _game.IsMouseVisible = false;

        // Send local ship to server for multiplayer
        SendLocalShipData();

        // Ensure ship stats are computed
        _shipController.InvalidateStats();

        // Initialize turret system (flight mode allows turret control)
        _playerShip.InitializeTurrets(_projectileManager);

        // Subscribe to turret fire event for laser sound
        if (_playerShip.TurretController != null)
        {
            // Each turret shot plays the laser sound through the game's AudioManager.
            _playerShip.TurretController.OnTurretFired += () => _game.AudioManager.PlayLaser();
        }

        // Calculate initial camera distance based on ship size
        UpdateCameraDistancesForShipSize();

        // Initialize camera position (required for correct Forward vector)
        _smoothedCameraPosition = CalculateThirdPersonCameraPosition();
        // The position is written before UpdateCameraOrientation runs, and the chase distances
        // were set on the line before.
        _camera.WorldPosition = _smoothedCameraPosition;
        UpdateCameraOrientation();

        // Spawn AI ships for the current star system
        int currentSeed = _game.Galaxy?.ActiveStar?.Seed ?? -1;
        if (currentSeed != _lastSpawnedSystemSeed)
        {
            SpawnAIShipsForSystem();
            _lastSpawnedSystemSeed = currentSeed;
        }
    }

    private void InitializeResources()
    {
        _pixelTexture = new Texture2D(_graphicsDevice, 1, 1);
        // One white texel is uploaded so the texture can be drawn as any solid colour.
        _pixelTexture.SetData(new[] { Color.White });
        _font = new BitmapFont(_graphicsDevice, 6, 10);
        _uiSystem = new UISystem(_graphicsDevice);
        // Constructed after _font because the navigation HUD takes the font as an argument.
        _navHUD = new NavigationHUD(_graphicsDevice, _font);
        // Runs after _font and _uiSystem exist: every label uses _font and every panel is added to
        // _uiSystem.
        InitializeUI();

        // Initialize voxel planet renderer
        _voxelPlanetRenderer = new VoxelPlanetRenderer(_graphicsDevice);

        // Initialize thruster particle effects
        _thrusterParticles = new ThrusterParticleSystem(_graphicsDevice);
        // Loads its assets from the game's shared content manager.
        _thrusterParticles.LoadContent(_game.Content);

        // Initialize sonic boom effect for atmospheric re-entry
        _sonicBoomRenderer = new SonicBoomRenderer(_graphicsDevice);
        _sonicBoomRenderer.LoadContent(_game.Content);

        // Initialize mining beam and warp ring rendering
        _miningBeamEffect = new BasicEffect(_graphicsDevice)
        {
            VertexColorEnabled = true,
            LightingEnabled = false
        };
        _warpRingEffect = new BasicEffect(_graphicsDevice)
        {
            VertexColorEnabled = true,
            LightingEnabled = false
        };
        // Builds the ring's vertex and index buffers and _warpRingPrimitiveCount once, at setup
        // time.
        GenerateWarpRingMesh();

        // Initialize ship inventory
        _shipInventory = new Inventory();

        // Initialize projectile manager
        _projectileManager = new ProjectileManager();
        _projectileRenderer = new ProjectileRenderer(_graphicsDevice);

        // Subscribe to network events
        SubscribeToNetworkEvents();
    }

    private void InitializeUI()
    {
        // Panel positions that depend on screen size are computed from this viewport once, here.
        var viewport = _graphicsDevice.Viewport;

        // === FLIGHT MODE INDICATOR (compact, top-left) ===
        _modeIndicatorPanel = new Panel
        {
            Position = new Vector2(8, 8),
            Size = new Vector2(380, 50),
            BackgroundColor = UITheme.Background,
            BorderColor = UITheme.Primary,
            BorderThickness = 2,
            Padding = 8,
            EnableHoverOverlay = false
        };

        _modeLabel = new Label
        {
            Position = new Vector2(8, 8),
            Font = _font,
            Text = "FLIGHT",
            TextColor = UITheme.Primary
        };
        _modeIndicatorPanel.AddChild(_modeLabel);

        // "[3RD]" is the initial camera text, since _firstPersonMode starts false.
        _cameraModeLabel = new Label
        {
            Position = new Vector2(73, 8),
            Font = _font,
            Text = "[3RD]",
            TextColor = UITheme.TextDim
        };
        _modeIndicatorPanel.AddChild(_cameraModeLabel);

        _controlsLabel = new Label
        {
            Position = new Vector2(8, 24),
            Font = _font,
            Text = "WASD:Move Q/E:Roll Shift:WARP X:Brake",
            TextColor = UITheme.TextDim
        };
        _modeIndicatorPanel.AddChild(_controlsLabel);

        _uiSystem.AddComponent(_modeIndicatorPanel);

        // === FLIGHT HUD (right side) ===
        _flightHUDPanel = new Panel
        {
            Position = new Vector2(viewport.Width - 210, 10),
            Size = new Vector2(200, 160),
            BackgroundColor = UITheme.Background,
            BorderColor = UITheme.Primary,
            BorderThickness = 2,
            Padding = 8,
            EnableHoverOverlay = false
        };

        // Running vertical cursor inside the panel. It advances 14 after a heading, 12 between
        // coordinate rows and 18 after a section's last row.
        float hudY = 8;

        // Warp status
        _warpLabel = new Label
        {
            Position = new Vector2(8, hudY),
            Font = _font,
            Text = "",
            TextColor = UITheme.Warning,
            Visible = false
        };
        _flightHUDPanel.AddChild(_warpLabel);

        // Placed on the same row as the warp label and also hidden at start; hudY advances only
        // after both.
        _boostLabel = new Label
        {
            Position = new Vector2(8, hudY),
            Font = _font,
            Text = "",
            TextColor = UITheme.Accent,
            Visible = false
        };
        _flightHUDPanel.AddChild(_boostLabel);
        hudY += 18;

        // Velocity section
        _velocityLabel = new Label
        {
            Position = new Vector2(8, hudY),
            Font = _font,
            Text = "VELOCITY",
            TextColor = UITheme.TextDim
        };
        _flightHUDPanel.AddChild(_velocityLabel);
        hudY += 14;

        // Formats its value with "F1" plus " m/s", so the initial "0.0 m/s" matches what a zero
        // value produces.
        _speedLabel = new AnimatedLabel
        {
            Position = new Vector2(8, hudY),
            Font = _font,
            Text = "0.0 m/s",
            TextColor = UITheme.Primary,
            Format = "F1",
            Suffix = " m/s"
        };
        _flightHUDPanel.AddChild(_speedLabel);
        hudY += 18;

        // Position section
        _positionLabel = new Label
        {
            Position = new Vector2(8, hudY),
            Font = _font,
            Text = "POSITION",
            TextColor = UITheme.TextDim
        };
        _flightHUDPanel.AddChild(_positionLabel);
        hudY += 14;

        _positionXLabel = new Label
        {
            Position = new Vector2(8, hudY),
            Font = _font,
            Text = "X: 0",
            TextColor = Color.White * 0.9f
        };
        _flightHUDPanel.AddChild(_positionXLabel);
        hudY += 12;

        _positionYLabel = new Label
        {
            Position = new Vector2(8, hudY),
            Font = _font,
            Text = "Y: 0",
            TextColor = Color.White * 0.9f
        };
        _flightHUDPanel.AddChild(_positionYLabel);
        hudY += 12;

        _positionZLabel = new Label
        {
            Position = new Vector2(8, hudY),
            Font = _font,
            Text = "Z: 0",
            TextColor = Color.White * 0.9f
        };
        _flightHUDPanel.AddChild(_positionZLabel);
        hudY += 18;

        // Thrust section
        _thrustLabel = new Label
        {
            Position = new Vector2(8, hudY),
            Font = _font,
            Text = "THRUST",
            TextColor = UITheme.TextDim
        };
        _flightHUDPanel.AddChild(_thrustLabel);
        hudY += 14;

        _thrustBarPanel = new Panel
        {
            Position = new Vector2(8, hudY),
            Size = new Vector2(176, 10),
            BackgroundColor = new Color(20, 30, 40),
            BorderColor = UITheme.TextDim * 0.5f,
            BorderThickness = 1,
            Padding = 0,
            EnableHoverOverlay = false
        };
        _flightHUDPanel.AddChild(_thrustBarPanel);

        // Starts with zero width, inset 1 pixel inside the bar's 1-pixel border; its height of 8
        // fits the bar's inner height of 10 minus 2.
        _thrustBarFill = new Panel
        {
            Position = new Vector2(1, 1),
            Size = new Vector2(0, 8),
            BackgroundColor = UITheme.Primary,
            BorderColor = Color.Transparent,
            Padding = 0,
            EnableHoverOverlay = false
        };
        _thrustBarPanel.AddChild(_thrustBarFill);

        _uiSystem.AddComponent(_flightHUDPanel);

        // === SHIP STATS PANEL (bottom-left) ===
        _shipStatsPanel = new Panel
        {
            Position = new Vector2(10, viewport.Height - 100),
            Size = new Vector2(200, 90),
            BackgroundColor = UITheme.Background,
            BorderColor = UITheme.Primary,
            BorderThickness = 2,
            Padding = 8,
            EnableHoverOverlay = false
        };

        float statsY = 8;

        _shipDataLabel = new Label
        {
            Position = new Vector2(8, statsY),
            Font = _font,
            Text = "SHIP DATA",
            TextColor = UITheme.Primary * 0.8f
        };
        _shipStatsPanel.AddChild(_shipDataLabel);
        statsY += 16;

        _massLabel = new Label
        {
            Position = new Vector2(8, statsY),
            Font = _font,
            Text = "Mass: 0 kg",
            TextColor = Color.White * 0.85f
        };
        _shipStatsPanel.AddChild(_massLabel);
        statsY += 12;

        _blockCountLabel = new Label
        {
            Position = new Vector2(8, statsY),
            Font = _font,
            Text = "Blocks: 0",
            TextColor = UITheme.TextDim
        };
        _shipStatsPanel.AddChild(_blockCountLabel);
        statsY += 12;

        _thrusterCountLabel = new Label
        {
            Position = new Vector2(8, statsY),
            Font = _font,
            Text = "Thrust: 0",
            TextColor = UITheme.TextDim
        };
        _shipStatsPanel.AddChild(_thrusterCountLabel);
        statsY += 12;

        _maxThrustLabel = new Label
        {
            Position = new Vector2(8, statsY),
            Font = _font,
            Text = "Max: 0 N",
            TextColor = UITheme.TextDim
        };
        _shipStatsPanel.AddChild(_maxThrustLabel);

        _uiSystem.AddComponent(_shipStatsPanel);

        _timeWarpPanel = new Panel
        {
            Position = new Vector2(viewport.Width / 2 - 80, 58),
            Size = new Vector2(160, 24),
            BackgroundColor = new Color(40, 30, 10, 200),
            BorderColor = UITheme.Accent,
            BorderThickness = 2,
            Padding = 4,
            Visible = false,
            EnableHoverOverlay = false
        };

        _timeWarpLabel = new Label
        {
            Position = new Vector2(4, 4),
            Font = _font,
            Text = "TIME x1",
            TextColor = UITheme.Accent
        };
        _timeWarpPanel.AddChild(_timeWarpLabel);

        _uiSystem.AddComponent(_timeWarpPanel);

        // === ALTITUDE PANEL (right side, vertically centered) ===
        _altitudePanel = new Panel
        {
            Position = new Vector2(viewport.Width - 180, viewport.Height / 2 - 30),
            Size = new Vector2(170, 46),
            BackgroundColor = UITheme.Background,
            BorderColor = UITheme.Primary,
            BorderThickness = 2,
            Padding = 8,
            Visible = false,
            EnableHoverOverlay = false
        };

        float altY = 8;
        _altitudePlanetLabel = new Label
        {
            Position = new Vector2(8, altY),
            Font = _font,
            Text = "PLANET",
            TextColor = UITheme.TextDim
        };
        _altitudePanel.AddChild(_altitudePlanetLabel);
        altY += 14;

        _altitudeLabel = new Label
        {
            Position = new Vector2(8, altY),
            Font = _font,
            Text = "ALT",
            TextColor = UITheme.TextDim
        };
        _altitudePanel.AddChild(_altitudeLabel);

        _altitudeValueLabel = new AnimatedLabel
        {
            Position = new Vector2(38, altY),
            Font = _font,
            Text = "0 m",
            TextColor = UITheme.Primary,
            Format = "F1",
            Suffix = " m"
        };
        _altitudePanel.AddChild(_altitudeValueLabel);

        // One row below the altitude value; hidden until the ship is landed.
        _landedLabel = new Label
        {
            Position = new Vector2(8, altY + 16),
            Font = _font,
            Text = "SURFACE CONTACT",
            TextColor = UITheme.Success,
            Visible = false
        };
        _altitudePanel.AddChild(_landedLabel);

        _uiSystem.AddComponent(_altitudePanel);

        // === CARGO PANEL (bottom right) ===
        _cargoPanel = new Panel
        {
            Position = new Vector2(viewport.Width - 210, viewport.Height - 120),
            Size = new Vector2(200, 110),
            BackgroundColor = UITheme.Background,
            BorderColor = UITheme.Primary,
            BorderThickness = 2,
            Padding = 8,
            EnableHoverOverlay = false
        };

        float cargoY = 8;

        _cargoTitleLabel = new Label
        {
            Position = new Vector2(8, cargoY),
            Font = _font,
            Text = "CARGO",
            TextColor = UITheme.Primary * 0.8f
        };
        _cargoPanel.AddChild(_cargoTitleLabel);
        cargoY += 14;

        // Cargo item labels (up to 5 types + "more" indicator created dynamically)
        cargoY += 60; // Space for up to 5 items (12 per row) + potential "more" indicator

        _cargoBarPanel = new Panel
        {
            Position = new Vector2(8, cargoY),
            Size = new Vector2(180, 8),
            BackgroundColor = new Color(20, 30, 40),
            BorderColor = Color.Transparent,
            Padding = 0,
            EnableHoverOverlay = false
        };
        _cargoPanel.AddChild(_cargoBarPanel);

        _cargoBarFill = new Panel
        {
            Position = new Vector2(0, 0),
            Size = new Vector2(0, 8),
            BackgroundColor = UITheme.Primary,
            BorderColor = Color.Transparent,
            Padding = 0,
            EnableHoverOverlay = false
        };
        _cargoBarPanel.AddChild(_cargoBarFill);

        _cargoCapacityLabel = new Label
        {
            Position = new Vector2(193, cargoY - 2),
            Font = _font,
            Text = "0/0",
            TextColor = UITheme.TextDim
        };
        _cargoPanel.AddChild(_cargoCapacityLabel);

        _uiSystem.AddComponent(_cargoPanel);

        // === COMBAT UI PANEL ===
        _combatPanel = new Panel
        {
            Position = new Vector2(10, 150),
            Size = new Vector2(240, 110),
            BackgroundColor = UITheme.Background,
            BorderColor = UITheme.Primary,
            BorderThickness = 2,
            Padding = 8,
            Visible = false,
            EnableHoverOverlay = false
        };

        float combatY = 8;

        _weaponsModeLabel = new Label
        {
            Position = new Vector2(8, combatY),
            Font = _font,
            Text = "WEAPONS: AUTO",
            TextColor = new Color(100, 200, 100)
        };
        _combatPanel.AddChild(_weaponsModeLabel);
        combatY += 14;

        _turretCountLabel = new Label
        {
            Position = new Vector2(8, combatY),
            Font = _font,
            Text = "Turrets: 0",
            TextColor = UITheme.TextDim
        };
        _combatPanel.AddChild(_turretCountLabel);
        combatY += 14;

        _targetStatusLabel = new Label
        {
            Position = new Vector2(8, combatY),
            Font = _font,
            Text = "NO TARGET",
            TextColor = UITheme.TextDim
        };
        _combatPanel.AddChild(_targetStatusLabel);
        // Wider gap of 20 before the controls hint, which is drawn dimmer at 60% of the dim text
        // colour.
        combatY += 20;

        _combatControlsLabel = new Label
        {
            Position = new Vector2(8, combatY),
            Font = _font,
            Text = "[G] Toggle Auto/Manual",
            TextColor = UITheme.TextDim * 0.6f
        };
        _combatPanel.AddChild(_combatControlsLabel);

        _uiSystem.AddComponent(_combatPanel);
    }

    private void UpdateCameraDistancesForShipSize()
    {
        // Use maximum dimension for third-person camera, but clamp to a minimum
        // of 10 meters so the chase camera never collapses into small ships.
        float maxDimension = _playerShip.GetMaxDimension();
        Vector3 sizeInWorld = _playerShip.GetSizeInWorld();
        // Smallest chase distance basis: 10 metres converted to world units.
        float minDistance = StarmadeRemake.World.WorldConstants.MetersToWorld(10f);
        maxDimension = MathF.Max(maxDimension, minDistance);
        // For example, a maxDimension of 20 world units, assuming the 10 m minimum is smaller,
        // gives a distance of 30 and a height of 7.5.
        _cameraDistance = maxDimension * 1.5f;
        _cameraHeight = _cameraDistance * 0.25f;

        // First-person camera position
        // Clamp to a minimum visible offset of 2 meters so the camera stays above the hull.
        float minY = MathF.Max(sizeInWorld.Y * 0.4f, StarmadeRemake.World.WorldConstants.MetersToWorld(2.0f));
        float minZ = MathF.Max(sizeInWorld.Z * 0.3f, StarmadeRemake.World.WorldConstants.MetersToWorld(2.0f));
        _firstPersonOffset = new Vector3(0, minY, minZ);
    }

    /// <summary>
    /// Leaves every resource, subscription and UI panel in place, so a later Enter reuses them.
    /// </summary>
    public void Exit()
    {
    }
}
