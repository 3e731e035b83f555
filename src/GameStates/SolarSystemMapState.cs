/*
 * Draws a flat, top-down map of the active solar system by projecting each body's X and Z world
 * coordinates onto the screen around a center point the player can pan and zoom. Enter builds a
 * one-pixel white texture and a bitmap font, centers the view on the star and collects the bodies.
 * Update turns keyboard and mouse input into panning, cursor-anchored zoom, selection and
 * navigation targets, and hands a chosen target to FlightModeState before switching to it. DrawUI
 * then renders grid, orbits, markers, bodies, wormholes and panels in one SpriteBatch pass.
 * WorldToScreen and ScreenToWorld share _mapCenter and _mapZoom, so hover picking and drawing
 * always agree on where a body sits on screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using StarmadeRemake.World;

namespace StarmadeRemake.GameStates
{
    /// <summary>
    /// Game state for viewing the solar system map.
    /// </summary>
    public class SolarSystemMapState : IGameState
    {
        /// <summary>
        /// Gives access to the solar system, the player ship, the network manager, the galaxy and
        /// the state manager that this map reads and switches through.
        /// </summary>
        private readonly Game1 _game;
        private readonly SpriteBatch _spriteBatch;
        private readonly GraphicsDevice _graphicsDevice;
        /// <summary>
        /// Created in Enter and disposed in Exit; every draw helper stretches and tints this single
        /// white pixel, so the null-forgiving uses below rely on Enter having run first.
        /// </summary>
        private Texture2D? _pixelTexture;
        private BitmapFont? _font;

        // Map view settings - position and zoom
        // MapScale is in pixels per world unit (same as ScreenCoordinateConverter.ViewportScale)
        private Vector2 _mapCenter = Vector2.Zero;
        /// <summary>
        /// Multiplies BaseScale to give pixels per world unit and is clamped to MinZoom..MaxZoom;
        /// at 0.3, for example, 100 world units span 30 pixels.
        /// </summary>
        private float _mapZoom = 1f;
        private const float BaseScale = 1f; // Base pixels per world unit
        private const float MinZoom = 0.05f;
        private const float MaxZoom = 50f;
        /// <summary>
        /// Pixels per second on screen, because Update divides the world-space step by the current
        /// zoom.
        /// </summary>
        private const float PanSpeed = 200f;
        /// <summary>
        /// Fraction of the scaled scroll delta added to the zoom factor; a delta of 120 gives a
        /// multiplier of 1 + 0.12 * 0.15 = 1.018.
        /// </summary>
        private const float ZoomSpeed = 0.15f;

        // Double-click detection
        private float _lastClickTime;
        /// <summary>
        /// Together with _lastClickTime, a second left click counts as a double-click only when it
        /// lands on this same body within DoubleClickTime of the first click.
        /// </summary>
        private CelestialBody? _lastClickedBody;
        private const float DoubleClickTime = 0.35f;

        // Selection
        private CelestialBody? _selectedBody;
        private CelestialBody? _hoveredBody;
        /// <summary>
        /// Position in the non-asteroid list used by Tab; it changes only on Tab, so clicking a
        /// body does not move it.
        /// </summary>
        private int _selectedIndex = 0;

        // Display options
        private bool _showAsteroids = true;
        private bool _showOrbits = true;
        private bool _showLabels = true;

        // Body list for selection
        private List<CelestialBody> _allBodies = new();

        // Colors
        private static readonly Color BackgroundColor = new Color(5, 5, 15);
        /// <summary>
        /// Grid and orbit colors carry low alpha so they stay faint behind bodies under alpha
        /// blending.
        /// </summary>
        private static readonly Color GridColor = new Color(20, 30, 50, 80);
        private static readonly Color OrbitColor = new Color(40, 60, 100, 60);
        private static readonly Color SelectedColor = Color.Yellow;
        private static readonly Color HoveredColor = Color.Cyan;
        private static readonly Color PlayerColor = Color.LimeGreen;
        private static readonly Color RemotePlayerColor = new Color(100, 200, 255);
        private static readonly Color WormholeColor = new Color(180, 100, 255);

        /// <summary>
        /// The SpriteBatch is made once per instance here, while the texture and font are rebuilt
        /// on each Enter.
        /// </summary>
        public SolarSystemMapState(Game1 game)
        {
            _game = game;
            _spriteBatch = new SpriteBatch(game.GraphicsDevice);
            _graphicsDevice = game.GraphicsDevice;
        }

        /// <summary>
        /// Runs each time the map opens, so the view center, zoom and default selection are reset
        /// instead of kept from the last visit.
        /// </summary>
        public void Enter()
        {
            // Frees and shows the cursor so bodies can be hovered and clicked; every path back to
            // flight mode hides it again.
            InputManager.ReleaseMouse();
            _game.IsMouseVisible = true;

            // Create pixel texture
            _pixelTexture = new Texture2D(_graphicsDevice, 1, 1);
            // A white pixel lets any color be produced by the tint passed to SpriteBatch.Draw.
            _pixelTexture.SetData(new[] { Color.White });

            // Create bitmap font
            _font = new BitmapFont(_graphicsDevice, 6, 10);

            // Center on current system
            _mapCenter = StarMapPosition;

            // Calculate initial zoom to fit system
            _mapZoom = 0.3f;

            // Build body list
            RefreshBodyList();

            // Select star by default
            if (_game.SolarSystem?.Star != null)
            {
                // Only the selection is reset here; _selectedIndex keeps its earlier value.
                _selectedBody = _game.SolarSystem.Star;
            }
        }

        /// <summary>
        /// Releases the texture and font made in Enter; the next Enter makes fresh ones.
        /// </summary>
        public void Exit()
        {
            _pixelTexture?.Dispose();
            _font?.Dispose();
        }

        /// <summary>
        /// The star's place on the map; the world origin moves with the player, not the star.
        /// </summary>
        private Vector2 StarMapPosition => _game.SolarSystem?.Star is { } star
            ? new Vector2(star.Position.X, star.Position.Z)
            : Vector2.Zero;

        /// <summary>
        /// Collects Bodies, plus Asteroids when they are shown, and orders them by OrbitalRadius
        /// ascending; with no solar system the list stays empty, so nothing is drawn, hovered or
        /// cycled.
        /// </summary>
        private void RefreshBodyList()
        {
            // Clearing first keeps repeated calls from the T toggle from adding the same bodies
            // twice.
            _allBodies.Clear();

            if (_game.SolarSystem == null) return;

            _allBodies.AddRange(_game.SolarSystem.Bodies);
            if (_showAsteroids)
            {
                _allBodies.AddRange(_game.SolarSystem.Asteroids);
            }

            // Sort by distance from star (star first, then inner planets, etc.)
            _allBodies = _allBodies.OrderBy(b => b.OrbitalRadius).ToList();
        }

        /// <summary>
        /// Handles input in a fixed order each frame: close, toggles, pan, zoom, recentering, Tab
        /// cycling, hover, then clicks and Enter; each branch that switches state returns or is
        /// last, so no further input is acted on after leaving.
        /// </summary>
        public void Update(GameTime gameTime)
        {
            // Frame time comes from Time.DeltaTime rather than from the gameTime argument.
            float dt = Time.DeltaTime;

            // M to close
            if (InputManager.IsKeyPressed(Keys.M))
            {
                InputManager.ReleaseMouse();
                _game.IsMouseVisible = false;
                // M leaves the map without setting a navigation target.
                _game.StateManager.SwitchTo<FlightModeState>();
                return;
            }

            // Toggle options
            if (InputManager.IsKeyPressed(Keys.T))
            {
                _showAsteroids = !_showAsteroids;
                // The list must be rebuilt because asteroid membership changed; _selectedBody is
                // not cleared, so a selected asteroid keeps its info panel after asteroids are
                // hidden.
                RefreshBodyList();
            }
            if (InputManager.IsKeyPressed(Keys.O))
            {
                _showOrbits = !_showOrbits;
            }
            if (InputManager.IsKeyPressed(Keys.L))
            {
                _showLabels = !_showLabels;
            }

            // Pan map with WASD/Arrows
            Vector2 panInput = Vector2.Zero;
            // Map Y is world Z and WorldToScreen maps it straight to screen Y, so lowering the
            // center's Y moves the view up the screen.
            if (InputManager.IsKeyDown(Keys.W) || InputManager.IsKeyDown(Keys.Up)) panInput.Y -= 1;
            if (InputManager.IsKeyDown(Keys.S) || InputManager.IsKeyDown(Keys.Down)) panInput.Y += 1;
            if (InputManager.IsKeyDown(Keys.A) || InputManager.IsKeyDown(Keys.Left)) panInput.X -= 1;
            if (InputManager.IsKeyDown(Keys.D) || InputManager.IsKeyDown(Keys.Right)) panInput.X += 1;

            if (panInput != Vector2.Zero)
            {
                // Normalizing keeps diagonal panning from being faster than straight panning.
                panInput.Normalize();
                // Dividing by zoom keeps screen speed constant: at zoom 0.5 the center moves 400
                // world units per second, which is still 200 pixels.
                _mapCenter += panInput * PanSpeed * dt / _mapZoom;
            }

            // Zoom with scroll wheel - zoom toward mouse position
            int scrollDelta = InputManager.ScrollWheelDelta;
            if (scrollDelta != 0)
            {
                // Scale scroll delta
                float normalizedScroll = scrollDelta * 0.001f;

                float oldZoom = _mapZoom;
                // The change is multiplicative, so each scroll step alters zoom by the same
                // percentage at any level; a negative delta of 120 takes 1.0 to 0.982.
                _mapZoom = MathHelper.Clamp(_mapZoom * (1f + normalizedScroll * ZoomSpeed), MinZoom, MaxZoom);

                // When the clamp leaves zoom unchanged, the center must not move either.
                if (_mapZoom != oldZoom)
                {
                    Vector2 mousePos = InputManager.MousePosition.ToVector2();
                    float newZoom = _mapZoom;
                    // ScreenToWorld reads _mapZoom, so the old zoom is restored briefly to find
                    // the world point that was under the cursor before zooming.
                    _mapZoom = oldZoom;
                    Vector2 mouseWorldBefore = ScreenToWorld(mousePos);
                    _mapZoom = newZoom;

                    // Calculate new map center to keep mouse position stable
                    float zoomRatio = _mapZoom / oldZoom;
                    // Keeping that point's screen offset fixed means (p - c_new) * z_new = (p -
                    // c_old) * z_old; for example p = 100, c_old = 0 and zoom 1 to 2 give c_new =
                    // 100 - 100 / 2 = 50.
                    _mapCenter = mouseWorldBefore - (mouseWorldBefore - _mapCenter) / zoomRatio;
                }
            }

            // Center on star
            if (InputManager.IsKeyPressed(Keys.H))
            {
                // H recenters on the star's map position and selects the star, or clears the
                // selection when there is no solar system.
                _mapCenter = StarMapPosition;
                _selectedBody = _game.SolarSystem?.Star;
            }

            // Center on player
            if (InputManager.IsKeyPressed(Keys.P))
            {
                // With no player ship the view centers on the map point (0, 0).
                var playerPos = _game.PlayerShip?.Position ?? Vector3.Zero;
                _mapCenter = new Vector2(playerPos.X, playerPos.Z);
            }

            // Cycle through bodies with Tab
            if (InputManager.IsKeyPressed(Keys.Tab))
            {
                // The list is rebuilt on each press; since the index starts at 0 and is
                // incremented before use, the first press picks the second body, and with 4 bodies
                // index 3 wraps to 0.
                var planets = _allBodies.Where(b => b.BodyType != CelestialBodyType.Asteroid).ToList();
                if (planets.Count > 0)
                {
                    _selectedIndex = (_selectedIndex + 1) % planets.Count;
                    _selectedBody = planets[_selectedIndex];

                    // Center on selected body
                    _mapCenter = new Vector2(_selectedBody.Position.X, _selectedBody.Position.Z);
                }
            }

            // Mouse hover detection
            UpdateMouseHover();

            // Left-click to select, double-click to set target
            if (InputManager.IsLeftMousePressed() && _hoveredBody != null)
            {
                // Click times are read from Time.TotalTime and compared against DoubleClickTime.
                float currentTime = Time.TotalTime;

                // Check for double-click (same body within time window)
                if (_lastClickedBody == _hoveredBody && (currentTime - _lastClickTime) < DoubleClickTime)
                {
                    // Double-click: set navigation target and exit map
                    SetNavigationTarget(_hoveredBody);
                    // SetNavigationTarget has already switched states, so the rest of this frame's
                    // input is ignored.
                    return;
                }

                // Single click: just select
                _selectedBody = _hoveredBody;
                // Stored so the next click can be tested against this one for a double-click.
                _lastClickedBody = _hoveredBody;
                _lastClickTime = currentTime;
            }

            // Enter key to set navigation target
            if (InputManager.IsKeyPressed(Keys.Enter) && _selectedBody != null)
            {
                // Targets whatever is selected, whether it came from a click, Tab, H or the
                // default star.
                SetNavigationTarget(_selectedBody);
            }

            // Right-click to navigate to body
            if (InputManager.IsRightMousePressed() && _hoveredBody != null)
            {
                // Right-click targets the hovered body directly without selecting it first.
                SetNavigationTarget(_hoveredBody);
            }
        }

        /// <summary>
        /// Finds the body whose projected center is nearest the cursor while inside both its own
        /// pick radius and the closest distance so far, leaving _hoveredBody null when none
        /// qualifies.
        /// </summary>
        private void UpdateMouseHover()
        {
            Vector2 mousePos = InputManager.MousePosition.ToVector2();
            _hoveredBody = null;

            float closestDist = 15f; // Max pick distance in pixels

            foreach (var body in _allBodies)
            {
                Vector2 bodyScreenPos = WorldToScreen(new Vector2(body.Position.X, body.Position.Z));
                float dist = Vector2.Distance(mousePos, bodyScreenPos);

                float pickSize = 15f;
                if (body.BodyType == CelestialBodyType.Star) pickSize = 30f;
                else if (body.BodyType == CelestialBodyType.Planet || body.BodyType == CelestialBodyType.GasGiant) pickSize = 20f;

                // Both tests are strict, so on an exact tie the body earlier in _allBodies is
                // kept.
                if (dist < pickSize && dist < closestDist)
                {
                    closestDist = dist;
                    _hoveredBody = body;
                }
            }
        }

        /// <summary>
        /// Hands the target to the flight mode instance, then hides the cursor and switches; if the
        /// state manager returns no instance the target is dropped but the switch still happens.
        /// </summary>
        private void SetNavigationTarget(CelestialBody target)
        {
            // Set target in flight mode
            var flightMode = _game.StateManager.GetState<FlightModeState>();
            // The target is passed before the switch so it is in place when flight mode becomes
            // active.
            flightMode?.SetNavigationTarget(target);

            InputManager.ReleaseMouse();
            _game.IsMouseVisible = false;
            _game.StateManager.SwitchTo<FlightModeState>();
        }

        /// <summary>
        /// Called when Escape is pressed - close the map and return to flight mode.
        /// </summary>
        public bool HandleEscape()
        {
            InputManager.ReleaseMouse();
            _game.IsMouseVisible = false;
            _game.StateManager.SwitchTo<FlightModeState>();
            // Leaves the map exactly as M does and reports the key as handled.
            return true;
        }

        public void Draw(GameTime gameTime)
        {
            // Only clears the screen; all map content is drawn as 2D sprites in DrawUI.
            _graphicsDevice.Clear(BackgroundColor);
        }

        public void DrawUI(SpriteBatch spriteBatch)
        {
            // Deferred sorting draws in call order, so the map sits beneath the panels drawn after
            // it; PointClamp keeps the stretched pixel and bitmap font unfiltered.
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);

            DrawSystemMap();
            DrawInfoPanel();
            DrawControls();
            DrawLegend();

            _spriteBatch.End();
        }

        /// <summary>
        /// Layers are drawn from back to front: grid, orbits, player markers, bodies, wormholes,
        /// then text, so body squares cover any marker they overlap.
        /// </summary>
        private void DrawSystemMap()
        {
            int screenWidth = _graphicsDevice.Viewport.Width;
            int screenHeight = _graphicsDevice.Viewport.Height;

            // Draw grid
            DrawGrid();

            // Draw orbits
            if (_showOrbits)
            {
                DrawOrbits();
            }

            // Draw player position
            DrawPlayerMarker();

            // Draw remote players in multiplayer
            DrawRemotePlayers();

            // Draw bodies
            foreach (var body in _allBodies)
            {
                DrawBody(body);
            }

            // Draw wormholes in this system
            DrawWormholes();

            // Draw system name
            string systemName = _game.SolarSystem?.Name ?? "Unknown System";
            // Integer division of the width and a fixed 80-pixel shift place the title roughly in
            // the middle of the top edge.
            _font!.DrawTextWithShadow(_spriteBatch, $"SYSTEM MAP: {systemName}", new Vector2(screenWidth / 2 - 80, 10),
                Color.White, Color.Black);

            // Draw stats
            int planetCount = _allBodies.Count(b => b.BodyType == CelestialBodyType.Planet || b.BodyType == CelestialBodyType.GasGiant || b.BodyType == CelestialBodyType.IceGiant);
            int moonCount = _allBodies.Count(b => b.BodyType == CelestialBodyType.Moon);
            int asteroidCount = _allBodies.Count(b => b.BodyType == CelestialBodyType.Asteroid);
            int stationCount = _allBodies.Count(b => b.BodyType == CelestialBodyType.Station);
            // Wormholes are counted from the solar system itself, not from the body list.
            int wormholeCount = _game.SolarSystem?.Wormholes.Count ?? 0;
            string stats = $"Planets: {planetCount} | Moons: {moonCount} | Asteroids: {asteroidCount} | Stations: {stationCount}";
            // The wormhole field is appended only when the system has at least one.
            if (wormholeCount > 0) stats += $" | Wormholes: {wormholeCount}";
            _font.DrawTextWithShadow(_spriteBatch, stats, new Vector2(10, screenHeight - 20),
                Color.Gray, Color.Black);
        }

        /// <summary>
        /// Draws world-fixed grid lines over the visible area plus a cross at the star, picking a
        /// coarser or finer spacing to suit the zoom.
        /// </summary>
        private void DrawGrid()
        {
            int screenWidth = _graphicsDevice.Viewport.Width;
            int screenHeight = _graphicsDevice.Viewport.Height;

            // Grid in AU-like units
            float gridSpacing = 100f; // World units between grid lines

            // Adjust grid spacing based on zoom
            if (_mapZoom > 2f) gridSpacing = 50f;
            if (_mapZoom > 5f) gridSpacing = 20f;
            if (_mapZoom > 10f) gridSpacing = 10f;
            if (_mapZoom < 0.5f) gridSpacing = 200f;
            if (_mapZoom < 0.2f) gridSpacing = 500f;

            // Calculate visible grid range
            float viewWidth = screenWidth / (_mapZoom * BaseScale);
            float viewHeight = screenHeight / (_mapZoom * BaseScale);
            // Snapping outward to a multiple of the spacing from the star keeps grid lines fixed in
            // world space while panning.
            Vector2 star = StarMapPosition;
            // Worked example: star at 0, center 130, view width 400 and spacing 100 give Floor(-70
            // / 100) = -1, so the first line is at -100, and Ceiling(330 / 100) = 4, so the last
            // is at 400.
            float gridMinX = star.X + MathF.Floor((_mapCenter.X - star.X - viewWidth / 2) / gridSpacing) * gridSpacing;
            float gridMaxX = star.X + MathF.Ceiling((_mapCenter.X - star.X + viewWidth / 2) / gridSpacing) * gridSpacing;
            float gridMinY = star.Y + MathF.Floor((_mapCenter.Y - star.Y - viewHeight / 2) / gridSpacing) * gridSpacing;
            float gridMaxY = star.Y + MathF.Ceiling((_mapCenter.Y - star.Y + viewHeight / 2) / gridSpacing) * gridSpacing;

            // Limit line count, never spacing lines closer than the grid spacing
            float actualGridSpacingX = (gridMaxX - gridMinX) / 50; // Target ~50 lines
            float actualGridSpacingY = (gridMaxY - gridMinY) / 50;
            if (actualGridSpacingX < gridSpacing) actualGridSpacingX = gridSpacing;
            if (actualGridSpacingY < gridSpacing) actualGridSpacingY = gridSpacing;

            // Draw vertical lines
            float x = gridMinX;
            // The bound is inclusive, so the line at gridMaxX is drawn as well.
            while (x <= gridMaxX)
            {
                Vector2 screenStart = WorldToScreen(new Vector2(x, gridMinY));
                Vector2 screenEnd = WorldToScreen(new Vector2(x, gridMaxY));

                // The bounds are snapped outward past the screen edges, so a line is drawn when
                // its X lies on screen.
                if (screenStart.X >= 0 && screenStart.X <= screenWidth)
                {
                    DrawLine(screenStart, screenEnd, GridColor, 1);
                }

                x += actualGridSpacingX;
            }

            // Draw horizontal lines
            float y = gridMinY;
            while (y <= gridMaxY)
            {
                Vector2 screenStart = WorldToScreen(new Vector2(gridMinX, y));
                Vector2 screenEnd = WorldToScreen(new Vector2(gridMaxX, y));

                // Horizontal lines are kept only when their screen Y falls inside the viewport,
                // matching the vertical pass.
                if (screenStart.Y >= 0 && screenStart.Y <= screenHeight)
                {
                    DrawLine(screenStart, screenEnd, GridColor, 1);
                }

                y += actualGridSpacingY;
            }

            // Draw center cross
            var origin = WorldToScreen(StarMapPosition);
            // The cross marks the star, where the view is centered by H and on entering the map.
            if (IsOnScreen(origin))
            {
                // The arms are a fixed 20 pixels each way, so the cross keeps its size at every
                // zoom.
                DrawLine(origin - new Vector2(20, 0), origin + new Vector2(20, 0), new Color(80, 60, 40), 1);
                DrawLine(origin - new Vector2(0, 20), origin + new Vector2(0, 20), new Color(80, 60, 40), 1);
            }
        }

        /// <summary>
        /// Draws one circle per orbiting body around its parent's map position, skipping the star
        /// and all asteroids.
        /// </summary>
        private void DrawOrbits()
        {
            foreach (var body in _allBodies)
            {
                if (body.BodyType == CelestialBodyType.Star || body.BodyType == CelestialBodyType.Asteroid)
                    continue;

                // Get orbital parent position and radius
                Vector2 parentPos = Vector2.Zero;
                // A body with no Parent gets its circle around the map point (0, 0).
                if (body.Parent != null)
                {
                    parentPos = new Vector2(body.Parent.Position.X, body.Parent.Position.Z);
                }

                float orbitalRadius = body.OrbitalRadius;
                // Bodies with zero or negative orbital radius have no circle to draw.
                if (orbitalRadius <= 0) continue;

                // Color based on whether it's highlighted
                Color orbitColor = OrbitColor;
                // The selected body's orbit gets a brighter, more opaque color so it stands out.
                if (body == _selectedBody)
                    orbitColor = new Color(100, 150, 200, 100);

                DrawOrbitCircle(parentPos, orbitalRadius, orbitColor);
            }
        }

        /// <summary>
        /// Approximates the circle with 64 chords in world space and projects each vertex, so it
        /// scales and pans with the map.
        /// </summary>
        private void DrawOrbitCircle(Vector2 center, float radius, Color color)
        {
            int segments = 64;
            float angleStep = MathHelper.TwoPi / segments;

            Vector2? prevPoint = null;

            // Running i up to segments makes the last point land on angle 2π, which closes the
            // loop on the first point.
            for (int i = 0; i <= segments; i++)
            {
                float angle = i * angleStep;
                Vector2 worldPoint = center + new Vector2(
                    MathF.Cos(angle) * radius,
                    MathF.Sin(angle) * radius
                );
                Vector2 screenPoint = WorldToScreen(worldPoint);

                if (prevPoint.HasValue)
                {
                    // A chord is drawn only when at least one of its endpoints lies on screen.
                    if (IsOnScreen(prevPoint.Value) || IsOnScreen(screenPoint))
                    {
                        DrawLine(prevPoint.Value, screenPoint, color, 1);
                    }
                }

                prevPoint = screenPoint;
            }
        }

        /// <summary>
        /// Marks the local ship with an upward triangle at its X/Z position; the triangle does not
        /// turn with the ship.
        /// </summary>
        private void DrawPlayerMarker()
        {
            var playerPos = _game.PlayerShip?.Position ?? Vector3.Zero;
            Vector2 screenPos = WorldToScreen(new Vector2(playerPos.X, playerPos.Z));

            // Uses no margin, so the marker vanishes as soon as its center leaves the screen.
            if (!IsOnScreen(screenPos)) return;

            // Draw player triangle (pointing up)
            int size = 8;
            // The 0.7 factor pulls the base corners in so the triangle is narrower than it is
            // tall.
            Vector2[] triangle = new[]
            {
                screenPos + new Vector2(0, -size),
                screenPos + new Vector2(-size * 0.7f, size * 0.7f),
                screenPos + new Vector2(size * 0.7f, size * 0.7f)
            };

            DrawLine(triangle[0], triangle[1], PlayerColor, 2);
            DrawLine(triangle[1], triangle[2], PlayerColor, 2);
            DrawLine(triangle[2], triangle[0], PlayerColor, 2);

            // Label
            if (_showLabels)
            {
                _font!.DrawText(_spriteBatch, "YOU", screenPos + new Vector2(10, -6), PlayerColor);
            }
        }

        /// <summary>
        /// Draw other players in multiplayer as diamond markers.
        /// </summary>
        private void DrawRemotePlayers()
        {
            var networkManager = _game.NetworkManager;
            // Only multiplayer sessions have remote players to draw.
            if (networkManager == null || !networkManager.IsMultiplayer) return;

            // Falls back to seed 0 when there is no galaxy or active star.
            int currentSystemSeed = _game.Galaxy?.ActiveStar?.Seed ?? 0;

            foreach (var player in networkManager.Players.Values)
            {
                // The local player is already drawn by DrawPlayerMarker.
                if (player.IsLocal) continue;
                if (!player.IsInSameSystem(currentSystemSeed)) continue;

                // Players send system positions; the map draws local ones.
                var localPos = WorldOrigin.WorldToLocal(new DVector3(player.Position)).ToVector3();
                Vector2 screenPos = WorldToScreen(new Vector2(localPos.X, localPos.Z));
                // The 50-pixel margin keeps markers whose shape or label still reaches into view.
                if (!IsOnScreen(screenPos, 50f)) continue;

                int size = 7;
                // Use orange color for warping players
                Color color = player.IsWarping ? Color.Orange : RemotePlayerColor;

                // Draw diamond shape for remote players (distinct from triangle for local player)
                Vector2 top = screenPos + new Vector2(0, -size);
                Vector2 right = screenPos + new Vector2(size, 0);
                Vector2 bottom = screenPos + new Vector2(0, size);
                Vector2 left = screenPos + new Vector2(-size, 0);

                DrawLine(top, right, color, 2);
                DrawLine(right, bottom, color, 2);
                DrawLine(bottom, left, color, 2);
                DrawLine(left, top, color, 2);

                // Draw name label
                if (_showLabels)
                {
                    _font!.DrawText(_spriteBatch, player.Name, screenPos + new Vector2(10, -6), color);

                    // Show warping indicator
                    if (player.IsWarping)
                    {
                        _font!.DrawText(_spriteBatch, "WARPING", screenPos + new Vector2(10, 6),
                            Color.Orange * 0.8f);
                    }
                }
            }
        }

        /// <summary>
        /// Draws one body as a tinted square sized and colored by its type, with selection and
        /// hover highlights, a star glow and a label.
        /// </summary>
        private void DrawBody(CelestialBody body)
        {
            Vector2 worldPos = new Vector2(body.Position.X, body.Position.Z);
            Vector2 screenPos = WorldToScreen(worldPos);

            // The 50-pixel margin lets bodies just off screen still draw the parts that reach into
            // view.
            if (!IsOnScreen(screenPos, 50f)) return;

            // Determine size and color based on body type
            float displaySize = 4f;
            Color displayColor = body.PrimaryColor;

            switch (body.BodyType)
            {
                case CelestialBodyType.Star:
                    displaySize = 20f;
                    // A transparent glow color falls back to yellow for the star's main fill.
                    displayColor = body.GlowColor != Color.Transparent ? body.GlowColor : Color.Yellow;
                    break;
                case CelestialBodyType.Planet:
                    displaySize = 10f;
                    break;
                case CelestialBodyType.GasGiant:
                case CelestialBodyType.IceGiant:
                    displaySize = 14f;
                    break;
                case CelestialBodyType.Moon:
                    displaySize = 6f;
                    break;
                case CelestialBodyType.DwarfPlanet:
                    displaySize = 5f;
                    break;
                case CelestialBodyType.Asteroid:
                    displaySize = 4f;
                    // Asteroids start gray and, when they hold a resource, move 60 percent of the
                    // way toward that resource's color.
                    displayColor = new Color(120, 115, 110);
                    // Use resource color for asteroids with resources
                    if (body.ResourceContent.HasValue)
                    {
                        var resColor = ResourceProperties.GetColor(body.ResourceContent.Value);
                        displayColor = Color.Lerp(displayColor, resColor, 0.6f);
                    }
                    break;
                case CelestialBodyType.Station:
                    displaySize = 4f;
                    displayColor = Color.Cyan;
                    break;
            }

            // Highlight if selected or hovered
            if (body == _selectedBody)
            {
                displayColor = Color.Lerp(displayColor, SelectedColor, 0.5f);
                displaySize *= 1.3f;
            }
            else if (body == _hoveredBody)
            {
                displayColor = Color.Lerp(displayColor, HoveredColor, 0.4f);
                displaySize *= 1.2f;
            }

            // Draw body
            DrawFilledCircle(screenPos, (int)Math.Max(displaySize, 1), displayColor);

            // Draw selection ring
            if (body == _selectedBody)
            {
                // The ring sits 5 pixels outside the body's enlarged size.
                DrawCircle(screenPos, (int)(displaySize + 5), SelectedColor, 2);
            }

            // Draw glow for stars
            if (body.BodyType == CelestialBodyType.Star)
            {
                // Three layers at +24, +16 and +8 pixels with alpha 16, 25 and 50 are drawn after
                // the body, so they overlay it translucently, faintest and largest first.
                for (int i = 3; i > 0; i--)
                {
                    float glowSize = displaySize + i * 8;
                    Color glowColor = new Color(body.GlowColor.R, body.GlowColor.G, body.GlowColor.B,
                        (byte)(50 / i));
                    DrawFilledCircle(screenPos, (int)glowSize, glowColor);
                }
            }

            // Draw label
            bool showThisLabel = _showLabels && body.BodyType != CelestialBodyType.Asteroid;
            if (body == _selectedBody || body == _hoveredBody)
                showThisLabel = true;

            if (showThisLabel)
            {
                string label = body.Name;
                // For asteroids, show resource type
                if (body.BodyType == CelestialBodyType.Asteroid && body.ResourceContent.HasValue)
                {
                    label += $" ({ResourceProperties.GetName(body.ResourceContent.Value)})";
                }
                _font!.DrawText(_spriteBatch, label, screenPos + new Vector2(displaySize + 5, -6), displayColor);
            }
        }

        /// <summary>
        /// Draws each wormhole in the system as a pulsing, animated marker with orbiting dots, glow
        /// rings, a dark core and a label.
        /// </summary>
        private void DrawWormholes()
        {
            if (_game.SolarSystem == null) return;

            foreach (var wormhole in _game.SolarSystem.Wormholes)
            {
                Vector2 worldPos = new Vector2(wormhole.Position.X, wormhole.Position.Z);
                Vector2 screenPos = WorldToScreen(worldPos);

                if (!IsOnScreen(screenPos, 50f)) continue;

                // Animated wormhole marker - purple/violet swirl
                float pulse = (MathF.Sin(Time.TotalTime * 2f) + 1f) * 0.5f;
                float baseSize = 12f;
                float displaySize = baseSize + pulse * 4f;

                // Draw swirl effect with orbiting dots
                for (int i = 0; i < 3; i++)
                {
                    // Three dots start 120 degrees apart and turn at rates 1, 1.3 and 1.6 times
                    // Time.TotalTime, so they drift apart over time.
                    float angle = Time.TotalTime * (1f + i * 0.3f) + i * MathHelper.TwoPi / 3f;
                    float swirlRadius = displaySize * 0.6f;
                    Vector2 swirlOffset = new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * swirlRadius;
                    Color swirlColor = Color.Lerp(wormhole.PrimaryColor, wormhole.SecondaryColor, i / 3f);
                    // Multiplying a Color by a float scales all four channels, alpha included, so
                    // the dots brighten and fade with the pulse.
                    swirlColor *= 0.5f + pulse * 0.3f;
                    DrawFilledCircle(screenPos + swirlOffset, 3, swirlColor);
                }

                // Draw main wormhole circle
                Color coreColor = Color.Lerp(WormholeColor, wormhole.PrimaryColor, 0.5f);
                DrawFilledCircle(screenPos, (int)displaySize, coreColor * (0.6f + pulse * 0.2f));

                // Draw wormhole glow rings
                for (int i = 2; i > 0; i--)
                {
                    // The outer ring (i = 2) sits 12 pixels out at factor 0.15, and the inner ring
                    // 6 pixels out at factor 0.3.
                    float ringSize = displaySize + i * 6 + pulse * 2f;
                    Color ringColor = WormholeColor * (0.3f / i);
                    DrawCircle(screenPos, (int)ringSize, ringColor, 2);
                }

                // Draw inner core
                DrawFilledCircle(screenPos, (int)(displaySize * 0.4f), new Color(20, 10, 40));

                // Draw label
                if (_showLabels)
                {
                    string label = wormhole.Name;
                    _font!.DrawText(_spriteBatch, label, screenPos + new Vector2(displaySize + 8, -6), WormholeColor);
                }
            }
        }

        /// <summary>
        /// Draws a fixed-size panel for the selected body at the top right, stacking lines downward
        /// and skipping fields the body lacks.
        /// </summary>
        private void DrawInfoPanel()
        {
            if (_selectedBody == null) return;

            int panelWidth = 290;
            int panelHeight = 220;
            int panelX = _graphicsDevice.Viewport.Width - panelWidth - 10;
            int panelY = 40;

            DrawRect(panelX, panelY, panelWidth, panelHeight, new Color(10, 15, 30, 230));
            DrawRectOutline(panelX, panelY, panelWidth, panelHeight, new Color(60, 80, 120));

            int lineHeight = 18;
            int y = panelY + 10;

            // Name
            _font!.DrawText(_spriteBatch, _selectedBody.Name, new Vector2(panelX + 10, y), _selectedBody.PrimaryColor);
            y += lineHeight + 5;

            // Type
            _font.DrawText(_spriteBatch, $"Type: {_selectedBody.BodyType}", new Vector2(panelX + 10, y), Color.LightGray);
            y += lineHeight;

            // Radius
            float radiusKm = _selectedBody.Radius / WorldConstants.MetersToWorld(1000f);
            _font.DrawText(_spriteBatch, $"Radius: {radiusKm:N0} km", new Vector2(panelX + 10, y), Color.LightGray);
            y += lineHeight;

            // Orbital distance
            if (_selectedBody.OrbitalRadius > 0)
            {
                float orbitKm = _selectedBody.OrbitalRadius / WorldConstants.MetersToWorld(1000f);
                // Orbits beyond one million km switch to millions; 149,600,000 km reads as 149.60
                // million km.
                string orbitStr = orbitKm > 1000000 ? $"{orbitKm / 1000000:F2} million km" : $"{orbitKm:N0} km";
                _font.DrawText(_spriteBatch, $"Orbit: {orbitStr}", new Vector2(panelX + 10, y), Color.LightGray);
                y += lineHeight;
            }

            // Parent
            if (_selectedBody.Parent != null)
            {
                _font.DrawText(_spriteBatch, $"Orbits: {_selectedBody.Parent.Name}", new Vector2(panelX + 10, y), Color.LightGray);
                y += lineHeight;
            }

            // Resources
            if (_selectedBody.ResourceContent.HasValue)
            {
                var resType = _selectedBody.ResourceContent.Value;
                var resName = ResourceProperties.GetName(resType);
                var resColor = ResourceProperties.GetColor(resType);
                _font.DrawText(_spriteBatch, $"Resource: {resName}", new Vector2(panelX + 10, y), resColor);
                y += lineHeight;
                _font.DrawText(_spriteBatch, $"Amount: {_selectedBody.ResourceAmount:N0}", new Vector2(panelX + 10, y), Color.LightGray);
                y += lineHeight;
            }

            // Distance from player
            var playerPos = _game.PlayerShip?.Position ?? Vector3.Zero;
            // This is a full 3D distance, Y included, unlike the flat X/Z map.
            float distFromPlayer = Vector3.Distance(_selectedBody.Position, playerPos);
            string distStr = FormatDistance(distFromPlayer);
            _font.DrawText(_spriteBatch, $"Distance: {distStr}", new Vector2(panelX + 10, y), Color.Cyan);
            y += lineHeight;

            // Landable
            if (_selectedBody.CanLand)
            {
                _font.DrawText(_spriteBatch, "LANDABLE", new Vector2(panelX + 10, y), Color.LimeGreen);
                y += lineHeight;
            }

            // Description
            if (!string.IsNullOrEmpty(_selectedBody.Description))
            {
                y += 5;
                _font.DrawText(_spriteBatch, _selectedBody.Description, new Vector2(panelX + 10, y), Color.Gray);
            }
        }

        /// <summary>
        /// Converts world units to metres, then picks a unit by size: below 1000 m in metres, below
        /// 1e9 m in km, below 1e12 m in millions of km, else billions; 5e9 m reads 5.00 million km.
        /// </summary>
        private string FormatDistance(float worldUnits)
        {
            float meters = worldUnits / WorldConstants.MetersToWorld(1f);

            if (meters < 1000) return $"{meters:N0} m";
            if (meters < 1000000000) return $"{meters / 1000:N1} km";
            if (meters < 1000000000000) return $"{meters / 1000000000:N2} million km";
            return $"{meters / 1000000000000:N2} billion km";
        }

        /// <summary>
        /// Draws a fixed 210 by 210 panel of key hints at the top left; the targeting entries are
        /// cyan to set them apart.
        /// </summary>
        private void DrawControls()
        {
            int y = 40;
            int x = 10;
            int lineHeight = 16;

            DrawRect(x, y, 210, 210, new Color(10, 15, 30, 200));
            y += 10;

            _font!.DrawText(_spriteBatch, "Controls:", new Vector2(x + 5, y), Color.White);
            y += lineHeight + 5;

            _font.DrawText(_spriteBatch, "WASD/Arrows - Pan", new Vector2(x + 5, y), Color.Gray);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "Scroll - Zoom", new Vector2(x + 5, y), Color.Gray);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "Tab - Cycle bodies", new Vector2(x + 5, y), Color.Gray);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "LMB - Select", new Vector2(x + 5, y), Color.Gray);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "Double-LMB - Set target", new Vector2(x + 5, y), Color.Cyan);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "RMB - Quick target", new Vector2(x + 5, y), Color.Cyan);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "Enter - Navigate to", new Vector2(x + 5, y), Color.Cyan);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "H - Center on star", new Vector2(x + 5, y), Color.Gray);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "P - Center on player", new Vector2(x + 5, y), Color.Gray);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "T - Toggle asteroids", new Vector2(x + 5, y), Color.Gray);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "O - Toggle orbits", new Vector2(x + 5, y), Color.Gray);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "M/Esc - Close map", new Vector2(x + 5, y), Color.Gray);
        }

        /// <summary>
        /// Draws a fixed legend at the right edge; starting at y 270 places it below the info
        /// panel, which ends at y 260.
        /// </summary>
        private void DrawLegend()
        {
            int screenWidth = _graphicsDevice.Viewport.Width;
            int x = screenWidth - 150;
            int y = 270;
            int lineHeight = 18;

            DrawRect(x, y, 140, 170, new Color(10, 15, 30, 200));
            y += 10;

            _font!.DrawText(_spriteBatch, "Legend:", new Vector2(x + 5, y), Color.White);
            y += lineHeight + 5;

            // Star
            DrawFilledCircle(new Vector2(x + 15, y + 4), 4, Color.Yellow);
            _font.DrawText(_spriteBatch, "Star", new Vector2(x + 25, y), Color.Gray);
            y += lineHeight;

            // Planet
            DrawFilledCircle(new Vector2(x + 15, y + 4), 4, Color.SandyBrown);
            _font.DrawText(_spriteBatch, "Planet", new Vector2(x + 25, y), Color.Gray);
            y += lineHeight;

            // Moon
            DrawFilledCircle(new Vector2(x + 15, y + 4), 3, Color.LightGray);
            _font.DrawText(_spriteBatch, "Moon", new Vector2(x + 25, y), Color.Gray);
            y += lineHeight;

            // Asteroid
            DrawFilledCircle(new Vector2(x + 15, y + 4), 2, Color.DarkGray);
            _font.DrawText(_spriteBatch, "Asteroid", new Vector2(x + 25, y), Color.Gray);
            y += lineHeight;

            // Wormhole
            DrawFilledCircle(new Vector2(x + 15, y + 4), 5, WormholeColor);
            DrawCircle(new Vector2(x + 15, y + 4), 7, WormholeColor * 0.5f, 1);
            _font.DrawText(_spriteBatch, "Wormhole", new Vector2(x + 25, y), Color.Gray);
            y += lineHeight;

            // Player (local)
            DrawLine(new Vector2(x + 15, y), new Vector2(x + 10, y + 8), PlayerColor, 2);
            DrawLine(new Vector2(x + 10, y + 8), new Vector2(x + 20, y + 8), PlayerColor, 2);
            DrawLine(new Vector2(x + 20, y + 8), new Vector2(x + 15, y), PlayerColor, 2);
            _font.DrawText(_spriteBatch, "You", new Vector2(x + 25, y), Color.Gray);
            y += lineHeight;

            // Remote player (multiplayer)
            int diamondSize = 4;
            DrawLine(new Vector2(x + 15, y + 4 - diamondSize), new Vector2(x + 15 + diamondSize, y + 4), RemotePlayerColor, 2);
            DrawLine(new Vector2(x + 15 + diamondSize, y + 4), new Vector2(x + 15, y + 4 + diamondSize), RemotePlayerColor, 2);
            DrawLine(new Vector2(x + 15, y + 4 + diamondSize), new Vector2(x + 15 - diamondSize, y + 4), RemotePlayerColor, 2);
            DrawLine(new Vector2(x + 15 - diamondSize, y + 4), new Vector2(x + 15, y + 4 - diamondSize), RemotePlayerColor, 2);
            _font.DrawText(_spriteBatch, "Other", new Vector2(x + 25, y), Color.Gray);
        }

        #region Coordinate Helpers

        /// <summary>
        /// Screen = screen center + (world - _mapCenter) * _mapZoom * BaseScale; on a 1280x720 view
        /// at zoom 0.3 centered on (0, 0), world (1000, -500) maps to (940, 210).
        /// </summary>
        private Vector2 WorldToScreen(Vector2 worldPos)
        {
            int screenWidth = _graphicsDevice.Viewport.Width;
            int screenHeight = _graphicsDevice.Viewport.Height;

            Vector2 screenCenter = new Vector2(screenWidth / 2f, screenHeight / 2f);
            // Scale by BaseScale to convert world units to screen pixels
            Vector2 offset = (worldPos - _mapCenter) * _mapZoom * BaseScale;
            return screenCenter + new Vector2(offset.X, offset.Y);
        }

        /// <summary>
        /// The exact inverse of WorldToScreen for the same center and zoom, which the
        /// cursor-anchored zoom relies on.
        /// </summary>
        private Vector2 ScreenToWorld(Vector2 screenPos)
        {
            int screenWidth = _graphicsDevice.Viewport.Width;
            int screenHeight = _graphicsDevice.Viewport.Height;

            Vector2 screenCenter = new Vector2(screenWidth / 2f, screenHeight / 2f);
            // Divide by BaseScale to convert screen pixels to world units
            Vector2 offset = (screenPos - screenCenter) / (_mapZoom * BaseScale);
            return _mapCenter + new Vector2(offset.X, offset.Y);
        }

        /// <summary>
        /// The margin widens the bounds on every side, and the checks are inclusive at the edges.
        /// </summary>
        private bool IsOnScreen(Vector2 screenPos, float margin = 0f)
        {
            int screenWidth = _graphicsDevice.Viewport.Width;
            int screenHeight = _graphicsDevice.Viewport.Height;
            return screenPos.X >= -margin && screenPos.X <= screenWidth + margin &&
                   screenPos.Y >= -margin && screenPos.Y <= screenHeight + margin;
        }

        #endregion

        #region Rendering Helpers

        /// <summary>
        /// Stretches the pixel into a rectangle as long as the segment and thickness tall, rotated
        /// about its top-left at start, so thickness grows to one side of the line; start and
        /// length are truncated to whole pixels.
        /// </summary>
        private void DrawLine(Vector2 start, Vector2 end, Color color, int thickness)
        {
            Vector2 edge = end - start;
            float angle = MathF.Atan2(edge.Y, edge.X);

            _spriteBatch.Draw(_pixelTexture!,
                new Rectangle((int)start.X, (int)start.Y, (int)edge.Length(), thickness),
                null, color, angle, Vector2.Zero, SpriteEffects.None, 0);
        }

        private void DrawRect(int x, int y, int w, int h, Color color)
        {
            _spriteBatch.Draw(_pixelTexture!, new Rectangle(x, y, w, h), color);
        }

        /// <summary>
        /// Four one-pixel strips along the top, bottom, left and right edges.
        /// </summary>
        private void DrawRectOutline(int x, int y, int w, int h, Color color)
        {
            DrawRect(x, y, w, 1, color);
            DrawRect(x, y + h - 1, w, 1, color);
            DrawRect(x, y, 1, h, color);
            DrawRect(x + w - 1, y, 1, h, color);
        }

        /// <summary>
        /// Fills an axis-aligned square with sides of 2 * radius centered on the point, not a round
        /// shape.
        /// </summary>
        private void DrawFilledCircle(Vector2 center, int radius, Color color)
        {
            _spriteBatch.Draw(_pixelTexture!,
                new Rectangle((int)(center.X - radius), (int)(center.Y - radius), radius * 2, radius * 2),
                color);
        }

        /// <summary>
        /// Outlines a circle with 32 chords starting at angle 0, carrying each end point forward as
        /// the start of the next chord.
        /// </summary>
        private void DrawCircle(Vector2 center, int radius, Color color, int thickness)
        {
            int segments = 32;
            float angleStep = MathHelper.TwoPi / segments;

            Vector2 firstPoint = center + new Vector2(radius, 0);

            for (int i = 1; i <= segments; i++)
            {
                float angle = i * angleStep;
                Vector2 point = center + new Vector2(
                    MathF.Cos(angle) * radius,
                    MathF.Sin(angle) * radius
                );
                DrawLine(firstPoint, point, color, thickness);
                firstPoint = point;
            }
        }

        #endregion
    }
}
