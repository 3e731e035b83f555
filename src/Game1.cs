/*
 * Runs the game's top level. It reads saved graphics settings, creates the renderers, render
 * targets and audio, and registers every game state, then drives one update and one draw per fixed
 * 60 Hz frame. Update advances the universe, then its current galaxy, then that galaxy's active
 * system, each child read from its parent after the parent has moved; renderers, audio, networking
 * and the current state run after that. Draw renders the 3D scene into an offscreen target when
 * post-processing is on, applies bloom, and composites the result onto the back buffer before the
 * state's UI. While the main menu is current, both loops skip the world, and F5/F9 quick save and
 * load share a status message that Update counts down and Draw fades out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.GameStates;
using StarmadeRemake.Interaction;
using StarmadeRemake.Networking;
using StarmadeRemake.Rendering;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;
using StarmadeRemake.Core;

namespace StarmadeRemake;

/// <summary>
/// The constructor stores the instance in the static Instance property. Game states reach the
/// world, the renderers and the managers through the public properties below instead of holding
/// their own copies.
/// </summary>
public class Game1 : Game
{
    private GraphicsDeviceManager _graphics;
    private SpriteBatch _spriteBatch;

    /// <summary>
    /// One camera is created in Initialize and shared with the build, flight and EVA states. Its
    /// position drives universe, galaxy and audio updates, and it is the origin for camera-relative
    /// rendering maths.
    /// </summary>
    private Camera3D _camera;
    private ShipRenderer _shipRenderer;
    private StarfieldRenderer _starfieldRenderer;
    private GalaxyRenderer _galaxyRenderer;
    private CelestialRenderer _celestialRenderer;
    private VoxelPlanetRenderer _voxelPlanetRenderer;
    private MeshPlanetRenderer _meshPlanetRenderer;
    private NebulaRenderer _nebulaRenderer;
    private BlackHoleRenderer _blackHoleRenderer;
    private PulsarRenderer _pulsarRenderer;
    private WormholeRenderer _wormholeRenderer;
    private VolumetricCloudRenderer _volumetricCloudRenderer;
    private ShadowMapRenderer _shadowMapRenderer;
    
    /// <summary>
    /// Checked together with the shadow renderer's readiness before the per-frame ship shadow pass
    /// in Draw.
    /// </summary>
    private bool _shadowsEnabled = true;
    
    private Texture2D _blockTexture;
    private BlockTextureAtlas _blockTextureAtlas;
    private Texture2D _pixelTexture;
    
    /// <summary>
    /// Loaded in LoadContent. If loading fails, post-processing is switched off there, so every
    /// post-process path below also checks this field for null.
    /// </summary>
    private Effect _postProcessEffect;
    private Effect _depthEffect;
    /// <summary>
    /// When post-processing is on, the whole 3D frame is drawn here first; ApplyPostProcessing
    /// reads it back as the source for bloom and for the final composite.
    /// </summary>
    private RenderTarget2D _sceneTarget;
    /// <summary>
    /// Holds a snapshot of the scene target, taken before a black hole or pulsar raymarch or a
    /// cloud pass. Those passes read the snapshot while they draw into the scene target, because a
    /// target cannot be sampled while it is bound for drawing.
    /// </summary>
    private RenderTarget2D _sceneCopy;
    /// <summary>
    /// Filled only by RenderDepthPass, and only while the debug depth view is on.
    /// </summary>
    private RenderTarget2D _depthTarget;
    /// <summary>
    /// Full-resolution ping-pong pair for bloom: bright-pass into the first, horizontal blur into
    /// the second, vertical blur back into the first, which the composite then samples.
    /// </summary>
    private RenderTarget2D _bloomTarget1;
    private RenderTarget2D _bloomTarget2;
    private bool _postProcessEnabled = true;
    private bool _debugDepthView = false;
    private bool _filmGrainEnabled = false;
    /// <summary>
    /// These three defaults match the High values that ApplyGraphicsQuality would set, and they
    /// stay in force until that method runs.
    /// </summary>
    private float _bloomStrength = 1.5f;
    private float _vignetteStrength = 0.35f;
    /// <summary>
    /// Rewritten every frame by SetBlackHolePostProcessParams while a black hole is active, and
    /// restored to this value by ResetBlackHoleParams.
    /// </summary>
    private float _blackHoleChromaticAberration = 0.0018f;

    private AudioManager _audioManager;
    
    /// <summary>
    /// Set by quick save and load; shown only while the timer below is positive.
    /// </summary>
    private string _saveStatusMessage = "";
    private BitmapFont _statusFont;
    /// <summary>
    /// Counts down in Update from SaveStatusDuration; DrawSaveStatusMessage fades the text over the
    /// last second.
    /// </summary>
    private float _saveStatusTimer = 0f;
    private const float SaveStatusDuration = 3f;
    
    private Ship _playerShip;
    private ShipController _shipController;
    private Universe _universe;
    private Galaxy _galaxy;
    private SolarSystem _solarSystem;
    private GameStateManager _stateManager;
    private NetworkManager _networkManager;

    public GameStateManager StateManager => _stateManager;
    public NetworkManager NetworkManager => _networkManager;
    public StarfieldRenderer StarfieldRenderer => _starfieldRenderer;
    public CelestialRenderer CelestialRenderer => _celestialRenderer;
    public ShipController ShipController => _shipController;
    public Ship PlayerShip => _playerShip;
    public SolarSystem SolarSystem => _solarSystem;
    public Galaxy Galaxy => _galaxy;
    public Universe Universe => _universe;
    
    public void InitializeGameWorld()
    {
        // Builds the world at most once, because any existing universe makes the call return here.
        // The universe is generated from fixed seed 42, so every run produces the same 75
        // galaxies.
        if (_universe != null) return;
        
        _universe = Universe.Generate(seed: 42, galaxyCount: 75);
        _universe.Initialize();
        Core.WorldOrigin.Reset();
        
        _galaxy = _universe.CurrentGalaxy;
        // If the universe has no current galaxy, the galaxy and system stay null and the ship
        // keeps its current position; the guard above means a later call will not generate the
        // universe again.
        if (_galaxy == null) return;
        
        _solarSystem = _galaxy.ActiveSystem;
        
        // The system is stepped by a tiny amount before PositionPlayerShip reads planet positions
        // and radii from it.
        _solarSystem.Update(0.001f);
        foreach (var meshPlanet in _solarSystem.MeshPlanets) { }
        
        // PositionPlayerShip writes to _playerShip, which is created in LoadContent, so this
        // method must run after content has loaded.
        PositionPlayerShip();
    }

    /// <summary>
    /// Places the ship just outside a chosen planet, on the side facing away from the world origin,
    /// where this code takes the star to be. With no usable planet, the ship is parked at a fixed
    /// point on the +Z axis instead.
    /// </summary>
    private void PositionPlayerShip()
    {
        if (_solarSystem == null) return;

        CelestialBody targetPlanet = null;

        // The largest mesh planet wins. OrderByDescending is stable, so among planets of equal
        // radius the one earliest in the list is chosen.
        if (_solarSystem.MeshPlanets.Count > 0)
        {
            targetPlanet = _solarSystem.MeshPlanets.OrderByDescending(m => m.Radius).First().Body;
        }
        else
        {
            // Without mesh planets, the third body of type Planet is chosen; other body types are
            // not counted. A system with fewer than three planets falls through to the fixed
            // position.
            int planetIndex = 0;
            foreach (var body in _solarSystem.Bodies)
            {
                if (body.BodyType != CelestialBodyType.Planet) continue;
                if (planetIndex == 2) { targetPlanet = body; break; }
                planetIndex++;
            }
        }

        if (targetPlanet != null)
        {
            float planetRadiusWorld = targetPlanet.Radius;
            float distanceMeters = 80f;
            float distanceWorld = WorldConstants.MetersToWorld(distanceMeters);
            float shipRadiusWorld = WorldConstants.MetersToWorld(150f);
            // Clearance is the planet radius plus 80 m of gap plus 150 m set aside for the ship,
            // each converted to world units.
            float totalDistanceWorld = planetRadiusWorld + distanceWorld + shipRadiusWorld;
            // Example: a planet at (100, 0, 0) gives direction (1, 0, 0), so the ship ends up at
            // (100 + totalDistanceWorld, 0, 0).
            Vector3 awayFromStar = Vector3.Normalize(Vector3.Zero - targetPlanet.Position);

            _playerShip.Position = targetPlanet.Position + awayFromStar * totalDistanceWorld;
        }
        else
        {
            _playerShip.Position = new Vector3(0, 0, WorldConstants.MetersToWorld(50000f));
        }
    }
    
    public GalaxyRenderer GalaxyRenderer => _galaxyRenderer;
    public NebulaRenderer NebulaRenderer => _nebulaRenderer;
    public MeshPlanetRenderer MeshPlanetRenderer => _meshPlanetRenderer;
    public Core.AudioManager AudioManager => _audioManager;
    public GraphicsDeviceManager GraphicsDeviceManager => _graphics;
    public static Game1 Instance { get; private set; }

    /// <summary>
    /// Aims the ship's directional light from the active star toward the given position. Without a
    /// system or star, it falls back to a forward light at half grey.
    /// </summary>
    public void UpdateShipSunDirection(Vector3 shipPosition)
    {
        if (_solarSystem?.Star == null)
        {
            _shipRenderer.SetSunLight(Vector3.Forward, Vector3.One * 0.5f);
            return;
        }

        Vector3 sunWorldPos = _solarSystem.Star.Position;
        Vector3 toSun = Vector3.Normalize(sunWorldPos - shipPosition);
        Vector3 sunColor = _solarSystem.Star.PrimaryColor.ToVector3() * _solarSystem.Star.LightIntensity;
        // Each channel is clamped to 0 to 1.5. Example: colour (1, 0.9, 0.8) at intensity 2 gives
        // (2, 1.8, 1.6), which clamps to (1.5, 1.5, 1.5).
        sunColor = Vector3.Clamp(sunColor, Vector3.Zero, Vector3.One * 1.5f);

        // toSun points from the ship to the star, so its negation is the direction the light
        // travels.
        _shipRenderer.SetSunLight(-toSun, sunColor);
    }
    /// <summary>
    /// These quality and feature flags are filled from GameSettings in the constructor and again by
    /// ApplyGraphicsQuality.
    /// </summary>
    private GraphicsQuality _postProcessingQuality = GraphicsQuality.High;
    private GraphicsQuality _shaderQuality = GraphicsQuality.High;
    private GraphicsQuality _particleQuality = GraphicsQuality.High;
    private bool _lensFlareEnabled = true;
    private bool _bloomEnabled = true;
    private bool _vignetteEnabled = true;
    private bool _blackHoleLensingEnabled = true;
    private bool _atmosphereEnabled = true;
    private bool _cloudsEnabled = true;
    private bool _chromaticAberrationEnabled = true;

    /// <summary>
    /// Keeps the latest per-section time in milliseconds. The smoothed dictionary holds an
    /// exponential moving average of the same keys, and Draw sections are stored under a "Draw:"
    /// prefix.
    /// </summary>
    public Dictionary<string, double> Game1ProfileTimings { get; } = new();
    public Dictionary<string, double> Game1ProfileTimingsSmoothed { get; } = new();
    /// <summary>
    /// Weight of the newest sample in the average. Example: a smoothed 10 ms followed by a 20 ms
    /// sample becomes 10 × 0.9 + 20 × 0.1 = 11 ms.
    /// </summary>
    private const double Game1ProfileSmoothFactor = 0.1;
    private readonly System.Diagnostics.Stopwatch _game1ProfileStopwatch = new();

    /// <summary>
    /// Only graphics-device preferences and feature flags are set here, because the device and
    /// renderers do not exist yet. Settings that renderers consume are applied again in
    /// LoadContent.
    /// </summary>
    public Game1()
    {
        Instance = this;
        _graphics = new GraphicsDeviceManager(this);
        Content.RootDirectory = "Content";
        IsMouseVisible = true;
        
        _graphics.GraphicsProfile = GraphicsProfile.HiDef;
        
        var settings = GameSettings.Load();
        _postProcessingQuality = settings.PostProcessingQuality;
        _shaderQuality = settings.ShaderQuality;
        _particleQuality = settings.ParticleQuality;
        // Post-processing is disabled only by the Off quality level. A failed effect load in
        // LoadContent can switch it off later.
        _postProcessEnabled = _postProcessingQuality != GraphicsQuality.Off;
        _lensFlareEnabled = settings.EnableLensFlare;
        _bloomEnabled = settings.EnableBloom;
        _vignetteEnabled = settings.EnableVignette;
        _blackHoleLensingEnabled = settings.EnableBlackHoleLensing;
        _atmosphereEnabled = settings.EnableAtmosphere;
        _cloudsEnabled = settings.EnableClouds;
        _chromaticAberrationEnabled = settings.EnableChromaticAberration;
        _filmGrainEnabled = settings.EnableFilmGrain;
        
        _graphics.IsFullScreen = settings.IsFullScreen;
        _graphics.PreferredBackBufferWidth = settings.ResolutionWidth;
        _graphics.PreferredBackBufferHeight = settings.ResolutionHeight;
        _graphics.SynchronizeWithVerticalRetrace = settings.VSync;
        
        // With a zero inactive sleep time the game keeps running at full rate when its window
        // loses focus. The fixed step makes Update run at 60 Hz.
        InactiveSleepTime = TimeSpan.Zero;
        IsFixedTimeStep = true;
        TargetElapsedTime = TimeSpan.FromSeconds(1.0 / 60.0);
    }

    /// <summary>
    /// Block data and interaction registries are initialised first, because LoadContent uses
    /// BlockDatabase to assign atlas textures and models.
    /// </summary>
    protected override void Initialize()
    {
        BlockDatabase.Initialize();
        BlockInteractionRegistry.Initialize();
        StarmadeRemake.Core.InputManager.Initialize(Window, _graphics);

        // The starting camera sits 5,000 m out on Z, raised 5 m and moved 20 m toward the origin.
        // A yaw of π turns it around, and the small negative pitch tilts it down.
        _camera = new Camera3D(new Vector3(0, 0, WorldConstants.MetersToWorld(5000f)) + new Vector3(0, WorldConstants.MetersToWorld(5f), WorldConstants.MetersToWorld(-20f)));
        _camera.Yaw = MathF.PI;
        _camera.Pitch = -0.2f;
        _camera.UpdateAspectRatio(_graphics.PreferredBackBufferWidth, _graphics.PreferredBackBufferHeight);

        // Both managers must exist before base.Initialize, because that call runs LoadContent,
        // which registers states with them.
        _stateManager = new GameStateManager();
        _networkManager = new NetworkManager();

        base.Initialize();
    }

    protected override void LoadContent()
    {
        _spriteBatch = new SpriteBatch(GraphicsDevice);
        
        // This 1×1 white texture is stretched and tinted to draw the full-screen nebula fog.
        _pixelTexture = new Texture2D(GraphicsDevice, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });
        _statusFont = new BitmapFont(GraphicsDevice, 12, 20);
        
        _blockTextureAtlas = new BlockTextureAtlas(GraphicsDevice);
        // Procedural tiles are registered before LoadAndBuild so they are packed into the built
        // atlas. BlockDatabase then picks up the atlas coordinates, so the order of these three
        // calls matters.
        RegisterProceduralTextures(_blockTextureAtlas);
        _blockTextureAtlas.LoadAndBuild(Content, "Content/Textures");
        BlockDatabase.UpdateTexturesFromAtlas(_blockTextureAtlas);
        
        DoorInteraction.SetContentManager(Content);
        
        // This separate procedural atlas is used by the ship renderer only when the loaded block
        // atlas is unavailable.
        _blockTexture = TextureGenerator.GenerateBlockAtlas(GraphicsDevice);

        // All render targets are sized once, from the preferred back-buffer size at load time.
        int width = _graphics.PreferredBackBufferWidth;
        int height = _graphics.PreferredBackBufferHeight;
        
        // Only the scene target carries a 24-bit depth buffer, because the 3D world is drawn into
        // it. PreserveContents keeps its pixels when Draw switches to the copy target and then
        // binds it again in the same frame.
        _sceneTarget = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.Depth24, 0, RenderTargetUsage.PreserveContents);
        // The depth target is cleared before each use, so its contents need not survive a target
        // switch.
        _depthTarget = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.DiscardContents);
        _sceneCopy = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        _volumetricCloudRenderer = new VolumetricCloudRenderer(GraphicsDevice);
        _bloomTarget1 = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        _bloomTarget2 = new RenderTarget2D(GraphicsDevice, width, height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);

        try
        {
            // A missing or failing post-process effect turns post-processing off instead of
            // stopping start-up.
            _postProcessEffect = Content.Load<Effect>("Effects/PostProcess");
        }
        catch (Exception)
        {
            _postProcessEnabled = false;
        }
        
        try
        {
            // A failed load leaves _depthEffect null, which disables the debug depth pass through
            // the null checks in Draw and RenderDepthPass.
            _depthEffect = Content.Load<Effect>("Effects/DepthWrite");
        }
        catch (Exception)
        {
        }
        
        _volumetricCloudRenderer.LoadContent(Content);
        
        _shipRenderer = new ShipRenderer(GraphicsDevice);
        _shipRenderer.LoadShader(Content);
        if (_blockTextureAtlas != null && _blockTextureAtlas.Atlas != null)
        {
            // The second argument passed here is 512 with the loaded atlas and 256 with the
            // procedural fallback.
            _shipRenderer.SetBlockTexture(_blockTextureAtlas.Atlas, 512);
            _shipRenderer.SetBlockTextureAtlas(_blockTextureAtlas);
        }
        else
        {
            _shipRenderer.SetBlockTexture(_blockTexture, 256);
        }
        LoadBlockModels();
        
        _starfieldRenderer = new StarfieldRenderer(GraphicsDevice, 5000);
        _galaxyRenderer = new GalaxyRenderer(GraphicsDevice);
        _celestialRenderer = new CelestialRenderer(GraphicsDevice);
        _celestialRenderer.LoadShader(Content);
        _voxelPlanetRenderer = new VoxelPlanetRenderer(GraphicsDevice);
        _meshPlanetRenderer = new MeshPlanetRenderer(GraphicsDevice);
        _shadowMapRenderer = new ShadowMapRenderer(GraphicsDevice);
        
        // Settings are read again here because the planet and shadow renderers only exist from
        // this point. Their quality setters run before their LoadContent calls.
        var settings = GameSettings.Load();
        _meshPlanetRenderer.SetTerrainTextureQuality(settings.TerrainTextureQuality);
        _meshPlanetRenderer.SetTriplanarMapping(settings.EnableTriplanarMapping);
        _shadowMapRenderer.SetQuality(settings.ShadowQuality);
        
        _meshPlanetRenderer.LoadContent(Content);
        _shadowMapRenderer.LoadContent(Content);
        _nebulaRenderer = new NebulaRenderer(GraphicsDevice);
        _nebulaRenderer.LoadContent(Content);
        _blackHoleRenderer = new BlackHoleRenderer(GraphicsDevice);
        _blackHoleRenderer.LoadContent(Content);
        _pulsarRenderer = new PulsarRenderer(GraphicsDevice);
        _pulsarRenderer.LoadContent(Content);
        _wormholeRenderer = new WormholeRenderer(GraphicsDevice);
        _wormholeRenderer.LoadContent(Content);
        
        _audioManager = new AudioManager();
        _audioManager.LoadSettings();
        _audioManager.LoadContent(Content);
        _audioManager.StartMusic();
        _audioManager.StartSpaceshipAmbient();

        // The ship is created at a fixed spot 50 km out on Z. InitializeGameWorld moves it next to
        // a planet once the world exists.
        _playerShip = ShipFactory.CreateTestShip();
        _playerShip.Position = new Vector3(0, 0, WorldConstants.MetersToWorld(50000f));
        _shipController = new ShipController(_playerShip);

        // The build, flight and EVA states share the same camera, ship and ship renderer
        // instances. The boot sequence becomes current at once, without a transition.
        _stateManager.RegisterState(new BootSequenceState(this));
        _stateManager.RegisterState(new MainMenuState(this));
        _stateManager.RegisterState(new SettingsMenuState(this));
        _stateManager.RegisterState(new MultiplayerMenuState(this, _networkManager));
        _stateManager.RegisterState(new BuildModeState(this, _camera, _playerShip, _shipRenderer));
        _stateManager.RegisterState(new FlightModeState(this, _camera, _playerShip, _shipRenderer, _shipController));
        _stateManager.RegisterState(new EVAModeState(this, _camera, _playerShip, _shipRenderer));
        _stateManager.RegisterState(new GalaxyMapState(this));
        _stateManager.RegisterState(new SolarSystemMapState(this));
        _stateManager.RegisterState(new UniverseMapState(this));
        _stateManager.SwitchToImmediate<BootSequenceState>();
    }

    /// <summary>
    /// Each model loads independently, so a missing file skips only that block and the rest still
    /// load. Every model is shifted down half a unit on Y, and the number passed is the block id
    /// that receives the model.
    /// </summary>
    private void LoadBlockModels()
    {
        try
        {
            Model thrusterModel = Content.Load<Model>("Models/Thruster");
            Vector3 thrusterOffset = new Vector3(0, -0.5f, 0);
            BlockDatabase.SetBlockModel(3, thrusterModel, thrusterOffset);
        }
        catch (Exception) { }

        try
        {
            Model turretModel = Content.Load<Model>("Models/LaserTurret");
            Vector3 turretOffset = new Vector3(0, -0.5f, 0);
            BlockDatabase.SetBlockModel(6, turretModel, turretOffset);
        }
        catch (Exception) { }

        try
        {
            Model lightModel = Content.Load<Model>("Models/Light");
            Vector3 lightOffset = new Vector3(0, -0.5f, 0);
            BlockDatabase.SetBlockModel(11, lightModel, lightOffset);
        }
        catch (Exception) { }

        try
        {
            Model doorModel = Content.Load<Model>("Models/Door");
            Vector3 doorOffset = new Vector3(0, -0.5f, 0);
            BlockDatabase.SetBlockModel(16, doorModel, doorOffset);
        }
        catch (Exception) { }

        try
        {
            Model reactorModel = Content.Load<Model>("Models/Reactor");
            Vector3 reactorOffset = new Vector3(0, -0.5f, 0);
            BlockDatabase.SetBlockModel(4, reactorModel, reactorOffset);
        }
        catch (Exception) { }

        try
        {
            Model shieldModel = Content.Load<Model>("Models/ShieldGenerator");
            Vector3 shieldOffset = new Vector3(0, -0.5f, 0);
            BlockDatabase.SetBlockModel(7, shieldModel, shieldOffset);
        }
        catch (Exception) { }

        try
        {
            Model cockpitModel = Content.Load<Model>("Models/Cockpit");
            Vector3 cockpitOffset = new Vector3(0, -0.5f, 0);
            BlockDatabase.SetBlockModel(9, cockpitModel, cockpitOffset);
        }
        catch (Exception) { }

        // Load slope models
        Model slopeModel = null;
        Model cornerModel = null;
        Model innerCornerModel = null;
        
        try { slopeModel = Content.Load<Model>("Models/Slope"); } catch (Exception) { }
        try { cornerModel = Content.Load<Model>("Models/Corner"); } catch (Exception) { }
        try { innerCornerModel = Content.Load<Model>("Models/InnerCorner"); } catch (Exception) { }
        
        // The slope pass is skipped when none of the three shared models loaded. Otherwise every
        // slope variant of every base block shares the same model instances.
        if (slopeModel != null || cornerModel != null || innerCornerModel != null)
        {
            foreach (var baseBlock in BlockDatabase.GetAllBlockTypes())
            {
                // Only base blocks are walked here, meaning those with BaseBlockId 0 that declare
                // slopes. Their variants are reached through GetSlopeVariants, not visited on
                // their own.
                if (baseBlock.HasSlopes && baseBlock.BaseBlockId == 0)
                {
                    var slopeVariants = BlockDatabase.GetSlopeVariants(baseBlock.Id);
                    foreach (var slopeId in slopeVariants)
                    {
                        var slopeBlock = BlockDatabase.GetBlockType(slopeId);
                        if (slopeBlock != null)
                        {
                            // Variant 1 gets the slope model, 2 the corner and 3 the inner corner.
                            // Any other variant number keeps whatever model it already had.
                            switch (slopeBlock.SlopeVariant)
                            {
                                case 1:
                                    if (slopeModel != null)
                                        BlockDatabase.SetBlockModel(slopeId, slopeModel, new Vector3(0, -0.5f, 0));
                                    break;
                                case 2:
                                    if (cornerModel != null)
                                        BlockDatabase.SetBlockModel(slopeId, cornerModel, new Vector3(0, -0.5f, 0));
                                    break;
                                case 3:
                                    if (innerCornerModel != null)
                                        BlockDatabase.SetBlockModel(slopeId, innerCornerModel, new Vector3(0, -0.5f, 0));
                                    break;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Cuts 16×16 tiles out of the 256×256 procedural atlas, which has 16 tiles per row. Each tile
    /// becomes its own texture registered under a procedural path, and the temporary atlas is
    /// disposed afterwards.
    /// </summary>
    private void RegisterProceduralTextures(BlockTextureAtlas atlas)
    {
        Texture2D proceduralAtlas = TextureGenerator.GenerateBlockAtlas(GraphicsDevice);
        // The buffer size must match the atlas size for GetData to read it in full.
        Color[] atlasData = new Color[256 * 256];
        proceduralAtlas.GetData(atlasData);

        var textureMap = new Dictionary<int, string>
        {
            { 0, "procedural/hull" },
            { 1, "procedural/glass" },
            { 2, "procedural/thruster" },
            { 3, "procedural/reactor" },
            { 4, "procedural/battery" },
            { 5, "procedural/laser" },
            { 6, "procedural/shield" },
            { 7, "procedural/cargo" },
            { 8, "procedural/cockpit" },
            { 9, "procedural/sensor" },
            { 10, "procedural/light" },
            { 11, "procedural/heavy_armor" },
            { 12, "procedural/light_armor" },
            { 13, "procedural/mining_laser" }
        };

        foreach (var (textureIndex, path) in textureMap)
        {
            // Example: index 13 gives tileX 13 and tileY 0, so the tile's first pixel is at 13 ×
            // 16 = 208. Every index in the map is below 16, so all tiles come from the first row.
            int tileX = textureIndex % 16;
            int tileY = textureIndex / 16;

            Color[] tileData = new Color[16 * 16];
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 16; x++)
                {
                    // The source row is tileY × 16 + y and the column is tileX × 16 + x, flattened
                    // with a stride of 256.
                    int srcIndex = (tileY * 16 + y) * 256 + (tileX * 16 + x);
                    tileData[y * 16 + x] = atlasData[srcIndex];
                }
            }

            Texture2D tileTexture = new Texture2D(GraphicsDevice, 16, 16);
            tileTexture.SetData(tileData);
            atlas.RegisterProceduralTexture(path, tileTexture);
        }

        proceduralAtlas.Dispose();
    }

    protected override void Update(GameTime gameTime)
    {
        // When the window loses focus while the mouse is captured, the mouse is released and the
        // cursor shown so the player can use it outside the game.
        if (!IsActive && Core.InputManager.IsMouseCaptured)
        {
            Core.InputManager.ReleaseMouse();
            IsMouseVisible = true;
        }

        // Time and input are updated first, because everything below reads DeltaTime or this
        // frame's key presses.
        Core.Time.Update(gameTime);
        Core.InputManager.Update();

        if (Core.InputManager.IsKeyPressed(Keys.Escape))
        {
            // The current state gets the first chance to handle Escape. If it declines, the main
            // menu quits the game and every other state returns to the main menu.
            if (_stateManager.CurrentState is MainMenuState menu)
            {
                if (!menu.HandleEscape()) Exit();
            }
            else if (!(_stateManager.CurrentState?.HandleEscape() ?? false))
            {
                _stateManager.SwitchToImmediate<MainMenuState>();
                // Leaving play for the menu leaves the multiplayer session too.
                if (_networkManager.IsMultiplayer) _networkManager.Disconnect();
            }
        }

        // Quick save and quick load are checked before the main-menu branch, so F5 and F9 respond
        // in every state, including the menu.
        if (Core.InputManager.IsKeyPressed(Keys.F5))
        {
            PerformQuickSave();
        }

        if (Core.InputManager.IsKeyPressed(Keys.F9))
        {
            PerformQuickLoad();
        }

        // In the main menu only audio and the state itself advance. World, renderer and network
        // updates and profiling are skipped, and the save-status timer does not count down.
        if (_stateManager.CurrentState is MainMenuState)
        {
            _audioManager.Update(Core.Time.DeltaTime);
            _stateManager.Update(gameTime);
            base.Update(gameTime);
            return;
        }

        // The stopwatch restarts each frame. Each ProfileGame1 call records the time since the
        // previous mark, so a label measures the code just above it.
        _game1ProfileStopwatch.Restart();
        long lastTicks = _game1ProfileStopwatch.ElapsedTicks;
        void ProfileGame1(string name)
        {
            long now = _game1ProfileStopwatch.ElapsedTicks;
            double ms = ((now - lastTicks) * 1000.0) / System.Diagnostics.Stopwatch.Frequency;
            Game1ProfileTimings[name] = ms;
            if (!Game1ProfileTimingsSmoothed.ContainsKey(name))
                Game1ProfileTimingsSmoothed[name] = ms;
            else
                Game1ProfileTimingsSmoothed[name] = Game1ProfileTimingsSmoothed[name] * (1.0 - Game1ProfileSmoothFactor) + ms * Game1ProfileSmoothFactor;
            lastTicks = now;
        }

        // Parent before child: after the universe updates, its current galaxy is read again, and
        // after the galaxy updates, its active system, so a change of galaxy or system is picked
        // up in the same frame.
        if (_universe != null)
        {
            _universe.Update(_camera.Position, Core.Time.DeltaTime);
            _galaxy = _universe.CurrentGalaxy;
        }
        ProfileGame1("Universe");
        
        if (_galaxy != null)
        {
            _galaxy.Update(_camera.Position, Core.Time.DeltaTime);
            _solarSystem = _galaxy.ActiveSystem;
        }
        ProfileGame1("Galaxy");
        
        if (_solarSystem != null)
        {
            _solarSystem.Update(Core.Time.DeltaTime);
            // Mesh planets attached to bodies are advanced separately after the system update.
            foreach (var body in _solarSystem.Bodies)
            {
                if (body.MeshPlanet != null)
                {
                    body.MeshPlanet.Update(Core.Time.DeltaTime);
                }
            }
        }
        ProfileGame1("Solar System");
        
        if (_galaxy != null)
        {
            _galaxyRenderer.Update(_galaxy, _galaxy.PlayerGalaxyPosition, Core.Time.DeltaTime);
        }
        ProfileGame1("Galaxy Renderer");
        
        _celestialRenderer.Update(Core.Time.DeltaTime);
        ProfileGame1("Celestial Renderer");
        
        _blackHoleRenderer.Update(Core.Time.DeltaTime);
        _pulsarRenderer.Update(Core.Time.DeltaTime);
        _wormholeRenderer.Update(Core.Time.DeltaTime);
        ProfileGame1("Renderers (BH/Pulsar/WH)");
        
        UpdateProximityAudio(Core.Time.DeltaTime);
        ProfileGame1("Proximity Audio");
        
        _audioManager.Update(Core.Time.DeltaTime);
        ProfileGame1("Audio Manager");

        if (_saveStatusTimer > 0)
        {
            _saveStatusTimer -= Core.Time.DeltaTime;
        }
        
        // The network updates before the current state, so the state sees this frame's network
        // changes.
        _networkManager.Update(Core.Time.DeltaTime);
        ProfileGame1("Networking");
        
        // The current state runs last, after the world, renderers, audio and network have
        // advanced.
        _stateManager.Update(gameTime);
        ProfileGame1("State Update");

        base.Update(gameTime);
    }

    /// <summary>
    /// Covers the viewport with the nebula tint. Alpha is Strength × 200, clamped to 0–220: a
    /// strength of 0.5 gives 100, and 1.5 gives 300, which clamps to 220 so the scene stays faintly
    /// visible.
    /// </summary>
    private void DrawNebulaFogOverlay(NebulaRenderer.NebulaLocalEffect effect)
    {
        if (_pixelTexture == null)
            return;

        Color tint = effect.Tint;
        float alphaValue = MathHelper.Clamp(effect.Strength * 200f, 0f, 220f);
        tint.A = (byte)alphaValue;
        // NonPremultiplied blending is used because only the alpha byte is set on an otherwise
        // opaque tint.
        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.NonPremultiplied, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone);
        _spriteBatch.Draw(
            _pixelTexture,
            new Rectangle(0, 0, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height),
            tint
        );
        _spriteBatch.End();
    }

    protected override void Draw(GameTime gameTime)
    {
        // The menu draws directly to the back buffer, with the viewport reset to its full size,
        // and skips the world and post-processing.
        if (_stateManager.CurrentState is MainMenuState)
        {
            GraphicsDevice.SetRenderTarget(null);
            GraphicsDevice.Viewport = new Viewport(0, 0,
                GraphicsDevice.PresentationParameters.BackBufferWidth,
                GraphicsDevice.PresentationParameters.BackBufferHeight);
            GraphicsDevice.Clear(new Color(5, 5, 15));
            
            _stateManager.Draw(gameTime);
            _stateManager.DrawUI(_spriteBatch);
            
            base.Draw(gameTime);
            return;
        }
        
        // When post-processing is off, the steps below draw straight to the back buffer and no
        // offscreen target is used.
        if (_postProcessEnabled && _postProcessEffect != null)
        {
            GraphicsDevice.SetRenderTarget(_sceneTarget);
            GraphicsDevice.Viewport = new Viewport(0, 0, _sceneTarget.Width, _sceneTarget.Height);
        }
        
        // Base clear color, which may be tinted by local nebula ambiance.
        Color clearColor = new Color(5, 5, 15);

        if (_galaxy != null)
        {
            var localNebula = _nebulaRenderer.GetLocalEffect(_galaxy.Nebulae, _galaxy.PlayerGalaxyPosition);
            if (localNebula.HasValue)
            {
                // The clear colour moves toward the nebula tint by Strength × 0.65, clamped to
                // 0–1. Example: strength 1 gives a 65 % blend.
                float blend = MathHelper.Clamp(localNebula.Value.Strength * 0.65f, 0f, 1f);
                clearColor = Color.Lerp(clearColor, new Color(localNebula.Value.Tint.R, localNebula.Value.Tint.G, localNebula.Value.Tint.B), blend);
            }
        }

        GraphicsDevice.Clear(clearColor);
        
        if (_galaxy != null)
        {
            _nebulaRenderer.Update(Core.Time.DeltaTime);
            _nebulaRenderer.Draw(_galaxy.Nebulae, _galaxy.PlayerGalaxyPosition, _camera);
            _galaxyRenderer.Draw(_galaxy, _camera);
        }

        bool isBlackHole = _galaxy?.ActiveStar?.Type == StarType.BlackHole;
        bool isPulsar = _galaxy?.ActiveStar?.Type == StarType.Pulsar;

        // The backdrop drawn so far is copied, the scene target is cleared to black, and the black
        // hole raymarch redraws the frame using the copy as its background. This only happens when
        // lensing and post-processing are both available.
        if (isBlackHole && _galaxy != null && _solarSystem != null && _solarSystem.Star != null && _blackHoleLensingEnabled && _postProcessEnabled && _postProcessEffect != null && _sceneTarget != null && _sceneCopy != null && _galaxy.ActiveStar != null)
        {
            GraphicsDevice.SetRenderTarget(_sceneCopy);
            GraphicsDevice.Viewport = new Viewport(0, 0, _sceneCopy.Width, _sceneCopy.Height);
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp);
            _spriteBatch.Draw(_sceneTarget, Vector2.Zero, Color.White);
            _spriteBatch.End();
            GraphicsDevice.SetRenderTarget(_sceneTarget);
            GraphicsDevice.Viewport = new Viewport(0, 0, _sceneTarget.Width, _sceneTarget.Height);
            GraphicsDevice.Clear(Color.Black);
            _blackHoleRenderer.DrawFullscreenRaymarch(_solarSystem.Star, _galaxy.ActiveStar, _camera, _sceneCopy);
        }

        // The sprite batch and the special renderers change device state, so depth, blending and
        // culling are restored before opaque 3D drawing.
        GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        GraphicsDevice.BlendState = BlendState.Opaque;
        GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

        // Draw uses its own stopwatch, so draw timings are measured separately from the update
        // marks.
        var drawStopwatch = System.Diagnostics.Stopwatch.StartNew();
        long drawLastTicks = drawStopwatch.ElapsedTicks;
        void ProfileDraw(string name)
        {
            long now = drawStopwatch.ElapsedTicks;
            double ms = ((now - drawLastTicks) * 1000.0) / System.Diagnostics.Stopwatch.Frequency;
            string key = "Draw:" + name;
            Game1ProfileTimings[key] = ms;
            if (!Game1ProfileTimingsSmoothed.ContainsKey(key))
                Game1ProfileTimingsSmoothed[key] = ms;
            else
                Game1ProfileTimingsSmoothed[key] = Game1ProfileTimingsSmoothed[key] * (1.0 - Game1ProfileSmoothFactor) + ms * Game1ProfileSmoothFactor;
            drawLastTicks = now;
        }

        // For pulsars and black holes the celestial renderer skips the star, which their own
        // renderers draw. The flag is cleared right after use so later frames start clean.
        _celestialRenderer.SetSkipStarRendering(isPulsar || isBlackHole);
        if (_solarSystem != null)
        {
            _celestialRenderer.Draw(_solarSystem, _camera);
            ProfileDraw("Celestial Bodies");
            _celestialRenderer.SetSkipStarRendering(false);
            
            if (isPulsar && _solarSystem.Star != null)
            {
                if (_galaxy?.ActiveStar != null && _pulsarRenderer != null)
                {
                    // The pulsar surface is drawn first. With post-processing on, the scene is
                    // then copied and the raymarch draws over the live target; unlike the black
                    // hole path, the target is not cleared first.
                    _pulsarRenderer.DrawStarSurface(_solarSystem.Star, _galaxy.ActiveStar, _camera);
                    if (_postProcessEnabled && _postProcessEffect != null && _sceneTarget != null && _sceneCopy != null)
                    {
                        GraphicsDevice.SetRenderTarget(_sceneCopy);
                        GraphicsDevice.Viewport = new Viewport(0, 0, _sceneCopy.Width, _sceneCopy.Height);
                        _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp);
                        _spriteBatch.Draw(_sceneTarget, Vector2.Zero, Color.White);
                        _spriteBatch.End();
                        GraphicsDevice.SetRenderTarget(_sceneTarget);
                        GraphicsDevice.Viewport = new Viewport(0, 0, _sceneTarget.Width, _sceneTarget.Height);
                        _pulsarRenderer.DrawFullscreenRaymarch(_solarSystem.Star, _galaxy.ActiveStar, _camera, _sceneCopy);
                    }
                }
            }
            
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            if (_shadowsEnabled && _shadowMapRenderer.IsReady && _playerShip != null && _solarSystem.Star != null)
            {
                // Only a mesh planet whose centre is within twice its radius of the camera
                // receives the ship shadow; the nearest such planet wins.
                MeshPlanet closestMeshPlanet = null;
                float closestDist = float.MaxValue;
                foreach (var mp in _solarSystem.MeshPlanets)
                {
                    float dist = (float)(mp.Body.WorldPosition - _camera.WorldPosition).Length();
                    if (dist < mp.Radius * 2f && dist < closestDist) { closestMeshPlanet = mp; closestDist = dist; }
                }

                if (closestMeshPlanet != null)
                {
                    Vector3 starRelative = _solarSystem.Star.WorldPosition.ToRelativeVector3(_camera.WorldPosition);
                    // The light direction points from the star toward that planet, computed in
                    // camera-relative coordinates.
                    Vector3 sunDir = Vector3.Normalize(closestMeshPlanet.Body.WorldPosition.ToRelativeVector3(_camera.WorldPosition) - starRelative);
                    Vector3 shipRelative = _playerShip.WorldPosition.ToRelativeVector3(_camera.WorldPosition);
                    float planetRadius = 0.0009999999f * _shadowMapRenderer.FrustumMultiplier;

                    // With post-processing on, EndShadowPass is given the scene target to bind
                    // again. The viewport is then reset to the scene size so the shadow map's size
                    // does not carry over.
                    var reRenderTarget = _postProcessEnabled ? _sceneTarget : null;
                    _shadowMapRenderer.BeginShadowPass(sunDir, shipRelative, planetRadius);
                    _shadowMapRenderer.RenderShipShadow(_playerShip, _camera);
                    _shadowMapRenderer.EndShadowPass(reRenderTarget);

                    if (_postProcessEnabled && _sceneTarget != null)
                        GraphicsDevice.Viewport = new Viewport(0, 0, _sceneTarget.Width, _sceneTarget.Height);

                    _meshPlanetRenderer.SetShadowMap(_shadowMapRenderer.ShadowMap, _shadowMapRenderer.LightViewProjection, Vector3.Zero);
                }
                else
                {
                    // When no planet is close enough, or shadows cannot be drawn, the planet
                    // renderer's shadow map is cleared, so no stale shadow from an earlier frame
                    // is used.
                    _meshPlanetRenderer.ClearShadowMap();
                }
            }
            else
            {
                _meshPlanetRenderer.ClearShadowMap();
            }
            ProfileDraw("Shadow Maps");

            // Mesh planets are lit by the star, so none are drawn in a system without one.
            if (_solarSystem.Star != null)
            {
                foreach (var meshPlanet in _solarSystem.MeshPlanets)
                {
                    _meshPlanetRenderer.Draw(meshPlanet, _camera, _solarSystem.Star);
                }
            }
            ProfileDraw("Mesh Planets");
        }
        
        GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        GraphicsDevice.BlendState = BlendState.Opaque;
        GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        
        if (_solarSystem != null && _solarSystem.Wormholes.Count > 0)
        {
            _wormholeRenderer.Draw(_solarSystem.Wormholes, _camera);
        }

        GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        GraphicsDevice.BlendState = BlendState.Opaque;
        GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        
        if (_galaxy != null)
        {
            // The fog is drawn after the world but before the state's 3D pass, so what the state
            // draws is not covered by it.
            var localNebula = _nebulaRenderer.GetLocalEffect(_galaxy.Nebulae, _galaxy.PlayerGalaxyPosition);
            if (localNebula.HasValue)
            {
                DrawNebulaFogOverlay(localNebula.Value);
            }
        }
        
        _stateManager.Draw(gameTime);
        ProfileDraw("State 3D");
        
        // Clouds are drawn only while the camera is within 1.25 radii of a mesh planet, and they
        // need post-processing because they read the scene copy.
        if (_postProcessEnabled && _cloudsEnabled && _volumetricCloudRenderer.IsReady && _sceneTarget != null && _sceneCopy != null && _solarSystem != null)
        {
            MeshPlanet cameraPlanet = GetPlanetCameraInside();
            if (cameraPlanet != null && _solarSystem.Star != null)
            {
                _volumetricCloudRenderer.Draw(_sceneTarget, _sceneCopy, _spriteBatch, _camera, _solarSystem.Star, cameraPlanet);
            }
        }

        if (_postProcessEnabled && _depthEffect != null && _depthTarget != null && _debugDepthView)
        {
            RenderDepthPass();
        }

        // After post-processing the back buffer is bound, so the UI and save message drawn next
        // are not bloomed or vignetted.
        if (_postProcessEnabled && _postProcessEffect != null)
        {
            ApplyPostProcessing();
        }
        ProfileDraw("Post-Process");
        
        _stateManager.DrawUI(_spriteBatch);
        ProfileDraw("State UI");

        if (_saveStatusTimer > 0)
        {
            DrawSaveStatusMessage();
        }

        GraphicsDevice.DepthStencilState = DepthStencilState.Default;
        GraphicsDevice.BlendState = BlendState.Opaque;
        GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
        
        base.Draw(gameTime);
    }

    /// <summary>
    /// Returns the nearest mesh planet whose centre is within 1.25 × its radius of the camera, or
    /// null. Example: radius 1,000 counts up to a distance of 1,250.
    /// </summary>
    private MeshPlanet GetPlanetCameraInside()
    {
        if (_solarSystem == null)
            return null;

        MeshPlanet closest = null;
        double closestDist = double.MaxValue;
        foreach (var meshPlanet in _solarSystem.MeshPlanets)
        {
            var rel = meshPlanet.Body.WorldPosition - _camera.WorldPosition;
            double dist = rel.Length();
            float radius = meshPlanet.Radius * 1.25f;
            if (dist < radius && dist < closestDist)
            {
                closest = meshPlanet;
                closestDist = dist;
            }
        }
        return closest;
    }

    /// <summary>
    /// Sets every shader uniform, then runs three passes to build bloom (bright extract into the
    /// first bloom target, horizontal blur into the second, vertical blur back into the first). A
    /// final pass composites the scene with the bloom onto the back buffer, or shows depth when
    /// debug view is on.
    /// </summary>
    private void ApplyPostProcessing()
    {
        if (_sceneTarget == null)
            return;

        if (_postProcessEffect == null)
            return;

        int width = _graphics.PreferredBackBufferWidth;
        int height = _graphics.PreferredBackBufferHeight;

        // This projection maps pixel coordinates with y growing downward, matching the
        // sprite-batch draws below.
        Matrix projection = Matrix.CreateOrthographicOffCenter(0, width, height, 0, 0, 1);

        _postProcessEffect.Parameters["MatrixTransform"]?.SetValue(projection);
        _postProcessEffect.Parameters["ScreenSize"]?.SetValue(new Vector2(width, height));
        _postProcessEffect.Parameters["Exposure"]?.SetValue(1.15f);
        _postProcessEffect.Parameters["Contrast"]?.SetValue(1.08f);
        _postProcessEffect.Parameters["Saturation"]?.SetValue(1.05f);
        // A disabled vignette or bloom is sent as zero strength instead of skipping the uniform,
        // so the same shader path serves both cases.
        _postProcessEffect.Parameters["VignetteStrength"]?.SetValue(_vignetteEnabled ? _vignetteStrength : 0f);
        _postProcessEffect.Parameters["VignetteRadius"]?.SetValue(0.75f);
        _postProcessEffect.Parameters["BloomStrength"]?.SetValue(_bloomEnabled ? _bloomStrength : 0f);
        _postProcessEffect.Parameters["BloomThreshold"]?.SetValue(0.5f);
        _postProcessEffect.Parameters["Time"]?.SetValue(Core.Time.TotalTime);
        _postProcessEffect.Parameters["FilmGrainIntensity"]?.SetValue(_filmGrainEnabled ? 0.03f : 0f);

        if (_lensFlareEnabled)
        {
            CalculateSunScreenPosition();
        }
        else
        {
            // With lens flare off, the sun is placed off-screen at zero intensity, so the shader
            // adds no flare.
            _postProcessEffect.Parameters["SunScreenPosition"]?.SetValue(new Vector2(-10, -10));
            _postProcessEffect.Parameters["SunIntensity"]?.SetValue(0f);
        }
        
        // This must run before the chromatic aberration uniform, because it updates
        // _blackHoleChromaticAberration for the current frame.
        SetBlackHolePostProcessParams();
        _postProcessEffect.Parameters["ChromaticAberrationStrength"]?.SetValue(_chromaticAberrationEnabled ? _blackHoleChromaticAberration : 0f);
        
        float currentTimeWarp = GetCurrentTimeWarp();
        // Intensity grows by 0.01 per step of warp above 1. Example: warp 1 gives 0, 51 gives 0.5,
        // and 101 or more gives 1.
        float timeWarpIntensity = currentTimeWarp > 1f ? MathHelper.Clamp((currentTimeWarp - 1f) / 100f, 0f, 1f) : 0f;
        _postProcessEffect.Parameters["TimeWarpFactor"]?.SetValue(currentTimeWarp);
        _postProcessEffect.Parameters["TimeWarpIntensity"]?.SetValue(timeWarpIntensity);
        
        // Outside flight mode all warp values are zero, so the shader shows no warp effect.
        var (warpIntensity, warpSpeed, warpEngageIntensity, warpExitIntensity) = GetWarpState();
        _postProcessEffect.Parameters["WarpIntensity"]?.SetValue(warpIntensity);
        _postProcessEffect.Parameters["WarpSpeed"]?.SetValue(warpSpeed);
        _postProcessEffect.Parameters["WarpEngageIntensity"]?.SetValue(warpEngageIntensity);
        _postProcessEffect.Parameters["WarpExitIntensity"]?.SetValue(warpExitIntensity);
        
        var (warpChargeIntensity, hyperwarpChargeIntensity) = GetWarpChargeState();
        _postProcessEffect.Parameters["WarpChargeIntensity"]?.SetValue(warpChargeIntensity);
        _postProcessEffect.Parameters["HyperwarpChargeIntensity"]?.SetValue(hyperwarpChargeIntensity);

        GraphicsDevice.SetRenderTarget(_bloomTarget1);
        GraphicsDevice.Viewport = new Viewport(0, 0, width, height);
        GraphicsDevice.Clear(Color.Black);
        _postProcessEffect.CurrentTechnique = _postProcessEffect.Techniques["BloomExtract"];
        _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, _postProcessEffect);
        _spriteBatch.Draw(_sceneTarget, Vector2.Zero, Color.White);
        _spriteBatch.End();

        GraphicsDevice.SetRenderTarget(_bloomTarget2);
        GraphicsDevice.Viewport = new Viewport(0, 0, width, height);
        GraphicsDevice.Clear(Color.Black);
        _postProcessEffect.CurrentTechnique = _postProcessEffect.Techniques["BlurHorizontal"];
        _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, _postProcessEffect);
        _spriteBatch.Draw(_bloomTarget1, Vector2.Zero, Color.White);
        _spriteBatch.End();

        GraphicsDevice.SetRenderTarget(_bloomTarget1);
        GraphicsDevice.Viewport = new Viewport(0, 0, width, height);
        GraphicsDevice.Clear(Color.Black);
        _postProcessEffect.CurrentTechnique = _postProcessEffect.Techniques["BlurVertical"];
        _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, _postProcessEffect);
        _spriteBatch.Draw(_bloomTarget2, Vector2.Zero, Color.White);
        _spriteBatch.End();

        GraphicsDevice.SetRenderTarget(null);
        GraphicsDevice.Viewport = new Viewport(0, 0, width, height);
        GraphicsDevice.Clear(Color.Black);

        _postProcessEffect.Parameters["BloomTexture"]?.SetValue(_bloomTarget1);

        _postProcessEffect.Parameters["DepthTextureEnabled"]?.SetValue(_debugDepthView ? 1f : 0f);
        if (_debugDepthView && _depthTarget != null)
        {
            _postProcessEffect.Parameters["DepthTexture"]?.SetValue(_depthTarget);
        }

        // The debug depth view replaces the composite and returns early. If the shader has no
        // DebugDepth technique, the normal composite is drawn.
        if (_debugDepthView && _depthTarget != null)
        {
            var debugTechnique = _postProcessEffect.Techniques["DebugDepth"];
            if (debugTechnique != null)
            {
                _postProcessEffect.CurrentTechnique = debugTechnique;
                _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone, _postProcessEffect);
                _spriteBatch.Draw(_depthTarget, new Rectangle(0, 0, width, height), Color.White);
                _spriteBatch.End();
                return;
            }
        }

        _postProcessEffect.CurrentTechnique = _postProcessEffect.Techniques["Composite"];
        _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.LinearClamp, DepthStencilState.None, RasterizerState.CullNone, _postProcessEffect);
        _spriteBatch.Draw(_sceneTarget, new Rectangle(0, 0, width, height), Color.White);
        _spriteBatch.End();
    }

    /// <summary>
    /// Writes the celestial bodies and the player ship into the depth target for the debug view,
    /// then unbinds it. ApplyPostProcessing reads the result afterwards.
    /// </summary>
    private void RenderDepthPass()
    {
        if (_depthEffect == null || _depthTarget == null)
            return;

        GraphicsDevice.SetRenderTarget(_depthTarget);
        GraphicsDevice.Clear(ClearOptions.Target, Color.Black, 1f, 0);
        
        // These near and far planes match the constants SetBlackHolePostProcessParams uses to
        // normalise the black hole's depth.
        _depthEffect.Parameters["NearPlane"]?.SetValue(0.000005f);
        _depthEffect.Parameters["FarPlane"]?.SetValue(10000f);

        Matrix viewProjection = _camera.ViewMatrix * _camera.ProjectionMatrix;
        
        if (_solarSystem != null)
        {
            _celestialRenderer.DrawDepthPass(_solarSystem, _camera, _depthEffect);
        }

        if (_playerShip != null)
        {
            Vector3 relativePosition = _playerShip.WorldPosition.ToRelativeVector3(_camera.WorldPosition);
            // The ship is scaled, rotated, then moved to its camera-relative position, the same
            // frame used for every other position in this class.
            Matrix shipWorld = Matrix.CreateScale(0.00002f) * Matrix.CreateFromQuaternion(_playerShip.Rotation) * Matrix.CreateTranslation(relativePosition);
            Matrix shipWVP = shipWorld * viewProjection;
            
            _depthEffect.CurrentTechnique = _depthEffect.Techniques["WriteDepth"];
            GraphicsDevice.DepthStencilState = DepthStencilState.Default;
            GraphicsDevice.BlendState = BlendState.Opaque;
            GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            _shipRenderer.DrawMeshOnly(_playerShip, _depthEffect, shipWVP);
        }

        GraphicsDevice.SetRenderTarget(null);
    }

    /// <summary>
    /// Projects the star into [0,1] screen space for the lens flare. The intensity falls off with
    /// distance and with how far the star sits outside the screen.
    /// </summary>
    private void CalculateSunScreenPosition()
    {
        if (_postProcessEffect == null || _solarSystem?.Star == null)
            return;

        Vector3 sunRelative = _solarSystem.Star.WorldPosition.ToRelativeVector3(_camera.WorldPosition);

        Matrix viewProjection = _camera.ViewMatrix * _camera.ProjectionMatrix;
        Vector4 sunClip = Vector4.Transform(new Vector4(sunRelative, 1f), viewProjection);

        // A positive W means the star is in front of the camera. Behind it, the flare is moved
        // off-screen with zero intensity.
        if (sunClip.W > 0)
        {
            Vector3 sunNDC = new Vector3(sunClip.X, sunClip.Y, sunClip.Z) / sunClip.W;

            float screenX = (sunNDC.X + 1f) * 0.5f;
            // NDC y points up while screen y points down, hence the flip.
            float screenY = (1f - sunNDC.Y) * 0.5f;

            float distance = sunRelative.Length();
            // Intensity falls linearly to zero at 50,000 units. Example: distance 10,000 gives
            // 0.8, which is sent as 0.4 after the halving below.
            float intensity = MathHelper.Clamp(1f - distance / 50000f, 0f, 1f);

            if (screenX < 0 || screenX > 1 || screenY < 0 || screenY > 1)
            {
                // Off-screen, the smaller of the horizontal and vertical offsets from centre sets
                // the fade. Example: (1.2, 0.9) gives min(0.7, 0.4) = 0.4, a factor of 0.2; (1.2,
                // 0.5) gives 0, so the flare keeps full strength.
                float edgeDist = MathF.Min(MathF.Min(MathF.Abs(screenX - 0.5f), MathF.Abs(screenY - 0.5f)), 0.5f);
                intensity *= MathHelper.Clamp(1f - edgeDist * 2f, 0f, 1f);
            }

            _postProcessEffect.Parameters["SunScreenPosition"]?.SetValue(new Vector2(screenX, screenY));
            _postProcessEffect.Parameters["SunIntensity"]?.SetValue(intensity * 0.5f);
            _postProcessEffect.Parameters["SunColor"]?.SetValue(_solarSystem.Star.PrimaryColor.ToVector3());
        }
        else
        {
            _postProcessEffect.Parameters["SunScreenPosition"]?.SetValue(new Vector2(-10, -10));
            _postProcessEffect.Parameters["SunIntensity"]?.SetValue(0f);
        }
    }

    /// <summary>
    /// Drives the proximity sound layers from the camera's distance to the active star. Black holes
    /// and pulsars have their own layers, and every other star type silences all three.
    /// </summary>
    private void UpdateProximityAudio(float deltaTime)
    {
        if (_galaxy?.ActiveStar == null || _solarSystem?.Star == null)
        {
            _audioManager.SetIntenseProximity(0f);
            _audioManager.SetBlackHoleProximity(0f);
            _audioManager.SetPulsarProximity(0f);
            return;
        }

        var star = _solarSystem.Star;
        var starData = _galaxy.ActiveStar;
        float distance = Vector3.Distance(_camera.Position, star.Position);
        float radius = star.Radius;
        
        if (starData.Type == StarType.BlackHole)
        {
            float audioRange = radius * 20f;
            float innerRange = radius * 2f;
            // Proximity is 0 beyond 20 radii, rises linearly to 1 at 2 radii, and is then squared.
            // Example: radius 1 at distance 11 gives 9 / 18 = 0.5, squared to 0.25.
            float proximity = MathHelper.Clamp((audioRange - distance) / (audioRange - innerRange), 0f, 1f);
            proximity *= proximity;
            _audioManager.SetIntenseProximity(proximity);
            _audioManager.SetBlackHoleProximity(proximity);
            _audioManager.SetPulsarProximity(0f);
            // Music is muted in black hole systems and restored at full volume everywhere else.
            _audioManager.SetMusicVolume(0f);
        }
        else if (starData.Type == StarType.Pulsar)
        {
            float audioRange = radius * 20f;
            float innerRange = radius * 2f;
            float proximity = MathHelper.Clamp((audioRange - distance) / (audioRange - innerRange), 0f, 1f);
            proximity *= proximity;
            _audioManager.SetPulsarProximity(proximity);
            _audioManager.SetIntenseProximity(0f);
            _audioManager.SetBlackHoleProximity(0f);
            _audioManager.SetMusicVolume(1f);
        }
        else
        {
            _audioManager.SetIntenseProximity(0f);
            _audioManager.SetBlackHoleProximity(0f);
            _audioManager.SetPulsarProximity(0f);
            _audioManager.SetMusicVolume(1f);
        }
    }

    /// <summary>
    /// Feeds the shader's black hole lensing uniforms for the active system. It calls
    /// ResetBlackHoleParams when the star is not a black hole or lies behind the camera, and
    /// returns without changes when the system, star or galaxy is missing.
    /// </summary>
    private void SetBlackHolePostProcessParams()
    {
        if (_postProcessEffect == null || _solarSystem == null || _solarSystem.Star == null || _galaxy == null || _galaxy.ActiveStar == null)
            return;

        if (_galaxy.ActiveStar.Type != StarType.BlackHole)
        {
            ResetBlackHoleParams();
            return;
        }

        var star = _solarSystem.Star;
        Vector3 blackHoleWorld = star.WorldPosition.ToRelativeVector3(_camera.WorldPosition);
        Matrix viewProjection = _camera.ViewMatrix * _camera.ProjectionMatrix;
        Vector4 blackHoleClip = Vector4.Transform(new Vector4(blackHoleWorld, 1f), viewProjection);

        if (blackHoleClip.W <= 0)
        {
            ResetBlackHoleParams();
            return;
        }

        Vector3 ndc = new Vector3(blackHoleClip.X, blackHoleClip.Y, blackHoleClip.Z) / blackHoleClip.W;
        float screenX = (ndc.X + 1f) * 0.5f;
        float screenY = (1f - ndc.Y) * 0.5f;

        float radius = 0.03f;

        // The apparent radius is the screen distance between the centre and a point offset along
        // the camera's right vector by at least 10 units, clamped to 0.01–0.08. It stays 0.03 when
        // that point falls behind the camera.
        Vector3 edgeWorld = blackHoleWorld + _camera.Right * MathF.Max(10f, star.Radius);
        Vector4 edgeClip = Vector4.Transform(new Vector4(edgeWorld, 1f), viewProjection);
        if (edgeClip.W > 0)
        {
            Vector3 edgeNDC = new Vector3(edgeClip.X, edgeClip.Y, edgeClip.Z) / edgeClip.W;
            Vector2 sphereCenter = new Vector2(screenX, screenY);
            Vector2 edgeCenter = new Vector2((edgeNDC.X + 1f) * 0.5f, (1f - edgeNDC.Y) * 0.5f);
            radius = MathHelper.Clamp(Vector2.Distance(sphereCenter, edgeCenter), 0.01f, 0.08f);
        }

        bool isSupermassive = _galaxy.ActiveStar.IsSupermassiveBlackHole;
        float distortionStrength = isSupermassive ? 0.4f : 0.3f;
        float warpMultiplier = isSupermassive ? 1.0f : 0.7f;
        float photonMultiplier = isSupermassive ? 1.5f : 1.0f;

        float depth = blackHoleWorld.Length();
        float occlusionDist = MathF.Max(star.Radius, 0.001f);
        float warpRange = isSupermassive ? 40.0f : 30.0f;
        // distortionFade is 1 minus a smoothstep of distance over radius × warpRange. Example: a
        // non-supermassive hole at 15 radii gives normDist 0.5, a smoothstep of 0.5, and a fade of
        // 0.5.
        float normDist = MathHelper.Clamp(depth / (occlusionDist * warpRange), 0f, 1f);
        float distortionFade = 1.0f - (normDist * normDist * (3.0f - 2.0f * normDist));

        // An extra close-range boost reaches zero at 8 radii. Example: at 4 radii, 1 − 0.5 = 0.5,
        // squared to 0.25, adding 0.075 to the distortion factor.
        float nearWarp = MathHelper.Clamp(1f - (depth / (occlusionDist * 8f)), 0f, 1f);
        nearWarp *= nearWarp;

        float distortionValue = distortionStrength * (distortionFade + (nearWarp * 0.3f));
        float photonIntensity = warpMultiplier * distortionFade;
        float einsteinRing = photonMultiplier * distortionFade;

        // This value overrides the field that ApplyPostProcessing reads next, ranging from 0.002
        // far away to 0.005 close in.
        _blackHoleChromaticAberration = MathHelper.Lerp(0.002f, 0.005f, distortionFade);

        // A generator seeded from the star's seed, mixed with a fixed constant, gives the same
        // disk for the same star on every frame. Reordering the NextDouble calls below would
        // change every star's disk.
        var rnd = new Random(_galaxy.ActiveStar.Seed ^ 1597463007);
        // Tilt is 20°–70°, thickness 0.12–0.20, spin direction ±1, and the Kerr value 0.2–0.6.
        float diskTilt = MathHelper.ToRadians(20f + (float)(rnd.NextDouble() * 50f));
        float thickness = MathHelper.Clamp(0.12f + (float)(rnd.NextDouble() * 0.08f), 0.1f, 0.2f);
        float diskRotation = rnd.NextDouble() > 0.5 ? 1f : -1f;

        float spin = 0.2f + (float)(rnd.NextDouble() * 0.4f);
        float accretionDiskTemperature = isSupermassive ? 8000f : 6000f;
        float ringPulse = MathHelper.Lerp(0.1f, 0.3f, distortionFade);
        float twist = MathHelper.Lerp(0.05f, 0.2f, distortionFade);
        float aberration = MathHelper.Lerp(0.002f, 0.006f, distortionFade);
        float innerGlow = MathHelper.Lerp(0.8f, 1.5f, distortionFade);
        float rayMarchStrengthScaled = MathHelper.Lerp(0.5f, 1.0f, distortionFade);
        float diskDoppler = MathHelper.Lerp(0.2f, 0.4f, distortionFade);
        float gravitationalRedshift = MathHelper.Lerp(0.3f, 0.8f, distortionFade);
        float secondaryImages = MathHelper.Lerp(0.05f, 0.15f, distortionFade);
        float jetStrengthValue = 0f;

        const float nearClip = 0.000005f;
        const float farClip = 10000f;
        // Depth is clip W scaled linearly between the near and far planes. Example: W = 5,000
        // gives about 0.5.
        float blackHoleDepth = MathHelper.Clamp((blackHoleClip.W - nearClip) / (farClip - nearClip), 0f, 1f);

        _postProcessEffect.Parameters["BlackHoleScreenPosition"]?.SetValue(new Vector2(screenX, screenY));
        _postProcessEffect.Parameters["BlackHoleRadius"]?.SetValue(radius);
        _postProcessEffect.Parameters["BlackHoleDepth"]?.SetValue(blackHoleDepth);
        _postProcessEffect.Parameters["BlackHoleDistortionStrength"]?.SetValue(distortionValue);
        _postProcessEffect.Parameters["BlackHolePhotonRingStrength"]?.SetValue(photonIntensity);
        _postProcessEffect.Parameters["BlackHoleDiskTilt"]?.SetValue(diskTilt);
        _postProcessEffect.Parameters["BlackHoleDiskThickness"]?.SetValue(thickness);
        _postProcessEffect.Parameters["BlackHoleDiskDoppler"]?.SetValue(diskDoppler);
        _postProcessEffect.Parameters["BlackHoleDiskSpin"]?.SetValue(diskRotation);
        _postProcessEffect.Parameters["BlackHoleAccretionTint"]?.SetValue(new Vector3(1.2f, 1.05f, 0.95f));
        _postProcessEffect.Parameters["BlackHoleShadowFeather"]?.SetValue(0.1f);
        _postProcessEffect.Parameters["BlackHoleRingPulse"]?.SetValue(ringPulse);
        _postProcessEffect.Parameters["BlackHoleTwist"]?.SetValue(twist);
        _postProcessEffect.Parameters["BlackHoleAberration"]?.SetValue(aberration);
        _postProcessEffect.Parameters["BlackHoleInnerGlow"]?.SetValue(innerGlow);
        _postProcessEffect.Parameters["BlackHoleRayMarchStrength"]?.SetValue(rayMarchStrengthScaled);
        _postProcessEffect.Parameters["BlackHolePhotonSphereRadius"]?.SetValue(1.5f);
        _postProcessEffect.Parameters["BlackHoleISCORadius"]?.SetValue(isSupermassive ? 2.5f : 3.0f);
        _postProcessEffect.Parameters["BlackHoleKerr"]?.SetValue(spin);
        _postProcessEffect.Parameters["BlackHoleGravitationalRedshift"]?.SetValue(gravitationalRedshift);
        _postProcessEffect.Parameters["BlackHoleEinsteinRingIntensity"]?.SetValue(einsteinRing);
        _postProcessEffect.Parameters["BlackHoleSecondaryImageStrength"]?.SetValue(secondaryImages);
        _postProcessEffect.Parameters["BlackHoleAccretionDiskTemp"]?.SetValue(accretionDiskTemperature);
        _postProcessEffect.Parameters["BlackHoleJetStrength"]?.SetValue(jetStrengthValue);
        _postProcessEffect.Parameters["BlackHoleJetColor"]?.SetValue(new Vector3(0.6f, 0.8f, 1.2f));
    }

    /// <summary>
    /// Zeroes every black hole uniform and moves the centre off-screen to (−1, −1), so the shader
    /// adds no lensing. It also restores the default chromatic aberration.
    /// </summary>
    private void ResetBlackHoleParams()
    {
        if (_postProcessEffect == null)
            return;

        _postProcessEffect.Parameters["BlackHoleScreenPosition"]?.SetValue(new Vector2(-1, -1));
        _postProcessEffect.Parameters["BlackHoleRadius"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleDepth"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleDistortionStrength"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHolePhotonRingStrength"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleDiskTilt"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleDiskThickness"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleDiskDoppler"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleDiskSpin"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleAccretionTint"]?.SetValue(Vector3.Zero);
        _postProcessEffect.Parameters["BlackHoleShadowFeather"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleRingPulse"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleTwist"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleAberration"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleInnerGlow"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleRayMarchStrength"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHolePhotonSphereRadius"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleISCORadius"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleKerr"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleGravitationalRedshift"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleEinsteinRingIntensity"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleSecondaryImageStrength"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleAccretionDiskTemp"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleJetStrength"]?.SetValue(0f);
        _postProcessEffect.Parameters["BlackHoleJetColor"]?.SetValue(Vector3.Zero);
        _blackHoleChromaticAberration = 0.0018f;
    }

    /// <summary>
    /// Draws the status text centred near the top of the screen over a translucent box. Both fade
    /// out during the last second of the three-second display.
    /// </summary>
    private void DrawSaveStatusMessage()
    {
        if (string.IsNullOrEmpty(_saveStatusMessage))
            return;

        // Alpha is the remaining time capped at 1. Example: 2.5 s left gives full opacity, and 0.5
        // s gives half.
        float displayAlpha = MathHelper.Clamp(_saveStatusTimer / 1f, 0f, 1f);
        Color shadowColor = new Color(0, 0, 0, (int)(180f * displayAlpha));

        int screenWidth = _graphics.PreferredBackBufferWidth;

        // Width is estimated as 12 pixels per character. Example: "Game Saved!" has 11 characters,
        // so it is 132 px wide, and on a 1,920 px screen it starts at x = 894.
        float maxWidth = _saveStatusMessage.Length * 12f;

        float x = (screenWidth - maxWidth) / 2;
        float y = 50;

        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);

        var pixelTexture = new Texture2D(GraphicsDevice, 1, 1);
        pixelTexture.SetData(new[] { Color.White });
        var bgRect = new Rectangle((int)(x - 20), (int)(y - 10), (int)(maxWidth + 40), 40);
        _spriteBatch.Draw(pixelTexture, bgRect, shadowColor);
        _statusFont.DrawText(_spriteBatch, _saveStatusMessage, new Vector2(x, y), Color.White * displayAlpha);

        _spriteBatch.End();
        pixelTexture.Dispose();
    }

    /// <summary>
    /// Time warp and the warp values below come from FlightModeState only while it is current.
    /// Otherwise the neutral values returned (warp 1, zero intensities) leave the shader effects
    /// off.
    /// </summary>
    private float GetCurrentTimeWarp()
    {
        var flightState = _stateManager.CurrentState as FlightModeState;
        return flightState?.CurrentTimeWarp ?? 1f;
    }

    private (float, float, float, float) GetWarpState()
    {
        var flightState = _stateManager.CurrentState as FlightModeState;
        return flightState != null 
            ? (flightState.WarpIntensity, flightState.WarpSpeed, flightState.WarpEngageIntensity, flightState.WarpExitIntensity)
            : (0f, 0f, 0f, 0f);
    }

    private (float, float) GetWarpChargeState()
    {
        var flightState = _stateManager.CurrentState as FlightModeState;
        return flightState != null 
            ? (flightState.WarpChargeIntensity, flightState.HyperwarpChargeIntensity)
            : (0f, 0f);
    }

    /// <summary>
    /// Saves the ship, its velocity, the galaxy position, the active star and the flight inventory
    /// under a local timestamped name. Every outcome, including an exception, sets a status message
    /// for SaveStatusDuration.
    /// </summary>
    private void PerformQuickSave()
    {
        try
        {
            var inventory = GetFlightInventory();
            // Without a flight inventory, an empty one is saved so the save data stays complete.
            if (inventory == null)
                inventory = new Inventory();

            string saveName = $"QuickSave_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
            
            var saveData = SaveManager.CreateSaveData(
                _playerShip, 
                _galaxy?.PlayerGalaxyPosition ?? Vector3.Zero,
                _galaxy?.ActiveStar,
                inventory,
                saveName
            );
            
            // Velocity is added after CreateSaveData because it lives on the controller, not the
            // ship.
            saveData.ShipVelocity = new Vector3SaveData(_shipController.Velocity);
            
            bool success = SaveManager.Save(saveData);
            
            if (success)
            {
                _saveStatusMessage = "Game Saved!";
                _saveStatusTimer = SaveStatusDuration;
            }
            else
            {
                _saveStatusMessage = "Save Failed!";
                _saveStatusTimer = SaveStatusDuration;
            }
        }
        catch (Exception)
        {
            _saveStatusMessage = "Save Error!";
            _saveStatusTimer = SaveStatusDuration;
        }
    }

    /// <summary>
    /// Loads the first entry returned by ListSaves, using Item3 as the path and Item1 as the
    /// displayed name. Missing saves, a null load and exceptions each set their own status message.
    /// </summary>
    private void PerformQuickLoad()
    {
        try
        {
            var saves = SaveManager.ListSaves();
            if (saves.Count == 0)
            {
                _saveStatusMessage = "No Saves Found!";
                _saveStatusTimer = SaveStatusDuration;
                return;
            }
            
            var mostRecent = saves[0];
            string savePath = mostRecent.Item3;
            string saveName = mostRecent.Item1;
            
            var saveData = SaveManager.Load(savePath);
            
            if (saveData == null)
            {
                _saveStatusMessage = "Load Failed!";
                _saveStatusTimer = SaveStatusDuration;
                return;
            }
            
            // The world is built if needed before the ship is applied, since building it places
            // the ship beside a planet; if it still cannot be built, only the ship and inventory
            // are restored.
            if (_galaxy == null)
                InitializeGameWorld();

            // Ship data is applied after the world is built, so the placement done by
            // InitializeGameWorld does not overwrite the loaded position.
            SaveManager.ApplyToShip(saveData, _playerShip);
            
            // A save without velocity leaves the controller's current velocity unchanged.
            if (saveData.ShipVelocity != null)
            {
                _shipController.SetVelocity(saveData.ShipVelocity.ToVector3());
            }

            if (_galaxy != null)
            {
                // The galaxy position is set before warping, so WarpTo runs with the restored
                // position in place.
                _galaxy.PlayerGalaxyPosition = saveData.GalaxyPosition.ToVector3();
                if (saveData.ActiveStarSeed != 0)
                {
                    // The star is looked up by its saved seed, since star names repeat. An
                    // ActiveStarSeed of 0 means no active star was saved.
                    var activeStar = _galaxy.GetStarBySeed(saveData.ActiveStarSeed);
                    if (activeStar != null)
                    {
                        _galaxy.WarpTo(activeStar);
                        // The rebuilt system and the saved ship position are system coordinates.
                        Core.WorldOrigin.Reset();
                    }
                }
            }

            // The inventory is restored only if the flight state exists and has one; otherwise
            // saved inventory data is not applied.
            var inventory = GetFlightInventory();
            if (inventory != null)
            {
                SaveManager.ApplyToInventory(saveData, inventory);
            }

            // Every chunk is flagged dirty after ApplyToShip replaces the ship's contents.
            foreach (var chunk in _playerShip.Chunks.Values)
            {
                chunk.IsDirty = true;
            }
            
            _saveStatusMessage = "Loaded: " + saveName;
            _saveStatusTimer = SaveStatusDuration;
        }
        catch (Exception)
        {
            _saveStatusMessage = "Load Error!";
            _saveStatusTimer = SaveStatusDuration;
        }
    }

    /// <summary>
    /// Performs the same restore steps as quick load, but reports the result as a bool instead of a
    /// status message. It returns false for a null load or any exception, and also builds the world
    /// when the universe is missing.
    /// </summary>
    public bool LoadGame(string savePath)
    {
        try
        {
            var saveData = SaveManager.Load(savePath);
            if (saveData == null)
                return false;

            // As in quick load, the world is built before the ship is applied.
            if (_galaxy == null || _universe == null)
                InitializeGameWorld();

            SaveManager.ApplyToShip(saveData, _playerShip);

            if (saveData.ShipVelocity != null)
            {
                _shipController.SetVelocity(saveData.ShipVelocity.ToVector3());
            }

            if (_galaxy != null)
            {
                _galaxy.PlayerGalaxyPosition = saveData.GalaxyPosition.ToVector3();
                if (saveData.ActiveStarSeed != 0)
                {
                    var activeStar = _galaxy.GetStarBySeed(saveData.ActiveStarSeed);
                    if (activeStar != null)
                    {
                        _galaxy.WarpTo(activeStar);
                        // The rebuilt system and the saved ship position are system coordinates.
                        Core.WorldOrigin.Reset();
                    }
                }
            }

            var inventory = GetFlightInventory();
            if (inventory != null)
            {
                SaveManager.ApplyToInventory(saveData, inventory);
            }

            foreach (var chunk in _playerShip.Chunks.Values)
            {
                chunk.IsDirty = true;
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Looks up the registered flight state even when it is not current, so saves taken from other
    /// states still include its inventory. Returns null when that state or its inventory is
    /// missing.
    /// </summary>
    private Inventory GetFlightInventory()
    {
        var flightState = _stateManager.GetState<FlightModeState>();
        return flightState?.ShipInventory;
    }

    public string SaveStatusMessage => _saveStatusMessage;
    /// <summary>
    /// The same condition Draw uses to decide whether to draw the save message.
    /// </summary>
    public bool ShowSaveStatus => _saveStatusTimer > 0;

    /// <summary>
    /// Copies the settings into the feature flags, derives the bloom and vignette strengths from
    /// the post-processing level, and pushes quality to each renderer already created. The null
    /// checks let it run before LoadContent.
    /// </summary>
    public void ApplyGraphicsQuality(GameSettings settings)
    {
        _postProcessingQuality = settings.PostProcessingQuality;
        _shaderQuality = settings.ShaderQuality;
        _particleQuality = settings.ParticleQuality;
        _lensFlareEnabled = settings.EnableLensFlare;
        _bloomEnabled = settings.EnableBloom;
        _vignetteEnabled = settings.EnableVignette;
        _blackHoleLensingEnabled = settings.EnableBlackHoleLensing;
        _atmosphereEnabled = settings.EnableAtmosphere;
        _cloudsEnabled = settings.EnableClouds;
        _chromaticAberrationEnabled = settings.EnableChromaticAberration;
        _filmGrainEnabled = settings.EnableFilmGrain;

        _postProcessEnabled = _postProcessingQuality != GraphicsQuality.Off;

        // Example: Medium gives bloom 1 and vignette 0.25, and Low gives 0.5 and 0.15. A disabled
        // feature gives 0 at any level.
        _bloomStrength = _bloomEnabled ? _postProcessingQuality switch
        {
            GraphicsQuality.Off => 0f,
            GraphicsQuality.Low => 0.5f,
            GraphicsQuality.Medium => 1f,
            GraphicsQuality.High => 1.5f,
            _ => 1.5f
        } : 0f;

        _vignetteStrength = _vignetteEnabled ? _postProcessingQuality switch
        {
            GraphicsQuality.Off => 0f,
            GraphicsQuality.Low => 0.15f,
            GraphicsQuality.Medium => 0.25f,
            GraphicsQuality.High => 0.35f,
            _ => 0.35f
        } : 0f;

        // ApplyPostProcessing also sends zero aberration whenever the flag is off, even though
        // SetBlackHolePostProcessParams rewrites this field near a black hole.
        if (!_chromaticAberrationEnabled)
        {
            _blackHoleChromaticAberration = 0f;
        }

        if (_meshPlanetRenderer != null)
        {
            _meshPlanetRenderer.SetTerrainTextureQuality(settings.TerrainTextureQuality);
            _meshPlanetRenderer.SetTriplanarMapping(settings.EnableTriplanarMapping);
        }
        
        if (_shadowMapRenderer != null)
        {
            _shadowMapRenderer.SetQuality(settings.ShadowQuality);
        }
        
        if (_celestialRenderer != null)
        {
            _celestialRenderer.SetShaderQuality(_shaderQuality);
            _celestialRenderer.SetAtmosphereEnabled(_atmosphereEnabled);
            _celestialRenderer.SetCloudsEnabled(_cloudsEnabled);
        }
        
        if (_blackHoleRenderer != null)
        {
            // Turning off lensing sets the black hole renderer's quality to Off, separately from
            // the shared shader quality.
            if (!_blackHoleLensingEnabled)
            {
                _blackHoleRenderer.SetShaderQuality(GraphicsQuality.Off);
            }
            else
            {
                _blackHoleRenderer.SetShaderQuality(_shaderQuality);
            }
        }
        
        if (_pulsarRenderer != null)
        {
            _pulsarRenderer.SetShaderQuality(_shaderQuality);
        }
    }

    public GraphicsQuality ShaderQuality => _shaderQuality;
    public GraphicsQuality ParticleQuality => _particleQuality;

    /// <summary>
    /// Releases the renderers, the galaxy, the ship meshes, textures, render targets, audio and
    /// networking created during start-up. Each call is null-conditional, so a partial load does
    /// not throw here.
    /// </summary>
    protected override void UnloadContent()
    {
        _shipRenderer?.Dispose();
        _starfieldRenderer?.Dispose();
        _galaxyRenderer?.Dispose();
        _celestialRenderer?.Dispose();
        _voxelPlanetRenderer?.Dispose();
        _blackHoleRenderer?.Dispose();
        _wormholeRenderer?.Dispose();
        _volumetricCloudRenderer?.Dispose();
        _shadowMapRenderer?.Dispose();
        _meshPlanetRenderer?.Dispose();
        _galaxy?.Dispose();
        _playerShip?.DisposeMeshes();
        _blockTexture?.Dispose();
        _pixelTexture?.Dispose();
        _statusFont?.Dispose();
        _sceneTarget?.Dispose();
        _bloomTarget1?.Dispose();
        _bloomTarget2?.Dispose();
        _audioManager?.Dispose();
        _networkManager?.Dispose();
        base.UnloadContent();
    }
}
