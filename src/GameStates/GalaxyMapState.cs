/*
 * Runs a free-flight 3D star map as a game state. Enter places the camera near the ship's active
 * star (or else the home star), loads an optional shader and builds GPU buffers; Exit disposes
 * those buffers and releases the mouse. Each Update steers a yaw/pitch camera from input,
 * refreshes a distance-sorted, capped list of nearby stars on a timer, rebuilds the star billboard
 * buffer from that list, and picks stars under the screen center or the cursor. Selection drives
 * navigation: Q/E cycle through the list, F and H jump the camera beside a star, and Enter sets
 * the galaxy's warp target and returns to flight mode. Draw renders the scene relative to the
 * camera (the core and nebulae only when the shader loaded), and DrawUI overlays text panels and a
 * crosshair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using StarmadeRemake.World;

namespace StarmadeRemake.GameStates
{
    /// <summary>
    /// Free-flight 3D galaxy map rendered in 3D space.
    /// The galaxy is a completely separate universe - this map shows both the
    /// starship's current system (at its coordinates) and all explored/visible systems
    /// as 3D points that can be clicked on to select and set as warp targets.
    /// </summary>
    public class GalaxyMapState : IGameState
    {
        /// <summary>
        /// Shared game object; supplies the Galaxy model, the content manager used to load the
        /// shader, the state manager used to leave the map, and the mouse visibility flag.
        /// </summary>
        private readonly Game1 _game;
        private readonly SpriteBatch _spriteBatch;
        private readonly GraphicsDevice _graphicsDevice;

        // Map camera (free-flight, separate from ship camera)
        private Vector3 _cameraPosition;
        /// <summary>
        /// Camera orientation in radians, turned into a direction by GetCameraForward: yaw 0 and
        /// pitch 0 look along +Z, and positive pitch tilts the view toward +Y.
        /// </summary>
        private float _cameraYaw;
        private float _cameraPitch;
        private Matrix _viewMatrix;
        private Matrix _projectionMatrix;
        /// <summary>
        /// Radians of turn per pixel of mouse motion: a 100-pixel sweep turns the camera by 0.3
        /// rad, about 17 degrees.
        /// </summary>
        private const float MouseSensitivity = 0.003f;
        private const float NearPlane = 0.1f;
        private const float FarPlane = 100000f;
        private const float FieldOfView = MathHelper.PiOver4;

        // Shader effect
        private Effect? _galaxyMapEffect;

        // Rendering resources
        private Texture2D? _pixelTexture;
        private BitmapFont? _font;

        // 3D star rendering
        private VertexBuffer? _starVertexBuffer;
        /// <summary>
        /// Star billboard buffers owned by this state; UpdateStarGeometry disposes and recreates
        /// both on every rebuild, and Exit disposes them.
        /// </summary>
        private IndexBuffer? _starIndexBuffer;
        /// <summary>
        /// Number of stars baked into the star buffers at the last rebuild; DrawStars draws two
        /// triangles per star from it, so it must match what the buffers hold, not what
        /// _visibleStars holds now.
        /// </summary>
        private int _starCount;
        private VertexPositionColorTexture[] _starVertices = Array.Empty<VertexPositionColorTexture>();

        // Galactic core rendering
        private VertexBuffer? _coreVertexBuffer;
        private IndexBuffer? _coreIndexBuffer;

        // Nebula volumetric rendering
        private VertexBuffer? _nebulaVertexBuffer;
        private IndexBuffer? _nebulaIndexBuffer;
        /// <summary>
        /// One quad per nebula, set by UpdateNebulaGeometry; DrawNebulae draws twice this many
        /// triangles.
        /// </summary>
        private int _nebulaQuadCount;


        // Selection indicator
        private VertexBuffer? _beamVertexBuffer;
        /// <summary>
        /// Unit quad for a selection beam, built in Enter and disposed in Exit.
        /// </summary>
        private IndexBuffer? _beamIndexBuffer;
        // Selection and navigation
        private StarData? _selectedStar;
        /// <summary>
        /// Three separate picks: _hoveredStar is the star near the cursor in cursor mode,
        /// _targetedStar is the star near the screen center, and _selectedStar is the one the info
        /// panel, warp target and F key act on.
        /// </summary>
        private StarData? _hoveredStar;
        private StarData? _targetedStar;
        /// <summary>
        /// Position of _selectedStar inside _visibleStars, used by Q/E cycling; List.IndexOf gives
        /// -1 when the star is absent, and the next E press then wraps to index 0.
        /// </summary>
        private int _selectedStarIndex;
        /// <summary>
        /// Value from 0 to 1 recomputed each Update from a sine of total time.
        /// </summary>
        private float _selectionPulse;

        // Visible stars cache
        private List<StarData> _visibleStars = new();
        /// <summary>
        /// Camera position and elapsed time at the last star-list refresh; Update compares against
        /// both to decide when to query the galaxy again.
        /// </summary>
        private Vector3 _lastUpdatePosition;
        private float _timeSinceStarUpdate;
        /// <summary>
        /// The list is refreshed every 0.1 s, or sooner once the camera has moved 50 units; the
        /// distance test only fires first when the camera covers more than 50 units within 0.1 s,
        /// i.e. faster than 500 units per second.
        /// </summary>
        private const float StarUpdateInterval = 0.1f;
        private const float StarUpdateDistance = 50f;

        // Distance-based rendering with star budget
        private const float BaseVisibleRange = 1500f;
        /// <summary>
        /// Caps the star list; with up to three pinned stars added afterwards the billboard buffer
        /// holds at most 3003 * 4 = 12012 vertices, which fits the 16-bit signed indices used for
        /// it.
        /// </summary>
        private const int MaxVisibleStars = 3000;
        /// <summary>
        /// Set whenever the star list is refreshed and cleared after UpdateStarGeometry runs in the
        /// same Update.
        /// </summary>
        private bool _needsGeometryRebuild;

        // Movement
        private float _moveSpeed = 50f;
        private float _sprintMultiplier = 5f;

        // Nebula toggle
        private bool _showNebulae = true;

        private Rectangle _nebulaToggleButton;

        // Colors
        private static readonly Color BackgroundColor = new Color(2, 2, 8);
        private static readonly Color SelectedStarColor = Color.Yellow;
        private static readonly Color HoveredStarColor = Color.Cyan;
        private static readonly Color HomeStarColor = Color.LimeGreen;

        /// <summary>
        /// The SpriteBatch is created once per state object and outlives Exit/Enter cycles; all
        /// other GPU resources are created in Enter.
        /// </summary>
        public GalaxyMapState(Game1 game)
        {
            _game = game;
            _spriteBatch = new SpriteBatch(game.GraphicsDevice);
            _graphicsDevice = game.GraphicsDevice;
        }

        /// <summary>
        /// Sets up everything the map needs each time it becomes the active state; the calls at the
        /// end must follow the camera placement because the star query and the projection both
        /// depend on it.
        /// </summary>
        public void Enter()
        {
            // A missing galaxy is created here so that the camera placement and star query below
            // have data to work with.
            if (_game.Galaxy == null)
            {
                _game.InitializeGameWorld();
            }

            InputManager.CaptureMouse();
            _game.IsMouseVisible = false;

            // A 1x1 white texture that DrawRect stretches and tints to draw solid UI rectangles.
            _pixelTexture = new Texture2D(_graphicsDevice, 1, 1);
            _pixelTexture.SetData(new[] { Color.White });

            _font = new BitmapFont(_graphicsDevice, 6, 10);

            // Load galaxy map shader
            try
            {
                // If loading throws, _galaxyMapEffect stays null: the core and nebulae are then
                // not drawn and stars use the point-list fallback.
                _galaxyMapEffect = _game.Content.Load<Effect>("Effects/GalaxyMap");
            }
            catch (Exception)
            {
                // Shader unavailable; fallback rendering is used
            }

            // Set camera position - start at the ship's current system if available
            if (_game.Galaxy?.ActiveStar != null)
            {
                // Position camera near the ship's current star
                _cameraPosition = _game.Galaxy.ActiveStar.GalaxyPosition + new Vector3(0, 50, -100);
                // The camera starts 50 units above and 100 units toward -Z from the star and that
                // star becomes the selection, so the info panel shows it at once.
                _selectedStar = _game.Galaxy.ActiveStar;
            }
            else if (_game.Galaxy?.HomeStar != null)
            {
                _cameraPosition = _game.Galaxy.HomeStar.GalaxyPosition + new Vector3(0, 50, -100);
                _selectedStar = _game.Galaxy.HomeStar;
            }
            else
            {
                // With no active or home star the camera starts 100 units up and 500 units back
                // from the galaxy origin.
                _cameraPosition = new Vector3(0, 100, -500);
            }

            // Calculate initial camera angles to look at galaxy center
            var toCenter = Vector3.Zero - _cameraPosition;
            // Aims the camera at the galaxy origin by inverting GetCameraForward: from (0, 100,
            // -500) the direction is about (0, -0.196, 0.981), giving yaw atan2(0, 0.981) = 0 and
            // pitch asin(-0.196), about -0.197 rad; the 0.99 clamp keeps pitch off straight up or
            // down, and the length test skips the step when the camera sits on the origin.
            if (toCenter.LengthSquared() > 0.001f)
            {
                toCenter.Normalize();
                _cameraYaw = MathF.Atan2(toCenter.X, toCenter.Z);
                _cameraPitch = MathF.Asin(MathHelper.Clamp(toCenter.Y, -0.99f, 0.99f));
            }

            // Resetting the refresh trackers makes the timer and distance checks in Update count
            // from this starting point.
            _lastUpdatePosition = _cameraPosition;
            _timeSinceStarUpdate = 0f;
            _needsGeometryRebuild = true;

            // Create geometry
            CreateCoreGeometry();
            // The core and beam quads are fixed unit quads, so they are built once here rather
            // than per frame.
            CreateBeamGeometry();

            // Build star geometry
            UpdateVisibleStars();
            // UpdateStarGeometry reads _visibleStars, so the query has to come first; nebula
            // buffers are built only here, once per Enter.
            UpdateStarGeometry();
            UpdateNebulaGeometry();

            // Set projection using actual viewport aspect ratio
            UpdateProjectionMatrix();
        }

        /// <summary>
        /// Disposes the buffers Enter created; the shader came from the content manager and is left
        /// to it.
        /// </summary>
        public void Exit()
        {
            _pixelTexture?.Dispose();
            _font?.Dispose();
            _starVertexBuffer?.Dispose();
            _starIndexBuffer?.Dispose();
            _coreVertexBuffer?.Dispose();
            _coreIndexBuffer?.Dispose();
            _nebulaVertexBuffer?.Dispose();
            _nebulaIndexBuffer?.Dispose();
            _beamVertexBuffer?.Dispose();
            _beamIndexBuffer?.Dispose();
            InputManager.ReleaseMouse();
        }

        public void Update(GameTime gameTime)
        {
            // Frame time from the shared Time helper rather than the gameTime argument; it scales
            // both movement and the refresh timer.
            float delta = Time.DeltaTime;

            // Update selection pulse animation
            _selectionPulse = (MathF.Sin(Time.TotalTime * 4f) + 1f) * 0.5f;

            // Exit to flight mode with M or J
            if (InputManager.IsKeyPressed(Keys.J) || InputManager.IsKeyPressed(Keys.M))
            {
                // Returns right away so no further input is handled on a frame that leaves the
                // map.
                ExitToFlightMode();
                return;
            }

            // Toggle mouse capture with Tab (toggles cursor/free mode)
            if (InputManager.IsKeyPressed(Keys.Tab))
            {
                // Tab switches between captured-mouse look and a visible cursor; while the cursor
                // is free, mouse look stops and cursor hover picking below takes over.
                if (InputManager.IsMouseCaptured)
                {
                    InputManager.ReleaseMouse();
                    _game.IsMouseVisible = true;
                }
                else
                {
                    InputManager.CaptureMouse();
                    _game.IsMouseVisible = false;
                }
            }

            // Mouse look
            if (InputManager.IsMouseCaptured)
            {
                var mouseDelta = InputManager.MouseDelta;
                // Horizontal mouse motion turns yaw and vertical motion turns pitch; pitch is
                // clamped to 0.95 * pi/2, about 85.5 degrees, so forward never lines up with world
                // up and the cross products below keep a usable length.
                _cameraYaw -= mouseDelta.X * MouseSensitivity;
                _cameraPitch = MathHelper.Clamp(
                    _cameraPitch + mouseDelta.Y * MouseSensitivity,
                    -MathHelper.PiOver2 * 0.95f,
                    MathHelper.PiOver2 * 0.95f);
            }

            // Movement - free flight camera
            var forward = GetCameraForward();
            // Strafing uses forward x Up, while Space and Ctrl move along world up instead of a
            // camera-relative axis.
            var right = Vector3.Normalize(Vector3.Cross(forward, Vector3.Up));
            var up = Vector3.Normalize(Vector3.Cross(right, forward));

            var movement = Vector3.Zero;
            if (InputManager.IsKeyDown(Keys.W)) movement += forward;
            if (InputManager.IsKeyDown(Keys.S)) movement -= forward;
            if (InputManager.IsKeyDown(Keys.D)) movement += right;
            if (InputManager.IsKeyDown(Keys.A)) movement -= right;
            if (InputManager.IsKeyDown(Keys.Space)) movement += Vector3.Up;
            if (InputManager.IsKeyDown(Keys.LeftControl)) movement -= Vector3.Up;

            // Normalizing keeps diagonal input, such as W plus D, from moving faster than a single
            // key.
            if (movement.LengthSquared() > 0.001f)
            {
                movement.Normalize();
                // Speed is base, times 5 with Shift, times the distance factor clamp(|position| /
                // 1000, 0.5, 10): at 4000 units from the core the default 50 becomes 200, or 1000
                // with Shift, while within 500 units of the core it drops to 25.
                float currentSpeed = _moveSpeed;
                if (InputManager.IsKeyDown(Keys.LeftShift) || InputManager.IsKeyDown(Keys.RightShift))
                {
                    currentSpeed *= _sprintMultiplier;
                }
                // Scale speed based on distance from core
                float distFactor = MathHelper.Clamp(_cameraPosition.Length() / 1000f, 0.5f, 10f);
                currentSpeed *= distFactor;

                _cameraPosition += movement * currentSpeed * delta;
            }

            // Check if we need to update visible stars
            _timeSinceStarUpdate += delta;
            // Distance from the position at the last refresh, checked against StarUpdateDistance
            // below.
            float distanceFromLastUpdate = Vector3.Distance(_cameraPosition, _lastUpdatePosition);

            // Either trigger resets both trackers, queries nearby stars again and schedules a
            // buffer rebuild.
            if (_timeSinceStarUpdate > StarUpdateInterval || distanceFromLastUpdate > StarUpdateDistance)
            {
                _timeSinceStarUpdate = 0f;
                _lastUpdatePosition = _cameraPosition;
                UpdateVisibleStars();
                _needsGeometryRebuild = true;
            }

            // Rebuild geometry if needed
            if (_needsGeometryRebuild)
            {
                // The rebuild happens in the same frame as the refresh, so the buffers and
                // _starCount match the new list before Draw runs.
                UpdateStarGeometry();
                _needsGeometryRebuild = false;
            }

            // Update crosshair targeting for click selection
            UpdateCrosshairTarget();

            // Zoom control
            int scrollDelta = InputManager.ScrollWheelDelta;
            if (scrollDelta != 0)
            {
                // Scroll deltas arrive in wheel units, 120 per notch in the XNA input model, so
                // one notch multiplies speed by 1.12: 50 becomes 56; the result is clamped to
                // 10..500.
                float zoomFactor = scrollDelta * 0.001f;
                _moveSpeed = MathHelper.Clamp(_moveSpeed * (1f + zoomFactor), 10f, 500f);
            }

            // Navigate between nearby stars with Q/E
            if (InputManager.IsKeyPressed(Keys.Q))
            {
                // Cycling walks through _visibleStars, which is ordered nearest-first with any
                // pinned stars at the end.
                CyclePreviousStar();
            }
            if (InputManager.IsKeyPressed(Keys.E))
            {
                CycleNextStar();
            }

            // Pick the star under the aim reticle (just a click).
            if (InputManager.IsLeftMousePressed() || InputManager.IsKeyPressed(Keys.R))
            {
                // A click or R selects whatever the crosshair is on and records its index so Q/E
                // continue from it.
                if (_targetedStar != null)
                {
                    _selectedStar = _targetedStar;
                    _selectedStarIndex = _visibleStars.IndexOf(_selectedStar);
                }
            }

            // Fly to home system
            if (InputManager.IsKeyPressed(Keys.H))
            {
                // Moves the camera beside the home star and selects it.
                if (_game.Galaxy?.HomeStar != null)
                {
                    FlyToStar(_game.Galaxy.HomeStar);
                }
            }

            // Fly to selected star
            if (InputManager.IsKeyPressed(Keys.F) && _selectedStar != null)
            {
                FlyToStar(_selectedStar);
            }

            // Set warp target to selected star (Enter key)
            if (InputManager.IsKeyPressed(Keys.Enter) && _selectedStar != null)
            {
                // Selecting the star the ship is already at does nothing; otherwise SetWarpTarget
                // switches to flight mode, so the rest of this Update is skipped.
                if (_selectedStar != _game.Galaxy?.ActiveStar)
                {
                    SetWarpTarget(_selectedStar);
                    // After setting warp target, exit to flight mode
                    return;
                }
            }

            // Clear warp target (Delete/Backspace)
            if (InputManager.IsKeyPressed(Keys.Delete) || InputManager.IsKeyPressed(Keys.Back))
            {
                // Clears the galaxy's warp target only when one is set.
                if (_game.Galaxy?.WarpTarget != null)
                {
                    ClearWarpTarget();
                }
            }

            // Toggle nebula rendering (N key)
            if (InputManager.IsKeyPressed(Keys.N))
            {
                _showNebulae = !_showNebulae;
            }

            // Fallback star picking under the mouse cursor while in cursor mode.
            if (!InputManager.IsMouseCaptured)
            {
                // Cursor-based star hover
                UpdateMouseSelection();

                // A left click in cursor mode may already have selected the crosshair target
                // above; when a star is under the cursor it replaces that choice here.
                if (InputManager.IsLeftMousePressed() && _hoveredStar != null)
                {
                    _selectedStar = _hoveredStar;
                    _selectedStarIndex = _visibleStars.IndexOf(_selectedStar);
                }
            }

            // Recomputing the view at the end makes the new yaw and pitch available to picking in
            // the next Update.
            UpdateViewMatrix();
        }

        /// <summary>
        /// Releases and hides the mouse before handing control to the flight state.
        /// </summary>
        private void ExitToFlightMode()
        {
            InputManager.ReleaseMouse();
            _game.IsMouseVisible = false;
            _game.StateManager.SwitchTo<FlightModeState>();
        }

        /// <summary>
        /// Escape leaves the map; returning true reports the key as handled.
        /// </summary>
        public bool HandleEscape()
        {
            ExitToFlightMode();
            return true;
        }

        /// <summary>
        /// Spherical-to-Cartesian conversion giving a unit vector: yaw 0 and pitch 0 yield (0, 0,
        /// 1).
        /// </summary>
        private Vector3 GetCameraForward()
        {
            return new Vector3(
                MathF.Cos(_cameraPitch) * MathF.Sin(_cameraYaw),
                MathF.Sin(_cameraPitch),
                MathF.Cos(_cameraPitch) * MathF.Cos(_cameraYaw));
        }

        /// <summary>
        /// Up x forward: for forward (0, 0, 1) this gives (1, 0, 0); the length becomes zero at
        /// pitch plus or minus 90 degrees, which the pitch clamp in Update avoids.
        /// </summary>
        private Vector3 GetCameraRight()
        {
            var forward = GetCameraForward();
            return Vector3.Normalize(Vector3.Cross(Vector3.Up, forward));
        }

        /// <summary>
        /// Forward x right completes the basis: with forward (0, 0, 1) and right (1, 0, 0) it gives
        /// (0, 1, 0).
        /// </summary>
        private Vector3 GetCameraUp()
        {
            var forward = GetCameraForward();
            var right = GetCameraRight();
            return Vector3.Normalize(Vector3.Cross(forward, right));
        }

        /// <summary>
        /// The view sits at the origin and only carries rotation, so every position must have
        /// _cameraPosition subtracted before this matrix is applied, as WorldToScreen and the
        /// BasicEffect World translations do.
        /// </summary>
        private void UpdateViewMatrix()
        {
            var forward = GetCameraForward();
            _viewMatrix = Matrix.CreateLookAt(Vector3.Zero, forward, Vector3.Up);
        }

        /// <summary>
        /// Uses the viewport's aspect ratio at the time of the call, which happens once per Enter.
        /// </summary>
        private void UpdateProjectionMatrix()
        {
            float aspectRatio = _graphicsDevice.Viewport.AspectRatio;
            _projectionMatrix = Matrix.CreatePerspectiveFieldOfView(
                FieldOfView,
                aspectRatio,
                NearPlane,
                FarPlane);
        }

        /// <summary>
        /// Replaces the star list used for drawing, picking and cycling; with no galaxy the old
        /// list stays.
        /// </summary>
        private void UpdateVisibleStars()
        {
            if (_game.Galaxy == null) return;

            // A faster base speed widens the radius, so more distant stars show up when flying
            // quickly.
            float visibleRange = BaseVisibleRange + (_moveSpeed * 20f);

            // Sorting by squared distance before Take keeps the nearest 3000 stars when the query
            // returns more.
            _visibleStars = _game.Galaxy.GetStarsNear(_cameraPosition, visibleRange)
                .OrderBy(s => Vector3.DistanceSquared(s.GalaxyPosition, _cameraPosition))
                .Take(MaxVisibleStars)
                .ToList();

            // Always add the selected star so the selection can persist/cycle
            if (_selectedStar != null && !_visibleStars.Contains(_selectedStar))
                _visibleStars.Add(_selectedStar);

            // The selected, home and active stars are appended after the sorted part when absent,
            // so they stay pickable and drawn even when far away or beyond the cap, and the list
            // is then no longer fully ordered by distance.
            if (_game.Galaxy.HomeStar != null && !_visibleStars.Contains(_game.Galaxy.HomeStar))
                _visibleStars.Add(_game.Galaxy.HomeStar);

            if (_game.Galaxy.ActiveStar != null && !_visibleStars.Contains(_game.Galaxy.ActiveStar))
                _visibleStars.Add(_game.Galaxy.ActiveStar);
        }

        /// <summary>
        /// Bakes the star list into a quad per star, with size and color showing the star's role;
        /// an empty list returns early and leaves the previous buffers and _starCount in place.
        /// </summary>
        private void UpdateStarGeometry()
        {
            if (_visibleStars.Count == 0) return;

            _starCount = _visibleStars.Count;

            // Create billboard star vertices (4 corners per star)
            int vertexCount = _starCount * 4;
            // Four vertices and six indices per star: 3000 stars give 12000 vertices and 18000
            // indices.
            int indexCount = _starCount * 6;

            var vertices = new StarBillboardVertex[vertexCount];
            var indices = new short[indexCount];

            var corners = new[]
            {
                new Vector2(-1, -1),
                new Vector2(1, -1),
                new Vector2(1, 1),
                new Vector2(-1, 1)
            };

            for (int i = 0; i < _starCount; i++)
            {
                var star = _visibleStars[i];

                // Star size based on luminosity (logarithmic scale)
                float size = 1f + MathF.Log10(star.Luminosity + 1f) * 0.5f;
                // Size grows with the log of luminosity: luminosity 1 gives 1 + 0.301 * 0.5, about
                // 1.15, and 10000 gives about 3.0; the clamp keeps it within 0.5..5.
                size = MathHelper.Clamp(size, 0.5f, 5f);

                // Adjust for important stars
                if (star == _selectedStar) size *= 1.5f;
                // These scales stack with the ones below: a selected star is scaled by 1.5 here
                // and by 1.8 again, 2.7 times overall, and the active star by 1.3 and then 1.4
                // when none of the earlier cases apply.
                if (star == _game.Galaxy?.ActiveStar) size *= 1.3f;
                if (star.IsHomeSystem) size *= 1.2f;

                // The tint follows a fixed priority: selected, then crosshair target, cursor
                // hover, active star, home system, and dimming of unvisited stars; only the first
                // matching case applies, and highlights are baked at rebuild time, so they refresh
                // with the list at least every 0.1 s.
                Color starColor = star.Color;
                // Subtle highlight for hover, target (crosshair), and selection.
                if (star == _selectedStar)
                {
                    starColor = Color.Lerp(starColor, SelectedStarColor, 0.6f);
                    size *= 1.8f;
                }
                else if (star == _targetedStar)
                {
                    starColor = Color.Lerp(starColor, HoveredStarColor, 0.5f);
                    size *= 1.5f;
                }
                else if (star == _hoveredStar)
                {
                    starColor = Color.Lerp(starColor, HoveredStarColor, 0.4f);
                }
                else if (star == _game.Galaxy?.ActiveStar)
                {
                    starColor = Color.Lerp(starColor, HomeStarColor, 0.5f);
                    size *= 1.4f;
                }
                else if (star.IsHomeSystem)
                {
                    starColor = Color.Lerp(starColor, HomeStarColor, 0.5f);
                }
                else if (!star.Visited)
                {
                    // Dim unvisited stars
                    starColor = new Color(
                        (byte)(starColor.R * 0.7f),
                        (byte)(starColor.G * 0.7f),
                        (byte)(starColor.B * 0.7f),
                        starColor.A
                    );
                }

                // Apply luminosity-based brightness
                starColor.A = (byte)MathHelper.Clamp(size * 50f, 0f, 255f);

                // All four vertices share the star's center and differ only in Corner, so each
                // quad has zero area unless the effect spreads the corners apart.
                for (int c = 0; c < 4; c++)
                {
                    vertices[i * 4 + c] = new StarBillboardVertex
                    {
                        Position = star.GalaxyPosition,
                        Color = starColor,
                        Corner = corners[c]
                    };
                }

                // Create quad indices
                int baseVertex = i * 4;
                // Two triangles per quad, (0, 1, 2) and (0, 2, 3), offset by four vertices per
                // star; star 10 uses vertices 40..43 and indices 60..65.
                int baseIndex = i * 6;
                indices[baseIndex + 0] = (short)baseVertex;
                indices[baseIndex + 1] = (short)(baseVertex + 1);
                indices[baseIndex + 2] = (short)(baseVertex + 2);
                indices[baseIndex + 3] = (short)baseVertex;
                indices[baseIndex + 4] = (short)(baseVertex + 2);
                indices[baseIndex + 5] = (short)(baseVertex + 3);
            }

            // Upload to GPU
            _starVertexBuffer?.Dispose();
            // The old buffers are disposed before new ones are made because the vertex count
            // changes with the list.
            _starVertexBuffer = new VertexBuffer(_graphicsDevice, StarBillboardVertex.VertexDeclaration, vertexCount, BufferUsage.WriteOnly);
            _starVertexBuffer.SetData(vertices);

            _starIndexBuffer?.Dispose();
            _starIndexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, indexCount, BufferUsage.WriteOnly);
            _starIndexBuffer.SetData(indices);
        }

        /// <summary>
        /// A quad from -1 to 1 in X and Y centered on the origin, with texture V flipped so V = 0
        /// is at the top edge.
        /// </summary>
        private void CreateCoreGeometry()
        {
            // Large quad for galactic core
            var vertices = new[]
            {
                new VertexPositionTexture(new Vector3(-1, -1, 0), new Vector2(0, 1)),
                new VertexPositionTexture(new Vector3(1, -1, 0), new Vector2(1, 1)),
                new VertexPositionTexture(new Vector3(1, 1, 0), new Vector2(1, 0)),
                new VertexPositionTexture(new Vector3(-1, 1, 0), new Vector2(0, 0))
            };

            var indices = new short[] { 0, 1, 2, 0, 2, 3 };

            _coreVertexBuffer = new VertexBuffer(_graphicsDevice, typeof(VertexPositionTexture), 4, BufferUsage.WriteOnly);
            _coreVertexBuffer.SetData(vertices);

            _coreIndexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, 6, BufferUsage.WriteOnly);
            _coreIndexBuffer.SetData(indices);
        }

        /// <summary>
        /// Unlike the core quad, this one spans 0..1 and is anchored at its corner, with V rising
        /// along +Y.
        /// </summary>
        private void CreateBeamGeometry()
        {
            // Vertical quad for selection beam
            var vertices = new[]
            {
                new VertexPositionTexture(new Vector3(0, 0, 0), new Vector2(0, 0)),
                new VertexPositionTexture(new Vector3(1, 0, 0), new Vector2(1, 0)),
                new VertexPositionTexture(new Vector3(1, 1, 0), new Vector2(1, 1)),
                new VertexPositionTexture(new Vector3(0, 1, 0), new Vector2(0, 1))
            };

            var indices = new short[] { 0, 1, 2, 0, 2, 3 };

            _beamVertexBuffer = new VertexBuffer(_graphicsDevice, typeof(VertexPositionTexture), 4, BufferUsage.WriteOnly);
            _beamVertexBuffer.SetData(vertices);

            _beamIndexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, 6, BufferUsage.WriteOnly);
            _beamIndexBuffer.SetData(indices);
        }

        /// <summary>
        /// Builds one quad per nebula from the galaxy's list; with no galaxy or no nebulae it
        /// returns early and leaves the buffer fields as they were.
        /// </summary>
        private void UpdateNebulaGeometry()
        {
            if (_game.Galaxy == null || _game.Galaxy.Nebulae.Count == 0) return;

            var nebulae = _game.Galaxy.Nebulae;
            _nebulaQuadCount = nebulae.Count;

            var vertices = new VertexPositionColorTexture[_nebulaQuadCount * 4];
            var indices = new short[_nebulaQuadCount * 6];

            for (int i = 0; i < nebulae.Count; i++)
            {
                var nebula = nebulae[i];
                // Every nebula gets its primary color with alpha fixed at 100 of 255.
                var color = new Color(nebula.PrimaryColor.R, nebula.PrimaryColor.G, nebula.PrimaryColor.B, (byte)100);
                float radius = nebula.Radius;
                // Corners are offset only in world X and Y by the nebula radius, so each quad lies
                // in a plane of constant Z and keeps that orientation whatever the camera does.
                Vector3 pos = nebula.GalaxyPosition;

                // Billboard quad centered at nebula position
                vertices[i * 4 + 0] = new VertexPositionColorTexture(pos + new Vector3(-radius, -radius, 0), color, new Vector2(0, 1));
                vertices[i * 4 + 1] = new VertexPositionColorTexture(pos + new Vector3(radius, -radius, 0), color, new Vector2(1, 1));
                vertices[i * 4 + 2] = new VertexPositionColorTexture(pos + new Vector3(radius, radius, 0), color, new Vector2(1, 0));
                vertices[i * 4 + 3] = new VertexPositionColorTexture(pos + new Vector3(-radius, radius, 0), color, new Vector2(0, 0));

                int baseVertex = i * 4;
                int baseIndex = i * 6;
                indices[baseIndex + 0] = (short)baseVertex;
                indices[baseIndex + 1] = (short)(baseVertex + 1);
                indices[baseIndex + 2] = (short)(baseVertex + 2);
                indices[baseIndex + 3] = (short)baseVertex;
                indices[baseIndex + 4] = (short)(baseVertex + 2);
                indices[baseIndex + 5] = (short)(baseVertex + 3);
            }

            _nebulaVertexBuffer?.Dispose();
            _nebulaVertexBuffer = new VertexBuffer(_graphicsDevice, typeof(VertexPositionColorTexture), vertices.Length, BufferUsage.WriteOnly);
            _nebulaVertexBuffer.SetData(vertices);

            _nebulaIndexBuffer?.Dispose();
            _nebulaIndexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            _nebulaIndexBuffer.SetData(indices);
        }

        /// <summary>
        /// Picks the visible star whose projection lies closest to the cursor, within 25 pixels;
        /// _hoveredStar stays null when none is that close.
        /// </summary>
        private void UpdateMouseSelection()
        {
            // Find star closest to crosshair center or mouse position
            var mousePos = InputManager.MousePosition.ToVector2();

            _hoveredStar = null;
            // Starting the best distance at 25 pixels means only stars inside that radius can win.
            float closestDist = 25f; // Screen space threshold

            foreach (var star in _visibleStars)
            {
                // Project 3D position to 2D screen space
                var screenPos = WorldToScreen(star.GalaxyPosition);

                // Skip if behind camera
                if (screenPos.X < 0 || screenPos.Y < 0) continue;

                float dist = Vector2.Distance(mousePos, screenPos);
                if (dist < closestDist)
                {
                    closestDist = dist;
                    _hoveredStar = star;
                }
            }
        }

        /// <summary>
        /// Chooses the star under the screen center within 50 pixels, with a rule that trades
        /// screen distance against distance from the camera; the result depends on list order.
        /// </summary>
        private void UpdateCrosshairTarget()
        {
            // Target star at center of screen (crosshair)
            int screenWidth = _graphicsDevice.Viewport.Width;
            int screenHeight = _graphicsDevice.Viewport.Height;
            var crosshairCenter = new Vector2(screenWidth / 2f, screenHeight / 2f);

            _targetedStar = null;
            float closestToCenter = 50f; // Screen space threshold
            float closestDistance = float.MaxValue;

            foreach (var star in _visibleStars)
            {
                // Project 3D position to 2D screen space
                var screenPos = WorldToScreen(star.GalaxyPosition);

                // Skip if behind camera
                if (screenPos.X < 0 || screenPos.Y < 0) continue;

                // Check if star is near the crosshair center
                float distToCenter = Vector2.Distance(crosshairCenter, screenPos);

                if (distToCenter < closestToCenter)
                {
                    // Additional check: prefer closer stars
                    float distance = Vector3.Distance(star.GalaxyPosition, _cameraPosition);

                    // A candidate wins if it is within 80% of the best screen distance so far or
                    // nearer in 3D: from a best of 30 px at 200 units, a star at 26 px and 100
                    // units wins on depth, and then one at 20 px and 500 units wins because 20 is
                    // under 0.8 * 26 = 20.8.
                    if (distToCenter < closestToCenter * 0.8f || distance < closestDistance)
                    {
                        closestToCenter = distToCenter;
                        closestDistance = distance;
                        _targetedStar = star;
                    }
                }
            }
        }

        /// <summary>
        /// Projects a world point through the camera-relative view and projection to pixel
        /// coordinates, using the row-vector order view * projection.
        /// </summary>
        private Vector2 WorldToScreen(Vector3 worldPos)
        {
            var clipPos = Vector4.Transform(new Vector4(worldPos - _cameraPosition, 1), _viewMatrix * _projectionMatrix);

            // W <= 0 means the point is at or behind the camera plane; callers treat (-1, -1) as
            // not visible.
            if (clipPos.W <= 0) return new Vector2(-1, -1); // Behind camera

            var ndc = new Vector3(clipPos.X, clipPos.Y, clipPos.Z) / clipPos.W;

            // Maps NDC -1..1 to pixels with Y flipped: on a 1280x720 viewport, NDC (0, 0) becomes
            // (640, 360) and NDC (1, 1) becomes (1280, 0).
            float screenX = (ndc.X + 1f) * 0.5f * _graphicsDevice.Viewport.Width;
            float screenY = (1f - ndc.Y) * 0.5f * _graphicsDevice.Viewport.Height;

            return new Vector2(screenX, screenY);
        }

        /// <summary>
        /// Wraps past the end of the list: with 5 stars, index 4 moves to 0.
        /// </summary>
        private void CycleNextStar()
        {
            if (_visibleStars.Count == 0) return;
            _selectedStarIndex = (_selectedStarIndex + 1) % _visibleStars.Count;
            _selectedStar = _visibleStars[_selectedStarIndex];
        }

        /// <summary>
        /// Adding Count before the modulo keeps the result non-negative: with 5 stars, index 0
        /// moves to (0 - 1 + 5) % 5 = 4.
        /// </summary>
        private void CyclePreviousStar()
        {
            if (_visibleStars.Count == 0) return;
            _selectedStarIndex = (_selectedStarIndex - 1 + _visibleStars.Count) % _visibleStars.Count;
            _selectedStar = _visibleStars[_selectedStarIndex];
        }

        /// <summary>
        /// Moves the camera to 100 units from the star on the side it is approached from and
        /// selects it; yaw and pitch are left as they are.
        /// </summary>
        private void FlyToStar(StarData star)
        {
            // Move camera to a position near the star (100 ly away)
            var toStar = _cameraPosition - star.GalaxyPosition;
            if (toStar.LengthSquared() > 0.001f)
            {
                toStar.Normalize();
            }
            else
            {
                // When the camera is already at the star, the offset direction is (0, 1, -1)
                // normalized, putting the camera about 70.7 units above and 70.7 units toward -Z.
                toStar = new Vector3(0, 1, -1);
                toStar.Normalize();
            }

            _cameraPosition = star.GalaxyPosition + toStar * 100f;
            _selectedStar = star;

            // Update visible stars
            UpdateVisibleStars();
            // Refreshing here shows the new surroundings on this frame instead of waiting for the
            // timer in Update.
            UpdateStarGeometry();
        }

        /// <summary>
        /// With no galaxy nothing happens and the map stays open; otherwise the target is stored on
        /// the galaxy and the state switches at once.
        /// </summary>
        private void SetWarpTarget(StarData target)
        {
            if (_game.Galaxy == null) return;

            _game.Galaxy.WarpTarget = target;

            // Exit to flight mode after setting target
            ExitToFlightMode();
        }

        /// <summary>
        /// Removes the galaxy's warp target; nothing else changes.
        /// </summary>
        private void ClearWarpTarget()
        {
            if (_game.Galaxy != null)
            {
                _game.Galaxy.WarpTarget = null;
            }
        }

        /// <summary>
        /// Renders the 3D scene in a fixed order: core, nebulae, stars, then wormhole lines.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            _graphicsDevice.Clear(BackgroundColor);

            // Update view matrix
            UpdateViewMatrix();

            // Render 3D elements
            _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
            // DepthRead tests against depth without writing it, so overlapping translucent quads
            // do not hide each other, and CullNone keeps the fixed-orientation nebula quads
            // visible from both sides.
            _graphicsDevice.RasterizerState = RasterizerState.CullNone;
            _graphicsDevice.BlendState = BlendState.AlphaBlend;

            // Draw galactic core (glowing center)
            DrawGalacticCore();

            // Draw nebulae volumes (behind stars)
            _graphicsDevice.BlendState = BlendState.Additive;
            // Additive blending stays on for the stars and wormhole lines too; added colors give
            // the same result in any draw order.
            if (_showNebulae)
            {
                DrawNebulae();
            }

            // Draw stars
            DrawStars();

            // Draw wormhole connections (purple lines between paired wormhole systems)
            DrawWormholeConnections();

            // Restores default depth writes and alpha blending for whatever draws next.
            _graphicsDevice.DepthStencilState = DepthStencilState.Default;
            _graphicsDevice.BlendState = BlendState.AlphaBlend;
        }

        /// <summary>
        /// Draws the glowing center only when the shader loaded; any exception during setup or
        /// drawing skips the core for that frame.
        /// </summary>
        private void DrawGalacticCore()
        {
            if (_galaxyMapEffect == null || _coreVertexBuffer == null) return;

            try
            {
                // Position at galaxy center
                var corePos = Vector3.Zero;

                // Calculate size based on zoom level
                var toCamera = _cameraPosition - corePos;
                float distanceToCore = toCamera.Length();

                // Core size - visible from far away
                float baseRadius = 150f;
                float zoomFactor = MathHelper.Clamp(distanceToCore / 3000f, 0.4f, 2.5f);
                float radius = baseRadius * zoomFactor;

                // Create billboard matrix facing camera
                toCamera.Normalize();
                // Builds a right/up pair perpendicular to the line from the core to the camera and
                // passes it as the shader's camera axes.
                var coreRight = Vector3.Normalize(Vector3.Cross(Vector3.Up, toCamera));
                var coreUp = Vector3.Normalize(Vector3.Cross(toCamera, coreRight));

                var world = new Matrix(
                    coreRight.X * radius, coreRight.Y * radius, coreRight.Z * radius, 0,
                    coreUp.X * radius, coreUp.Y * radius, coreUp.Z * radius, 0,
                    toCamera.X, toCamera.Y, toCamera.Z, 0,
                    corePos.X - _cameraPosition.X, corePos.Y - _cameraPosition.Y, corePos.Z - _cameraPosition.Z, 1
                );

                // The ?. calls let a missing parameter name pass without setting anything.
                _galaxyMapEffect.CurrentTechnique = _galaxyMapEffect.Techniques["GalacticCore"];
                _galaxyMapEffect.Parameters["View"]?.SetValue(_viewMatrix);
                _galaxyMapEffect.Parameters["Projection"]?.SetValue(_projectionMatrix);
                _galaxyMapEffect.Parameters["CameraPosition"]?.SetValue(_cameraPosition);
                _galaxyMapEffect.Parameters["CameraRight"]?.SetValue(coreRight);
                _galaxyMapEffect.Parameters["CameraUp"]?.SetValue(coreUp);
                _galaxyMapEffect.Parameters["Time"]?.SetValue(Time.TotalTime);
                _galaxyMapEffect.Parameters["CoreRadius"]?.SetValue(150f);
                _galaxyMapEffect.Parameters["CoreIntensity"]?.SetValue(1.5f);

                _graphicsDevice.SetVertexBuffer(_coreVertexBuffer);
                _graphicsDevice.Indices = _coreIndexBuffer;

                // One indexed draw of two triangles per effect pass.
                foreach (var pass in _galaxyMapEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 2);
                }
            }
            catch (Exception)
            {
                // Ignore rendering errors
            }
        }

        /// <summary>
        /// Uses the StarBillboard technique when the shader is present and drops to point rendering
        /// when it is absent or any step throws.
        /// </summary>
        private void DrawStars()
        {
            // With no buffer or no baked stars, neither path draws.
            if (_starVertexBuffer == null || _starCount == 0) return;

            // Fallback to simpler rendering if shader fails
            if (_galaxyMapEffect != null)
            {
                try
                {
                    var cameraRight = GetCameraRight();
                    var cameraUp = GetCameraUp();

                    _galaxyMapEffect.CurrentTechnique = _galaxyMapEffect.Techniques["StarBillboard"];
                    _galaxyMapEffect.Parameters["View"]?.SetValue(_viewMatrix);
                    _galaxyMapEffect.Parameters["Projection"]?.SetValue(_projectionMatrix);
                    _galaxyMapEffect.Parameters["CameraPosition"]?.SetValue(_cameraPosition);
                    _galaxyMapEffect.Parameters["CameraRight"]?.SetValue(cameraRight);
                    _galaxyMapEffect.Parameters["CameraUp"]?.SetValue(cameraUp);
                    _galaxyMapEffect.Parameters["Time"]?.SetValue(Time.TotalTime);
                    _galaxyMapEffect.Parameters["StarBaseSize"]?.SetValue(2f);
                    _galaxyMapEffect.Parameters["StarGlowIntensity"]?.SetValue(1.2f);

                    _graphicsDevice.SetVertexBuffer(_starVertexBuffer);
                    _graphicsDevice.Indices = _starIndexBuffer;

                    foreach (var pass in _galaxyMapEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        // Two triangles per star, matching the six indices per star written in
                        // UpdateStarGeometry.
                        _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _starCount * 2);
                    }
                }
                catch (Exception)
                {
                    // Fall back to basic rendering
                    DrawStarsFallback();
                }
            }
            else
            {
                DrawStarsFallback();
            }
        }

        /// <summary>
        /// Draws each visible star as a single point in its raw color, without the size and
        /// highlight work of the billboard path; the BasicEffect is created and disposed on every
        /// call.
        /// </summary>
        private void DrawStarsFallback()
        {
            // Simple point-based star rendering
            var basicEffect = new BasicEffect(_graphicsDevice)
            {
                View = _viewMatrix,
                Projection = _projectionMatrix,
                VertexColorEnabled = true,
                World = Matrix.CreateTranslation(-_cameraPosition)
            };

            // Reads _visibleStars directly rather than the baked buffers.
            var starVertices = new VertexPositionColor[_visibleStars.Count];
            for (int i = 0; i < _visibleStars.Count; i++)
            {
                starVertices[i] = new VertexPositionColor(
                    _visibleStars[i].GalaxyPosition,
                    _visibleStars[i].Color
                );
            }

            foreach (var pass in basicEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _graphicsDevice.DrawUserPrimitives(PrimitiveType.PointList, starVertices, 0, starVertices.Length);
            }

            basicEffect.Dispose();
        }

        /// <summary>
        /// Nebulae are drawn only through the shader; without it they do not appear, and exceptions
        /// skip them for that frame.
        /// </summary>
        private void DrawNebulae()
        {
            if (_nebulaVertexBuffer == null || _nebulaQuadCount == 0) return;

            if (_galaxyMapEffect != null)
            {
                try
                {
                    var cameraRight = GetCameraRight();
                    var cameraUp = GetCameraUp();

                    _galaxyMapEffect.CurrentTechnique = _galaxyMapEffect.Techniques["NebulaVolume"];
                    _galaxyMapEffect.Parameters["View"]?.SetValue(_viewMatrix);
                    _galaxyMapEffect.Parameters["Projection"]?.SetValue(_projectionMatrix);
                    _galaxyMapEffect.Parameters["CameraPosition"]?.SetValue(_cameraPosition);
                    _galaxyMapEffect.Parameters["Time"]?.SetValue(Time.TotalTime);

                    _graphicsDevice.SetVertexBuffer(_nebulaVertexBuffer);
                    _graphicsDevice.Indices = _nebulaIndexBuffer;

                    foreach (var pass in _galaxyMapEffect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _nebulaQuadCount * 2);
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }
            }
        }

        private void DrawSelectionBeam()
        {
            if (_selectedStar == null || _galaxyMapEffect == null || _beamVertexBuffer == null) return;
            try
            {
                _galaxyMapEffect.CurrentTechnique = _galaxyMapEffect.Techniques["SelectionBeam"];
                _galaxyMapEffect.Parameters["View"]?.SetValue(_viewMatrix);
                _galaxyMapEffect.Parameters["Projection"]?.SetValue(_projectionMatrix);
                _galaxyMapEffect.Parameters["CameraPosition"]?.SetValue(_cameraPosition);
                _galaxyMapEffect.Parameters["SelectedStarPosition"]?.SetValue(_selectedStar.GalaxyPosition);
                _galaxyMapEffect.Parameters["SelectionPulse"]?.SetValue(_selectionPulse);
                _galaxyMapEffect.Parameters["SelectionColor"]?.SetValue(SelectedStarColor.ToVector3());
                _galaxyMapEffect.Parameters["Time"]?.SetValue(Time.TotalTime);

                _graphicsDevice.SetVertexBuffer(_beamVertexBuffer);
                _graphicsDevice.Indices = _beamIndexBuffer;

                foreach (var pass in _galaxyMapEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, 2);
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Draws one line per wormhole pair that has at least one end in the visible list; this
        /// uses BasicEffect, so it works without the shader.
        /// </summary>
        private void DrawWormholeConnections()
        {
            // Draw glowing lines between paired wormhole systems
            var wormholeStars = _visibleStars.Where(s => s.HasWormhole && s.WormholeDestinationStarId >= 0).ToList();
            if (wormholeStars.Count == 0) return;

            var drawn = new HashSet<(int, int)>();
            var vertices = new List<VertexPositionColor>();

            foreach (var star in wormholeStars)
            {
                // Avoid duplicate lines - only draw from lower ID to higher ID
                int srcId = Math.Min(star.Id, star.WormholeDestinationStarId);
                // Ordering the ids makes both directions share a key: star 7 pointing at 12 and
                // star 12 pointing at 7 both map to (7, 12), so the line is drawn once.
                int dstId = Math.Max(star.Id, star.WormholeDestinationStarId);
                var key = (srcId, dstId);

                if (!drawn.Contains(key))
                {
                    drawn.Add(key);

                    // Find destination star
                    var dst = _game.Galaxy?.GetStarById(star.WormholeDestinationStarId);
                    // The destination comes from the whole galaxy and need not be in the visible
                    // list; if the lookup returns null, no line is added.
                    if (dst != null)
                    {
                        // Add pulsing effect with time
                        float pulse = (MathF.Sin(Time.TotalTime * 2f) + 1f) * 0.5f;
                        // The pulse scales the purple between 0.3 and 0.7 of full, alpha included,
                        // over a period of pi seconds: at peak the color is about (98, 56, 140,
                        // 178).
                        var color = new Color(140, 80, 200) * (0.3f + pulse * 0.4f);

                        vertices.Add(new VertexPositionColor(star.GalaxyPosition, color));
                        vertices.Add(new VertexPositionColor(dst.GalaxyPosition, color));
                    }
                }
            }

            // Fewer than two vertices means no destination was found, so there is nothing to draw.
            if (vertices.Count < 2) return;

            // Use basic effect for line drawing
            var basicEffect = new BasicEffect(_graphicsDevice)
            {
                View = _viewMatrix,
                Projection = _projectionMatrix,
                VertexColorEnabled = true,
                World = Matrix.CreateTranslation(-_cameraPosition)
            };

            foreach (var pass in basicEffect.CurrentTechnique.Passes)
            {
                pass.Apply();
                // LineList takes two vertices per line, so the primitive count is half the vertex
                // count.
                _graphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, vertices.ToArray(), 0, vertices.Count / 2);
            }

            basicEffect.Dispose();
        }

        /// <summary>
        /// Draws the 2D overlay with the state's own SpriteBatch in Deferred mode, so sprites
        /// appear in call order and each panel's background comes before its text.
        /// </summary>
        public void DrawUI(SpriteBatch spriteBatch)
        {
            _spriteBatch.Begin(sortMode: SpriteSortMode.Deferred, blendState: BlendState.AlphaBlend,
                samplerState: SamplerState.PointClamp, depthStencilState: null,
                rasterizerState: null, effect: null, transformMatrix: null);

            // The helpers only queue sprites; the single Begin/End pair here wraps all of them.
            DrawTitle();
            DrawStarInfo();
            DrawControls();
            DrawCoordinates();
            DrawCrosshair();

            _spriteBatch.End();
        }

        /// <summary>
        /// Puts the galaxy name at the top center, and the current system and warp target in the
        /// top-left corner.
        /// </summary>
        private void DrawTitle()
        {
            int screenWidth = _graphicsDevice.Viewport.Width;

            // Title
            string title = "GALAXY MAP";
            if (_game.Galaxy != null)
            {
                title = $"GALAXY MAP - {_game.Galaxy.Name}";
            }
            // Shifting left by four pixels per character centers the string roughly on the screen.
            var titlePos = new Vector2(screenWidth / 2 - title.Length * 4, 15);
            _font.DrawTextWithShadow(_spriteBatch, title, titlePos, Color.White, Color.Black);

            // Current position indicator
            if (_game.Galaxy?.ActiveStar != null)
            {
                string currentPos = $"Current: {_game.Galaxy.ActiveStar.Name}";
                var posPos = new Vector2(15f, 15f);
                _font.DrawTextWithShadow(_spriteBatch, currentPos, posPos, Color.LimeGreen, Color.Black);
            }

            // Warp target indicator
            if (_game.Galaxy?.WarpTarget != null)
            {
                string warpTarget = $"Target: {_game.Galaxy.WarpTarget.Name}";
                var targetPos = new Vector2(15f, 35f);
                _font.DrawTextWithShadow(_spriteBatch, warpTarget, targetPos, Color.Cyan, Color.Black);
            }
        }

        /// <summary>
        /// Shows the selected star's details in a right-hand panel; nothing is drawn without a
        /// selection.
        /// </summary>
        private void DrawStarInfo()
        {
            if (_selectedStar == null) return;

            int screenWidth = _graphicsDevice.Viewport.Width;
            int screenHeight = _graphicsDevice.Viewport.Height;

            int x = screenWidth - 300;
            int y = 50;
            int lineHeight = 18;
            int width = 290;
            int height = 220;

            // Adds 50 pixels of panel height for the two wormhole lines drawn further down.
            if (_selectedStar.HasWormhole)
            {
                height += 50;
            }

            // Background
            DrawRect(x, y, width, height, new Color(10, 15, 30, 230));
            DrawRectOutline(x, y, width, height, new Color(60, 100, 160));

            // Star name with type color
            int currentY = y + 12;
            _font.DrawText(_spriteBatch, _selectedStar.Name, new Vector2(x + 12, currentY), _selectedStar.Color);
            currentY += lineHeight + 6;

            // Star info
            _font.DrawText(_spriteBatch, $"Type: {_selectedStar.Type} ({_selectedStar.SpectralClass})", new Vector2(x + 12, currentY), Color.LightGray);
            currentY += lineHeight;

            _font.DrawText(_spriteBatch, $"Temperature: {_selectedStar.Temperature:N0} K", new Vector2(x + 12, currentY), Color.LightGray);
            currentY += lineHeight;

            _font.DrawText(_spriteBatch, $"Luminosity: {_selectedStar.Luminosity:F2} Sol", new Vector2(x + 12, currentY), Color.LightGray);
            currentY += lineHeight;

            _font.DrawText(_spriteBatch, $"Radius: {_selectedStar.Radius:F2} Sol", new Vector2(x + 12, currentY), Color.LightGray);
            currentY += lineHeight;

            _font.DrawText(_spriteBatch, $"Planets: {_selectedStar.PlanetCount}", new Vector2(x + 12, currentY), Color.LightGray);
            currentY += lineHeight;

            if (_game.Galaxy?.ActiveStar != null)
            {
                // Distance is measured from the ship's active star, not from the map camera as in
                // the crosshair label.
                float distance = Vector3.Distance(_selectedStar.GalaxyPosition, _game.Galaxy.ActiveStar.GalaxyPosition);
                _font.DrawText(_spriteBatch, $"Distance: {distance:F1} ly", new Vector2(x + 12, currentY), Color.Cyan);
                currentY += lineHeight;
            }

            // Visited status
            string status = _selectedStar.Visited ? "VISITED" : "UNEXPLORED";
            Color statusColor = _selectedStar.Visited ? Color.LimeGreen : Color.Orange;
            _font.DrawText(_spriteBatch, status, new Vector2(x + 12, currentY), statusColor);
            currentY += lineHeight;

            // Wormhole indicator
            if (_selectedStar.HasWormhole)
            {
                _font.DrawText(_spriteBatch, $"WORMHOLE SYSTEM", new Vector2(x + 12, currentY), new Color(180, 100, 255));
                currentY += lineHeight;

                var dest = _game.Galaxy?.GetStarById(_selectedStar.WormholeDestinationStarId);
                if (dest != null)
                {
                    _font.DrawText(_spriteBatch, $"-> {dest.Name}", new Vector2(x + 12, currentY), new Color(140, 80, 200));
                    currentY += lineHeight;
                }
            }

            // Action hints
            currentY += 8;
            // Only one hint line shows, chosen in order: current location, existing warp target,
            // then the Enter prompt.
            if (_selectedStar == _game.Galaxy?.ActiveStar)
            {
                _font.DrawText(_spriteBatch, "You are here", new Vector2(x + 12, currentY), Color.White);
            }
            else if (_selectedStar == _game.Galaxy?.WarpTarget)
            {
                _font.DrawText(_spriteBatch, "WARP TARGET SET", new Vector2(x + 12, currentY), Color.Cyan);
            }
            else
            {
                _font.DrawText(_spriteBatch, "[ENTER] Set warp target", new Vector2(x + 12, currentY), Color.Yellow);
            }
        }

        /// <summary>
        /// Lists key bindings in a panel anchored 195 pixels above the bottom edge.
        /// </summary>
        private void DrawControls()
        {
            int screenHeight = _graphicsDevice.Viewport.Height;
            int x = 15;
            int y = screenHeight - 195;
            int lineHeight = 16;

            DrawRect(x - 5, y - 8, 230, 190, new Color(10, 15, 30, 200));

            int currentY = y;
            _font.DrawText(_spriteBatch, "Controls:", new Vector2(x, currentY), Color.White);
            currentY += lineHeight + 4;
            _font.DrawText(_spriteBatch, "WASD - Fly through galaxy", new Vector2(x, currentY), Color.Gray);
            currentY += lineHeight;
            _font.DrawText(_spriteBatch, "Mouse - Look around", new Vector2(x, currentY), Color.Gray);
            currentY += lineHeight;
            _font.DrawText(_spriteBatch, "Space/Ctrl - Up/Down", new Vector2(x, currentY), Color.Gray);
            currentY += lineHeight;
            _font.DrawText(_spriteBatch, "Shift - Sprint (5x speed)", new Vector2(x, currentY), Color.Gray);
            currentY += lineHeight;
            _font.DrawText(_spriteBatch, "Click/R - Select star", new Vector2(x, currentY), Color.Cyan);
            currentY += lineHeight;
            _font.DrawText(_spriteBatch, "Q/E - Cycle nearby stars", new Vector2(x, currentY), Color.Gray);
            currentY += lineHeight;
            _font.DrawText(_spriteBatch, "F - Fly to selected", new Vector2(x, currentY), Color.Gray);
            currentY += lineHeight;
            _font.DrawText(_spriteBatch, "H - Home system", new Vector2(x, currentY), Color.Gray);
            currentY += lineHeight;
            _font.DrawText(_spriteBatch, "Enter - Set warp target", new Vector2(x, currentY), Color.Yellow);
            currentY += lineHeight;
            _font.DrawText(_spriteBatch, "J/Esc - Exit map", new Vector2(x, currentY), Color.Gray);
        }

        /// <summary>
        /// Shows the map camera's position and distance from the origin, along with speed and the
        /// star-list size, along the bottom edge.
        /// </summary>
        private void DrawCoordinates()
        {
            int screenWidth = _graphicsDevice.Viewport.Width;
            int screenHeight = _graphicsDevice.Viewport.Height;

            // Position display
            string pos = $"Position: ({_cameraPosition.X:F0}, {_cameraPosition.Y:F0}, {_cameraPosition.Z:F0}) ly";
            var posVec = new Vector2(screenWidth / 2 - pos.Length * 4, screenHeight - 40);
            _font.DrawTextWithShadow(_spriteBatch, pos, posVec, Color.Gray, Color.Black);

            // Distance from core
            float distFromCore = _cameraPosition.Length();
            string distStr = $"Distance from core: {distFromCore:F0} ly";
            var distVec = new Vector2(screenWidth / 2 - distStr.Length * 4, screenHeight - 22);
            _font.DrawTextWithShadow(_spriteBatch, distStr, distVec, Color.Gray, Color.Black);

            // Speed
            string speed = $"Speed: {_moveSpeed:F0} ly/s";
            // Shows the base _moveSpeed, without the Shift and distance-from-core factors applied
            // during movement.
            var speedVec = new Vector2(screenWidth - 120, screenHeight - 22);
            _font.DrawTextWithShadow(_spriteBatch, speed, speedVec, Color.Gray, Color.Black);

            // Star count
            string starsStr = $"Stars: {_visibleStars.Count:N0}";
            var starsVec = new Vector2(screenWidth - 120, screenHeight - 40);
            _font.DrawTextWithShadow(_spriteBatch, starsStr, starsVec, Color.Gray, Color.Black);
        }

        /// <summary>
        /// Draws a four-bar crosshair at the screen center, brighter when a star is targeted, and
        /// labels the target with its name and its distance from the camera.
        /// </summary>
        private void DrawCrosshair()
        {
            int screenWidth = _graphicsDevice.Viewport.Width;
            int screenHeight = _graphicsDevice.Viewport.Height;
            int cx = screenWidth / 2;
            int cy = screenHeight / 2;

            var crosshairColor = _targetedStar != null
                ? new Color(100, 255, 200, 200)
                : new Color(100, 150, 200, 150);
            // Each bar is size - gap = 6 pixels long and starts 6 pixels from the center, leaving
            // a 12-pixel open square in the middle.
            int size = 12;
            int gap = 6;

            // Cross lines
            DrawRect(cx - size, cy, size - gap, 2, crosshairColor);
            DrawRect(cx + gap, cy, size - gap, 2, crosshairColor);
            DrawRect(cx, cy - size, 2, size - gap, crosshairColor);
            DrawRect(cx, cy + gap, 2, size - gap, crosshairColor);

            // Show targeted star name near crosshair
            if (_targetedStar != null)
            {
                string targetInfo = _targetedStar.Name;
                float distance = Vector3.Distance(_targetedStar.GalaxyPosition, _cameraPosition);
                string distStr = $"{targetInfo} ({distance:F0} ly)";

                // The label turns yellow when the targeted star is already selected and cyan
                // otherwise, and the select prompt is shown only in the cyan case.
                var nameColor = _targetedStar == _selectedStar ? SelectedStarColor : HoveredStarColor;
                _font.DrawTextWithShadow(_spriteBatch, distStr, new Vector2(cx + 20, cy - 8), nameColor, Color.Black);

                if (_targetedStar != _selectedStar)
                {
                    _font.DrawText(_spriteBatch, "[Click/R] Select", new Vector2(cx + 20, cy + 8), new Color(150, 150, 150));
                }
            }
        }

        /// <summary>
        /// Stretches the 1x1 white texture over the rectangle and tints it, so the color alone
        /// decides what shows.
        /// </summary>
        private void DrawRect(int x, int y, int w, int h, Color color)
        {
            _spriteBatch.Draw(_pixelTexture, new Rectangle(x, y, w, h), color);
        }

        /// <summary>
        /// Draws four 1-pixel edges that sit inside the given rectangle.
        /// </summary>
        private void DrawRectOutline(int x, int y, int w, int h, Color color)
        {
            DrawRect(x, y, w, 1, color);
            DrawRect(x, y + h - 1, w, 1, color);
            DrawRect(x, y, 1, h, color);
            DrawRect(x + w - 1, y, 1, h, color);
        }

        // Vertex types for star billboards
        private struct StarBillboardVertex : IVertexType
        {
            /// <summary>
            /// Field order must match the byte offsets in VertexDeclaration: Position at 0, the
            /// packed 4-byte Color at 12, and Corner at 16, for 24 bytes per vertex.
            /// </summary>
            public Vector3 Position;
            public Color Color;
            public Vector2 Corner;

            VertexDeclaration IVertexType.VertexDeclaration => VertexDeclaration;

            /// <summary>
            /// Corner is exposed as texture coordinate 0, which is where the star effect receives
            /// the per-vertex quad corner.
            /// </summary>
            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(sizeof(float) * 3, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                new VertexElement(sizeof(float) * 3 + 4, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 0)
            );
        }
    }
}
