/*
 * Runs an interactive 3D galaxy map as one game state. Enter builds the world if needed, creates
 * the 1x1 white texture and the font, and places the camera 18 units on -Z from the current or
 * home galaxy. Update turns keys, mouse and wheel into camera yaw, pitch, position and zoom,
 * rebuilds the visible-galaxy list, and handles selection and hyperwarp targeting; leaving goes to
 * FlightModeState. DrawUI sends each galaxy through ToCameraSpace and UniverseToScreen and draws
 * every shape with the stretched white texture. Enter must run before DrawUI, and Exit disposes
 * what Enter created.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using System;
using System.Collections.Generic;
using System.Linq;

namespace StarmadeRemake.GameStates;

public class UniverseMapState : IGameState
{
    /// <summary>
    /// Source of the universe, state manager and cursor visibility; every method reads
    /// _game.Universe, so most of them return early while it is null.
    /// </summary>
    private readonly Game1 _game;
    /// <summary>
    /// This state's own batch; DrawUI draws with it and ignores the batch passed in.
    /// </summary>
    private readonly SpriteBatch _spriteBatch;
    private readonly GraphicsDevice _graphicsDevice;

    /// <summary>
    /// 1x1 white pixel tinted and stretched for every line, rectangle and circle; it is created in
    /// Enter and disposed in Exit.
    /// </summary>
    private Texture2D _pixelTexture;
    private BitmapFont _font;

    /// <summary>
    /// Camera position in the same units as GalaxyData.UniversePosition, which the labels call Mpc.
    /// </summary>
    private Vector3 _mapCameraPos;
    /// <summary>
    /// Yaw in radians; horizontal mouse movement lowers it.
    /// </summary>
    private float _mapYaw;
    /// <summary>
    /// Pitch in radians, kept inside the clamp range in Update.
    /// </summary>
    private float _mapPitch = -0.3f;
    /// <summary>
    /// Magnification in [MinZoom, MaxZoom]: it divides the visible range and the pan speed and
    /// multiplies projected screen offsets.
    /// </summary>
    private float _mapZoom = 1f;

    /// <summary>
    /// Galaxy shown in the info panel; it stays in _visibleGalaxies while within 1.5 times the
    /// visible range.
    /// </summary>
    private World.GalaxyData _selectedGalaxy;
    /// <summary>
    /// Nearest galaxy within 25 pixels of the cursor, recomputed every Update; null when none is
    /// that close.
    /// </summary>
    private World.GalaxyData _hoveredGalaxy;
    /// <summary>
    /// Tab position in _visibleGalaxies; the list is rebuilt without resetting it, so after a
    /// rebuild Tab steps from the old position in the new order.
    /// </summary>
    private int _selectedGalaxyIndex;

    /// <summary>
    /// Visible radius at zoom 1; the range is BaseVisibleRange / _mapZoom, so 300 at zoom 0.2 and
    /// 12 at zoom 5.
    /// </summary>
    private const float BaseVisibleRange = 60f; // Mpc
    private const float MinZoom = 0.2f;
    private const float MaxZoom = 5f;
    /// <summary>
    /// Units per second at zoom 1; divided by zoom, so zoom 2 pans at 15.
    /// </summary>
    private const float PanSpeed = 30f;
    /// <summary>
    /// Scales the wheel step: a delta of 120 gives zoomDelta 0.12 and a factor of 1 + 0.12 * 0.15 =
    /// 1.018.
    /// </summary>
    private const float ZoomSpeed = 0.15f;

    /// <summary>
    /// Up to 200 galaxies nearest the camera, plus the selection, in distance order; drawing,
    /// hovering and Tab all use this list.
    /// </summary>
    private List<World.GalaxyData> _visibleGalaxies = new List<World.GalaxyData>();

    // Galaxy type colors
    private static readonly Dictionary<World.GalaxyType, Color> GalaxyTypeColors = new()
    {
        { World.GalaxyType.Spiral, new Color(150, 180, 255) },
        { World.GalaxyType.BarredSpiral, new Color(180, 170, 220) },
        { World.GalaxyType.Elliptical, new Color(255, 200, 150) },
        { World.GalaxyType.Irregular, new Color(180, 220, 255) },
        { World.GalaxyType.Dwarf, new Color(180, 160, 140) }
    };

    // Map colors
    private static readonly Color BackgroundColor = new Color(2, 2, 8);
    /// <summary>
    /// Alpha 80 keeps grid lines faint behind galaxies.
    /// </summary>
    private static readonly Color GridColor = new Color(20, 25, 40, 80);
    /// <summary>
    /// The colors below are blended into a galaxy's type color by DrawGalaxy; the hyperwarp color
    /// is also used for the dashed route line and the panel text.
    /// </summary>
    private static readonly Color SelectedColor = Color.Cyan;
    private static readonly Color HoveredColor = Color.Yellow;
    private static readonly Color HomeColor = Color.LimeGreen;
    private static readonly Color CurrentColor = Color.White;
    private static readonly Color HyperwarpTargetColor = new Color(255, 100, 50);

    /// <summary>
    /// Only the batch and the device are made here; GPU resources that Exit disposes are created in
    /// Enter.
    /// </summary>
    public UniverseMapState(Game1 game)
    {
        _game = game;
        _spriteBatch = new SpriteBatch(game.GraphicsDevice);
        _graphicsDevice = game.GraphicsDevice;
    }

    public void Enter()
    {
        // Opening the map before the world exists builds it first, so later null checks on
        // Universe usually pass.
        if (_game.Universe == null)
        {
            _game.InitializeGameWorld();
        }

        // The map starts with a free, visible cursor; Update captures it only while the right
        // button is held.
        InputManager.ReleaseMouse();
        _game.IsMouseVisible = true;

        // A new texture on every Enter; Exit disposes it, so each Enter must be paired with an
        // Exit.
        _pixelTexture = new Texture2D(_graphicsDevice, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });

        _font = new BitmapFont(_graphicsDevice, 6, 10);

        // Center map on current galaxy
        if (_game.Universe?.CurrentGalaxyData != null)
        {
            // With yaw 0 and pitch -0.3 the galaxy lies 18 units ahead, at a camera-space depth of
            // 18 * cos(0.3) ≈ 17.2, well past the near depth of 1.
            _mapCameraPos = _game.Universe.CurrentGalaxyData.UniversePosition + new Vector3(0, 0, -18f);
            _selectedGalaxy = _game.Universe.CurrentGalaxyData;
        }
        else if (_game.Universe?.HomeGalaxy != null)
        {
            _mapCameraPos = _game.Universe.HomeGalaxy.UniversePosition + new Vector3(0, 0, -18f);
            _selectedGalaxy = _game.Universe.HomeGalaxy;
        }

        // Builds the list around the new camera position before the first draw.
        UpdateVisibleGalaxies();
    }

    /// <summary>
    /// The fields still point to disposed objects until the next Enter replaces them.
    /// </summary>
    public void Exit()
    {
        _pixelTexture?.Dispose();
        _font?.Dispose();
    }

    /// <summary>
    /// Order matters: U and Enter switch state and return at once, and hover is recomputed before
    /// the left-click check reads it.
    /// </summary>
    public void Update(GameTime gameTime)
    {
        if (_game.Universe == null) return;

        // Uses the shared Time clock rather than gameTime.
        float deltaTime = Time.DeltaTime;

        // Toggle map with U
        if (InputManager.IsKeyPressed(Keys.U))
        {
            // Cursor is hidden again for flight before the switch.
            InputManager.ReleaseMouse();
            _game.IsMouseVisible = false;
            _game.StateManager.SwitchTo<FlightModeState>();
            return;
        }

        // Mouse look with right-click drag
        // Auto-capture when right mouse button is held
        if (InputManager.IsRightMouseDown())
        {
            // Captures only on the first frame the button is down; releasing the button frees the
            // cursor in the branch below.
            if (!InputManager.IsMouseCaptured)
            {
                InputManager.CaptureMouse();
                _game.IsMouseVisible = false;
            }
        }
        else if (InputManager.IsMouseCaptured)
        {
            InputManager.ReleaseMouse();
            _game.IsMouseVisible = true;
        }

        if (InputManager.IsMouseCaptured)
        {
            var delta = InputManager.MouseDelta;
            float sensitivity = 0.003f;
            _mapYaw -= delta.X * sensitivity;
            // Both bounds lie strictly inside ±π/2, so cos(_mapPitch) stays positive and the
            // forward vector below always has a horizontal part.
            _mapPitch = MathHelper.Clamp(_mapPitch - delta.Y * sensitivity, -1.4137167f, 0.7853982f);
        }

        // Pan with WASD, Space/Shift for vertical
        float forward = 0, right = 0, up = 0;
        if (InputManager.IsKeyDown(Keys.W)) forward += 1;
        if (InputManager.IsKeyDown(Keys.S)) forward -= 1;
        if (InputManager.IsKeyDown(Keys.D)) right += 1;
        if (InputManager.IsKeyDown(Keys.A)) right -= 1;
        // Space moves the camera along -upVec. UniverseToScreen turns larger camera-space Y into
        // larger screen Y, which is downward, so this sign makes Space look like rising.
        if (InputManager.IsKeyDown(Keys.Space)) up -= 1;
        if (InputManager.IsKeyDown(Keys.LeftShift)) up += 1;

        if (forward != 0 || right != 0 || up != 0)
        {
            // Yaw 0 and pitch 0 give (0, 0, 1), the +Z direction.
            var forwardVec = new Vector3(
                MathF.Cos(_mapPitch) * MathF.Sin(-_mapYaw),
                MathF.Sin(_mapPitch),
                MathF.Cos(_mapPitch) * MathF.Cos(-_mapYaw)
            );
            forwardVec.Normalize();

            // Never a zero cross product, because the pitch clamp keeps forwardVec off the
            // vertical; at yaw 0 and pitch 0 rightVec is (1, 0, 0) and upVec is (0, 1, 0).
            var rightVec = Vector3.Normalize(Vector3.Cross(Vector3.Up, forwardVec));
            var upVec = Vector3.Normalize(Vector3.Cross(forwardVec, rightVec));

            var moveDir = forwardVec * forward + rightVec * right + upVec * up;
            // Guards Normalize against a zero vector.
            if (moveDir != Vector3.Zero)
            {
                moveDir.Normalize();
                // Dividing by zoom keeps on-screen pan speed roughly constant: zoom 5 moves 6
                // units per second.
                float speed = PanSpeed / _mapZoom;
                _mapCameraPos += moveDir * speed * deltaTime;
                // Visibility is rebuilt on every frame of movement so the 200-nearest set follows
                // the camera.
                UpdateVisibleGalaxies();
            }
        }

        // Zoom with scroll wheel
        int scroll = InputManager.ScrollWheelDelta;
        if (scroll != 0)
        {
            float zoomDelta = scroll * 0.001f;
            // Zoom is multiplicative, so equal wheel steps change it by equal ratios; the clamp
            // stops it at 0.2 and 5.
            _mapZoom = MathHelper.Clamp(_mapZoom * (1f + zoomDelta * ZoomSpeed), MinZoom, MaxZoom);
            UpdateVisibleGalaxies();
        }

        // Tab to cycle through galaxies
        if (InputManager.IsKeyPressed(Keys.Tab) && _visibleGalaxies.Count > 0)
        {
            // Wraps to 0 after the last entry; an index of -1 also becomes 0.
            _selectedGalaxyIndex = (_selectedGalaxyIndex + 1) % _visibleGalaxies.Count;
            _selectedGalaxy = _visibleGalaxies[_selectedGalaxyIndex];
        }

        // H to return to home galaxy
        if (InputManager.IsKeyPressed(Keys.H) && _game.Universe.HomeGalaxy != null)
        {
            // Uses the same -18 Z offset as Enter, so H restores the opening view of home.
            _mapCameraPos = _game.Universe.HomeGalaxy.UniversePosition + new Vector3(0, 0, -18f);
            _selectedGalaxy = _game.Universe.HomeGalaxy;
            UpdateVisibleGalaxies();
        }

        // Enter to set hyperwarp target
        if (InputManager.IsKeyPressed(Keys.Enter) && _selectedGalaxy != null)
        {
            // Enter does nothing on the current galaxy; otherwise it targets and leaves the map,
            // and the return skips the rest of this frame's input.
            if (_selectedGalaxy != _game.Universe.CurrentGalaxyData)
            {
                SetHyperwarpTarget(_selectedGalaxy);
                return;
            }
        }

        // Delete to clear hyperwarp target
        if (InputManager.IsKeyPressed(Keys.Delete) || InputManager.IsKeyPressed(Keys.Back))
        {
            if (_game.Universe.HyperwarpTarget != null)
            {
                _game.Universe.SetHyperwarpTarget(null);
            }
        }

        // Mouse selection
        UpdateMouseSelection();

        // Left-click to select galaxy
        if (InputManager.IsLeftMousePressed() && _hoveredGalaxy != null)
        {
            _selectedGalaxy = _hoveredGalaxy;
            // The hovered galaxy comes from _visibleGalaxies, so IndexOf finds it and Tab
            // continues from the clicked galaxy.
            _selectedGalaxyIndex = _visibleGalaxies.IndexOf(_selectedGalaxy);
        }
    }

    /// <summary>
    /// Escape acts like U: it hides the cursor, returns to flight and reports the key as handled.
    /// </summary>
    public bool HandleEscape()
    {
        InputManager.ReleaseMouse();
        _game.IsMouseVisible = false;
        _game.StateManager.SwitchTo<FlightModeState>();
        return true;
    }

    /// <summary>
    /// Queries galaxies within the zoom-scaled range, sorts them by distance to the camera and
    /// keeps the nearest 200. The selection is added back, last, only while within 1.5 times the
    /// range: at range 60 it stays listed up to 90 away, then drops out.
    /// </summary>
    private void UpdateVisibleGalaxies()
    {
        if (_game.Universe == null) return;

        float visibleRange = BaseVisibleRange / _mapZoom;

        _visibleGalaxies = _game.Universe.GetGalaxiesNear(_mapCameraPos, visibleRange)
            .OrderBy(g => Vector3.Distance(g.UniversePosition, _mapCameraPos))
            .Take(200)
            .ToList();

        // Always include selected galaxy
        if (_selectedGalaxy != null && !_visibleGalaxies.Contains(_selectedGalaxy))
        {
            var dist = Vector3.Distance(_selectedGalaxy.UniversePosition, _mapCameraPos);
            if (dist < visibleRange * 1.5f)
            {
                _visibleGalaxies.Add(_selectedGalaxy);
            }
        }
    }

    /// <summary>
    /// The search radius shrinks to each closer hit, so the galaxy whose projection is nearest the
    /// cursor wins, and only one within 25 pixels counts. Points behind the near depth project to
    /// the far-off sentinel and never match.
    /// </summary>
    private void UpdateMouseSelection()
    {
        var mousePos = InputManager.MousePosition.ToVector2();
        _hoveredGalaxy = null;

        float searchRadius = 25f;

        foreach (var galaxy in _visibleGalaxies)
        {
            var screenPos = UniverseToScreen(galaxy.UniversePosition);
            var dist = Vector2.Distance(mousePos, screenPos);

            if (dist < searchRadius)
            {
                searchRadius = dist;
                _hoveredGalaxy = galaxy;
            }
        }
    }

    /// <summary>
    /// Sets the target in the universe and leaves the map at once.
    /// </summary>
    private void SetHyperwarpTarget(World.GalaxyData target)
    {
        _game.Universe.SetHyperwarpTarget(target);
        InputManager.ReleaseMouse();
        _game.IsMouseVisible = false;
        _game.StateManager.SwitchTo<FlightModeState>();
    }

    /// <summary>
    /// Only clears the screen; the whole map is drawn as 2D sprites in DrawUI.
    /// </summary>
    public void Draw(GameTime gameTime)
    {
        _graphicsDevice.Clear(BackgroundColor);
    }

    public void DrawUI(SpriteBatch spriteBatch)
    {
        // Deferred mode draws in call order, so the info and controls panels cover any galaxies
        // beneath them.
        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);

        DrawUniverseMap();
        DrawGalaxyInfo();
        DrawControls();

        _spriteBatch.End();
    }

    /// <summary>
    /// Draw order gives the stacking: the grid first, then the route lines, then the galaxies on
    /// top.
    /// </summary>
    private void DrawUniverseMap()
    {
        if (_game.Universe == null) return;

        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;

        // Draw grid
        DrawGrid();

        // Draw connections to hyperwarp target
        if (_game.Universe.HyperwarpTarget != null && _game.Universe.CurrentGalaxyData != null)
        {
            // Segments are clipped to the near depth before projection, so a line to a galaxy
            // behind the camera still reaches the screen edge correctly.
            if (TryProjectSegment(_game.Universe.CurrentGalaxyData.UniversePosition, _game.Universe.HyperwarpTarget.UniversePosition, out var currentScreenPos, out var targetScreenPos))
                DrawDashedLine(currentScreenPos, targetScreenPos, HyperwarpTargetColor, 2, 8, 4);
        }

        // Draw connections from current to selected galaxy
        if (_selectedGalaxy != null && _game.Universe.CurrentGalaxyData != null && _selectedGalaxy != _game.Universe.CurrentGalaxyData)
        {
            // Faint, thin preview of the route to the selection; skipped when the selection is the
            // current galaxy.
            if (TryProjectSegment(_game.Universe.CurrentGalaxyData.UniversePosition, _selectedGalaxy.UniversePosition, out var currentScreenPos, out var selectedScreenPos))
                DrawLine(currentScreenPos, selectedScreenPos, new Color(100, 150, 255, 80), 1);
        }

        // Draw galaxies
        foreach (var galaxy in _visibleGalaxies)
        {
            DrawGalaxy(galaxy);
        }

        // Map title
        _font.DrawTextWithShadow(_spriteBatch, "UNIVERSE MAP", new Vector2(screenWidth / 2 - 70, 10), Color.White, Color.Black);

        // Current galaxy info
        if (_game.Universe.CurrentGalaxyData != null)
        {
            var currentInfo = $"Current: {_game.Universe.CurrentGalaxyData.Name}";
            _font.DrawTextWithShadow(_spriteBatch, currentInfo, new Vector2(10, 10), CurrentColor, Color.Black);
        }

        // Zoom and range info
        float visibleRange = BaseVisibleRange / _mapZoom;
        // At zoom 2.5 this reads "Zoom: 2.5x (24 Mpc visible)".
        var zoomInfo = $"Zoom: {_mapZoom:F1}x ({visibleRange:F0} Mpc visible)";
        _font.DrawTextWithShadow(_spriteBatch, zoomInfo, new Vector2(10, screenHeight - 30), Color.Gray, Color.Black);
    }

    /// <summary>
    /// Grid lines lie on the Y = 0 plane over a square of ±visibleRange around the camera's X and
    /// Z.
    /// </summary>
    private void DrawGrid()
    {
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;

        // Grid spacing based on zoom
        float gridSpacing = 10f / _mapZoom;
        // Traced values: zoom 1 gives 10, zoom 0.4 gives 25 and is capped to 20, and zoom 4 gives
        // 2.5 and then 5 / 4 = 1.25.
        if (gridSpacing < 5f) gridSpacing = 5f / _mapZoom;
        if (gridSpacing > 20f) gridSpacing = 20f;

        float visibleRange = BaseVisibleRange / _mapZoom;

        // Snapping to multiples of the spacing keeps lines fixed in the world while the camera
        // pans: camera X 23, range 60 and spacing 10 give startX -40 and endX 90.
        float startX = MathF.Floor((_mapCameraPos.X - visibleRange) / gridSpacing) * gridSpacing;
        float endX = MathF.Ceiling((_mapCameraPos.X + visibleRange) / gridSpacing) * gridSpacing;
        float startZ = MathF.Floor((_mapCameraPos.Z - visibleRange) / gridSpacing) * gridSpacing;
        float endZ = MathF.Ceiling((_mapCameraPos.Z + visibleRange) / gridSpacing) * gridSpacing;

        // X lines (along Z axis)
        for (float x = startX; x <= endX; x += gridSpacing)
        {
            // Each line is clipped to the near depth through DrawWorldLine, so lines passing
            // behind the camera are trimmed, not mirrored.
            DrawWorldLine(new Vector3(x, 0, startZ), new Vector3(x, 0, endZ), GridColor);
        }

        // Z lines (along X axis)
        for (float z = startZ; z <= endZ; z += gridSpacing)
        {
            DrawWorldLine(new Vector3(startX, 0, z), new Vector3(endX, 0, z), GridColor);
        }

        // Draw crosshair at origin if visible
        var origin = UniverseToScreen(Vector3.Zero);
        // The far-off sentinel for points behind the camera fails this test, so no crosshair is
        // drawn then.
        if (origin.X > 0 && origin.X < screenWidth && origin.Y > 0 && origin.Y < screenHeight)
        {
            DrawCrosshair(origin, Color.DarkRed, 8);
        }
    }

    /// <summary>
    /// Culls, chooses color and size from type and role, draws the shape, adds selection and target
    /// rings, then a label.
    /// </summary>
    private void DrawGalaxy(World.GalaxyData galaxy)
    {
        var screenPos = UniverseToScreen(galaxy.UniversePosition);
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;

        // Cull if off screen
        if (screenPos.X < -50 || screenPos.X > screenWidth + 50 ||
            screenPos.Y < -50 || screenPos.Y > screenHeight + 50)
            return;

        // Determine color and size
        var baseColor = GalaxyTypeColors.GetValueOrDefault(galaxy.Type, Color.White);

        float size;
        switch (galaxy.Type)
        {
            case World.GalaxyType.Dwarf:
                size = 3f;
                break;
            case World.GalaxyType.Elliptical:
                size = 6f;
                break;
            case World.GalaxyType.Irregular:
                size = 4f;
                break;
            default:
                size = 5f;
                break;
        }

        // Star count adds on a log scale: 1e11 stars adds 11 * 0.5 = 5.5, so a spiral grows to
        // 10.5 and is drawn at 10 after truncation.
        size += MathF.Log10(galaxy.EstimatedStarCount + 1f) * 0.5f;

        // Override color for selected/hovered/home/current/target
        if (galaxy == _selectedGalaxy)
        {
            baseColor = Color.Lerp(baseColor, SelectedColor, 0.5f);
            size += 2f;
        }
        else if (galaxy == _hoveredGalaxy)
        {
            baseColor = Color.Lerp(baseColor, HoveredColor, 0.4f);
            size += 1f;
        }
        else if (galaxy.IsHomeGalaxy)
        {
            baseColor = Color.Lerp(baseColor, HomeColor, 0.5f);
            size += 1f;
        }
        else if (galaxy == _game.Universe?.CurrentGalaxyData)
        {
            baseColor = Color.Lerp(baseColor, CurrentColor, 0.5f);
            size += 1f;
        }
        else if (galaxy == _game.Universe?.HyperwarpTarget)
        {
            baseColor = Color.Lerp(baseColor, HyperwarpTargetColor, 0.6f);
            size += 2f;
        }

        // Dim unvisited galaxies
        if (!galaxy.Visited && galaxy != _selectedGalaxy && galaxy != _hoveredGalaxy)
        {
            // Scaling a Color also scales its alpha, so dimmed galaxies are fainter as well as
            // darker.
            baseColor *= 0.6f;
        }

        // Draw galaxy shape based on type
        DrawGalaxyShape(screenPos, galaxy.Type, (int)size, baseColor, galaxy.RotationAngle);

        // Draw selection ring for selected galaxy
        if (galaxy == _selectedGalaxy)
        {
            // Ring sits 4 pixels outside the truncated size.
            DrawCircle(screenPos, (int)(size + 4), SelectedColor, 2);
        }

        // Draw pulsing ring for hyperwarp target
        if (galaxy == _game.Universe?.HyperwarpTarget)
        {
            // Pulse runs from 0 to 1 with a period of 2π/3 in Time.TotalTime units, so the ring
            // radius swings by up to 3 pixels.
            float pulse = (MathF.Sin(Time.TotalTime * 3f) + 1f) * 0.5f;
            DrawCircle(screenPos, (int)(size + 6 + pulse * 3), HyperwarpTargetColor, 2);
        }

        // Label (show for selected, hovered, home, current, target)
        bool showLabel = galaxy == _selectedGalaxy || galaxy == _hoveredGalaxy ||
                         galaxy.IsHomeGalaxy || galaxy == _game.Universe?.CurrentGalaxyData ||
                         galaxy == _game.Universe?.HyperwarpTarget;
        if (showLabel)
        {
            string label = galaxy.Name;
            if (galaxy == _game.Universe?.HyperwarpTarget)
            {
                label += " [TARGET]";
            }
            // Text starts 5 pixels right of the shape and 6 above its center.
            _font.DrawText(_spriteBatch, label, screenPos + new Vector2(size + 5, -6), baseColor);
        }
    }

    /// <summary>
    /// Each type gets a shape built from filled scanline circles or ellipses; rotation turns the
    /// spiral arms.
    /// </summary>
    private void DrawGalaxyShape(Vector2 center, World.GalaxyType type, int size, Color color, float rotation)
    {
        switch (type)
        {
            case World.GalaxyType.Spiral:
            case World.GalaxyType.BarredSpiral:
                // Spiral: circle with spiral arms
                DrawFilledCircle(center, size, color);
                // Four arms 90 degrees apart, 0.8 times the radius long, at half brightness over
                // the disc.
                for (int arm = 0; arm < 4; arm++)
                {
                    float armAngle = rotation + arm * MathF.PI / 2;
                    float armLength = size * 0.8f;
                    var armEnd = center + new Vector2(
                        MathF.Cos(armAngle) * armLength,
                        MathF.Sin(armAngle) * armLength
                    );
                    DrawLine(center, armEnd, color * 0.5f, 1);
                }
                break;

            case World.GalaxyType.Elliptical:
                // Elliptical: larger, rounder shape
                DrawFilledEllipse(center, size, (int)(size * 0.7f), color, rotation);
                break;

            case World.GalaxyType.Irregular:
                // Irregular: cluster of offset blobs
                DrawFilledCircle(center, size - 1, color);
                // The integer division truncates the blob radius: size 5 gives blobs of radius 2.
                DrawFilledCircle(center + new Vector2(size * 0.3f, size * 0.2f), size / 2, color * 0.7f);
                DrawFilledCircle(center + new Vector2(-size * 0.2f, -size * 0.3f), size / 2, color * 0.6f);
                break;

            case World.GalaxyType.Dwarf:
                // Dwarf: small dim circle
                DrawFilledCircle(center, size, color * 0.8f);
                break;

            default:
                DrawFilledCircle(center, size, color);
                break;
        }
    }

    /// <summary>
    /// Fixed 290x220 panel, 300 pixels from the right edge; the rows move down by lineHeight, and
    /// the distance rows show only when a current galaxy exists.
    /// </summary>
    private void DrawGalaxyInfo()
    {
        if (_selectedGalaxy == null || _game.Universe == null) return;

        int screenWidth = _graphicsDevice.Viewport.Width;
        int panelX = screenWidth - 300;
        int panelY = 10;
        int panelWidth = 290;
        int panelHeight = 220;

        DrawRect(panelX, panelY, panelWidth, panelHeight, new Color(10, 15, 30, 230));
        DrawRectOutline(panelX, panelY, panelWidth, panelHeight, new Color(60, 80, 120));

        int y = panelY + 10;
        int lineHeight = 18;

        // Galaxy name
        var typeColor = GalaxyTypeColors.GetValueOrDefault(_selectedGalaxy.Type, Color.White);
        _font.DrawText(_spriteBatch, _selectedGalaxy.Name, new Vector2(panelX + 10, y), typeColor);
        y += lineHeight + 5;

        // Galaxy info
        _font.DrawText(_spriteBatch, $"Type: {_selectedGalaxy.Type}", new Vector2(panelX + 10, y), Color.LightGray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, $"Radius: {_selectedGalaxy.Radius:N0} ly", new Vector2(panelX + 10, y), Color.LightGray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, $"Est. Stars: {_selectedGalaxy.EstimatedStarCount:N0}", new Vector2(panelX + 10, y), Color.LightGray);
        y += lineHeight;

        // Distance
        if (_game.Universe.CurrentGalaxyData != null)
        {
            // Straight-line distance between the two universe positions, in map units shown as
            // Mpc.
            float distance = Vector3.Distance(_selectedGalaxy.UniversePosition, _game.Universe.CurrentGalaxyData.UniversePosition);
            _font.DrawText(_spriteBatch, $"Distance: {distance:F2} Mpc", new Vector2(panelX + 10, y), Color.Cyan);
            y += lineHeight;

            // Convert Mpc to light-years (1 Mpc ≈ 3.26 million ly)
            float distanceLy = distance * 3260000f;
            _font.DrawText(_spriteBatch, $"  ({distanceLy / 1000000:F2} million ly)", new Vector2(panelX + 10, y), Color.Gray);
            y += lineHeight;
        }

        // Visited status
        var visitedText = _selectedGalaxy.Visited ? "EXPLORED" : "UNEXPLORED";
        var visitedColor = _selectedGalaxy.Visited ? Color.LimeGreen : Color.Orange;
        _font.DrawText(_spriteBatch, visitedText, new Vector2(panelX + 10, y), visitedColor);
        y += lineHeight + 10;

        // Selection status
        if (_selectedGalaxy == _game.Universe.CurrentGalaxyData)
        {
            // The status line checks current location first, so a current galaxy that is also the
            // target shows "Current Location".
            _font.DrawText(_spriteBatch, "Current Location", new Vector2(panelX + 10, y), Color.White);
        }
        else if (_selectedGalaxy == _game.Universe.HyperwarpTarget)
        {
            _font.DrawText(_spriteBatch, "HYPERWARP TARGET", new Vector2(panelX + 10, y), HyperwarpTargetColor);
            y += lineHeight;
            _font.DrawText(_spriteBatch, "Charge drive with H!", new Vector2(panelX + 10, y), Color.Yellow);
        }
        else
        {
            _font.DrawText(_spriteBatch, "Press ENTER to target", new Vector2(panelX + 10, y), Color.Yellow);
        }
    }

    /// <summary>
    /// Fixed help panel, 180 pixels up from the bottom: a header, then nine rows 16 pixels apart.
    /// </summary>
    private void DrawControls()
    {
        int screenHeight = _graphicsDevice.Viewport.Height;
        int x = 10;
        int y = screenHeight - 180;
        int lineHeight = 16;

        DrawRect(x, y, 260, 170, new Color(10, 15, 30, 200));

        y += 10;
        _font.DrawText(_spriteBatch, "Controls (Universe Map):", new Vector2(x + 5, y), Color.White);
        y += lineHeight + 5;

        _font.DrawText(_spriteBatch, "WASD - Move", new Vector2(x + 5, y), Color.Gray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, "Space/Shift - Up/Down", new Vector2(x + 5, y), Color.Gray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, "RMB drag - Look", new Vector2(x + 5, y), Color.Gray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, "Wheel - Zoom", new Vector2(x + 5, y), Color.Gray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, "Tab - Cycle galaxies", new Vector2(x + 5, y), Color.Gray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, "H - Home galaxy", new Vector2(x + 5, y), Color.Gray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, "Enter - Set hyperwarp target", new Vector2(x + 5, y), Color.Gray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, "Del - Clear target", new Vector2(x + 5, y), Color.Gray);
        y += lineHeight;

        _font.DrawText(_spriteBatch, "U/Esc - Close map", new Vector2(x + 5, y), Color.Gray);
    }

    /// <summary>
    /// The point moves into camera space and is projected with a 45-degree field of view over the
    /// smaller screen side, then zoom scales the offset. At 1280x720 the scale is 360 / tan(π/8) ≈
    /// 869, so camera-space (10, 0, 20) lands at x ≈ 640 + 434.6 = 1074.6.
    /// </summary>
    private Vector2 UniverseToScreen(Vector3 universePos)
    {
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        var center = new Vector2(screenWidth / 2f, screenHeight / 2f);

        var rotatedPos = ToCameraSpace(universePos);

        // Project to screen (simple perspective)
        float fov = MathHelper.PiOver4;
        float near = 1f;

        // Avoid division by zero
        float z = rotatedPos.Z;
        // Points nearer than depth 1, including those behind the camera, are not visible; they are
        // sent far off screen so DrawGalaxy culls them and picking ignores them. Lines are clipped
        // just beyond this depth before projection.
        if (z < near)
        {
            return new Vector2(-100000f, -100000f);
        }

        float projectionScale = Math.Min(screenWidth, screenHeight) * 0.5f / MathF.Tan(fov * 0.5f);
        float screenX = rotatedPos.X * projectionScale / z;
        float screenY = rotatedPos.Y * projectionScale / z;

        // Apply zoom
        screenX *= _mapZoom;
        // Zoom multiplies offsets after perspective, so it magnifies the view without moving the
        // camera or changing which points pass the near test.
        screenY *= _mapZoom;

        return center + new Vector2(screenX, screenY);
    }

    /// <summary>
    /// The Z of the result is the depth that UniverseToScreen and TryProjectSegment test against
    /// the near limit.
    /// </summary>
    private Vector3 ToCameraSpace(Vector3 universePos)
    {
        // Project universe position relative to camera, then apply the inverse of the camera
        // rotation
        var rotation = Matrix.CreateRotationY(_mapYaw) * Matrix.CreateRotationX(_mapPitch);
        return Vector3.Transform(universePos - _mapCameraPos, rotation);
    }

    // Just beyond UniverseToScreen's near depth of 1, so a clipped end never rounds behind it
    private const float ClipDepth = 1.01f;

    /// <summary>
    /// Clips a world segment to the ClipDepth plane before projection and returns false when both
    /// ends are nearer than ClipDepth. The camera transform is affine, so depth changes linearly
    /// along the segment: za -3 and zb 7 give t = 4.01 / 10 = 0.401, and the new end sits at depth
    /// 1.01.
    /// </summary>
    private bool TryProjectSegment(Vector3 a, Vector3 b, out Vector2 screenA, out Vector2 screenB)
    {
        float za = ToCameraSpace(a).Z, zb = ToCameraSpace(b).Z;
        screenA = screenB = default;
        if (za < ClipDepth && zb < ClipDepth) return false;
        if (za < ClipDepth) a = Vector3.Lerp(a, b, (ClipDepth - za) / (zb - za));
        else if (zb < ClipDepth) b = Vector3.Lerp(b, a, (ClipDepth - zb) / (za - zb));
        // Both ends are now at depth 1.01 or more, so neither projects to the sentinel.
        screenA = UniverseToScreen(a);
        screenB = UniverseToScreen(b);
        return true;
    }

    /// <summary>
    /// Every grid line goes through near-plane clipping before drawing.
    /// </summary>
    private void DrawWorldLine(Vector3 a, Vector3 b, Color color)
    {
        if (TryProjectSegment(a, b, out var screenA, out var screenB))
            DrawLine(screenA, screenB, color, 1);
    }

    /// <summary>
    /// Stretches the pixel to a length-by-thickness rectangle rotated about the start point; the
    /// rotation origin is (0, 0), so thickness grows to one side of the line and end points are
    /// truncated to whole pixels.
    /// </summary>
    private void DrawLine(Vector2 start, Vector2 end, Color color, int thickness)
    {
        var diff = end - start;
        float angle = MathF.Atan2(diff.Y, diff.X);

        _spriteBatch.Draw(
            _pixelTexture,
            new Rectangle((int)start.X, (int)start.Y, (int)diff.Length(), thickness),
            null,
            color,
            angle,
            Vector2.Zero,
            SpriteEffects.None,
            0f);
    }

    /// <summary>
    /// Alternates dashes and gaps along the line and trims the last dash to the end: length 30 with
    /// 8 and 4 draws 0-8, 12-20 and 24-30.
    /// </summary>
    private void DrawDashedLine(Vector2 start, Vector2 end, Color color, int thickness, int dashLen, int gapLen)
    {
        var diff = end - start;
        float length = diff.Length();
        // Lines under one pixel are skipped, which also keeps the division below from using a zero
        // length.
        if (length < 1) return;

        var dir = diff / length;
        float pos = 0;
        bool drawing = true;

        while (pos < length)
        {
            if (drawing)
            {
                float dashEnd = Math.Min(pos + dashLen, length);
                DrawLine(start + dir * pos, start + dir * dashEnd, color, thickness);
                pos = dashEnd;
            }
            else
            {
                pos += gapLen;
            }
            drawing = !drawing;
        }
    }

    private void DrawRect(int x, int y, int w, int h, Color color)
    {
        _spriteBatch.Draw(_pixelTexture, new Rectangle(x, y, w, h), color);
    }

    /// <summary>
    /// Four 1-pixel strips on the inner edge of the rectangle; the corner pixels are drawn twice.
    /// </summary>
    private void DrawRectOutline(int x, int y, int w, int h, Color color)
    {
        DrawRect(x, y, w, 1, color);
        DrawRect(x, y + h - 1, w, 1, color);
        DrawRect(x, y, 1, h, color);
        DrawRect(x + w - 1, y, 1, h, color);
    }

    /// <summary>
    /// Fills one horizontal strip per row: radius 3 at dy 0 gives a half-width of 3 and a strip 6
    /// wide, while the top and bottom rows have width 0 and are skipped.
    /// </summary>
    private void DrawFilledCircle(Vector2 center, int radius, Color color)
    {
        if (radius < 1) radius = 1;

        for (int dy = -radius; dy <= radius; dy++)
        {
            float dxFloat = MathF.Sqrt(radius * radius - dy * dy);
            int startX = (int)(center.X - dxFloat);
            int width = (int)(dxFloat * 2);

            if (width > 0)
            {
                _spriteBatch.Draw(_pixelTexture, new Rectangle(startX, (int)center.Y + dy, width, 1), color);
            }
        }
    }

    /// <summary>
    /// Same row fill as DrawFilledCircle, with each row's half-width scaled by sqrt(1 - t²) for t =
    /// dy / radiusY.
    /// </summary>
    private void DrawFilledEllipse(Vector2 center, int radiusX, int radiusY, Color color, float rotation)
    {
        if (radiusX < 1) radiusX = 1;
        if (radiusY < 1) radiusY = 1;

        for (int dy = -radiusY; dy <= radiusY; dy++)
        {
            float t = (float)dy / radiusY;
            float dx = radiusX * MathF.Sqrt(1 - t * t);
            int startX = (int)(center.X - dx);
            int width = (int)(dx * 2);

            if (width > 0)
            {
                _spriteBatch.Draw(_pixelTexture, new Rectangle(startX, (int)center.Y + dy, width, 1), color);
            }
        }
    }

    /// <summary>
    /// 32 straight segments; the last point, at angle 2π, returns to the start and closes the ring.
    /// </summary>
    private void DrawCircle(Vector2 center, int radius, Color color, int thickness)
    {
        int segments = 32;
        float angleStep = 2 * MathF.PI / segments;

        Vector2 prev = center + new Vector2(radius, 0);
        for (int i = 1; i <= segments; i++)
        {
            float angle = i * angleStep;
            var curr = center + new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
            DrawLine(prev, curr, color, thickness);
            prev = curr;
        }
    }

    /// <summary>
    /// Two crossing lines, each 2 * size long, through the center.
    /// </summary>
    private void DrawCrosshair(Vector2 center, Color color, int size)
    {
        DrawLine(center - new Vector2(size, 0), center + new Vector2(size, 0), color, 1);
        DrawLine(center - new Vector2(0, size), center + new Vector2(0, size), color, 1);
    }
}
