/*
 * Runs the mode where the player floats outside the ship as a free-moving character. Enter spawns
 * the character above the ship along the ship's up axis and captures the mouse. Each Update
 * applies mouse look and key toggles, steps the character's physics against the ship, puts the
 * camera at the character's eye, and casts a ray along the camera's forward to find an
 * interactable block. Pressing F moves the ship 20 m along the character's up axis and switches to
 * flight mode. DrawUI draws the HUD and prompt from the target found during Update, and Exit
 * disposes the HUD textures.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;
using StarmadeRemake.Interaction;

namespace StarmadeRemake.GameStates;

/// <summary>
/// EVA mode - player is in a spacesuit outside the ship with full 6DOF movement.
/// </summary>
public class EVAModeState : IGameState
{
    private readonly Game1 _game;
    private readonly Camera3D _camera;
    private readonly Ship _playerShip;
    private readonly ShipRenderer _shipRenderer;
    private readonly GraphicsDevice _graphicsDevice;
    /// <summary>
    /// Created in the constructor; DrawUI draws with this batch and ignores the one passed to it.
    /// </summary>
    private readonly SpriteBatch _spriteBatch;
    
    /// <summary>
    /// Created in Enter and disposed in Exit, so the HUD can only be drawn between those calls.
    /// </summary>
    private BitmapFont _font = null!;
    private Texture2D _pixel = null!;
    
    // Player avatar
    private PlayerCharacter? _player;
    
    // Mouse look
    private const float MouseSensitivity = 0.003f;
    /// <summary>
    /// Seeded in Enter from the character's forward heading.
    /// </summary>
    private float _yaw;
    private float _pitch;
    
    // Block interaction
    private BlockInteractionTarget _currentTarget;
    /// <summary>
    /// Used as the raycast length; a hit must also be within the handler's own MaxDistance to
    /// become the target.
    /// </summary>
    private const float MaxInteractionDistance = 5e-05f;
    
    /// <summary>
    /// The sprite batch is made here, but the font and pixel texture are made in Enter because Exit
    /// disposes them.
    /// </summary>
    public EVAModeState(Game1 game, Camera3D camera, Ship ship, ShipRenderer shipRenderer)
    {
        _game = game;
        _camera = camera;
        _playerShip = ship;
        _shipRenderer = shipRenderer;
        _graphicsDevice = game.GraphicsDevice;
        _spriteBatch = new SpriteBatch(game.GraphicsDevice);
    }
    
    public void Enter()
    {
        // A 1x1 white texture, tinted by the draw colour, is the source for every HUD rectangle
        // and crosshair line.
        _pixel = new Texture2D(_graphicsDevice, 1, 1);
        _pixel.SetData(new[] { Color.White });
        
        _font = new BitmapFont(_graphicsDevice, 6, 10);
        
        InputManager.CaptureMouse();
        _game.IsMouseVisible = false;
        
        // Spawn player above the ship
        float shipRadius = _playerShip.GetMaxDimension();
        // Example: if the ship's largest dimension is R, the character appears R plus 5 m from the
        // ship's position, so it spawns beyond the hull whichever way the ship is turned.
        float spawnDistance = shipRadius + WorldConstants.MetersToWorld(5); // 5m above hull
        
        // Rotating world +Y by the ship's rotation makes "above" follow the ship's orientation
        // rather than the world axis.
        Vector3 shipUp = Vector3.Transform(Vector3.UnitY, _playerShip.Rotation);
        Vector3 spawnPos = _playerShip.Position + shipUp * spawnDistance;
        
        _player = new PlayerCharacter(spawnPos, null);
        // The character starts facing the same way as the ship.
        _player.Orientation = _playerShip.Rotation;
        
        // Initialize camera to match player
        if (_player is not null)
        {
            Vector3 forward = _player.Forward;
            // Atan2(X, Z) gives the heading around the Y axis; for example forward (1,0,0) yields
            // π/2.
            _yaw = MathF.Atan2(forward.X, forward.Z);
            _pitch = 0f;
            // Sets the camera now so the first frame drawn before any Update already looks from
            // the character's eye.
            UpdateCameraFromPlayer();
        }
    }
    
    public void Exit()
    {
        _pixel?.Dispose();
        _font?.Dispose();
        _player = null;
        // Leaves the shared camera without a direct orientation for whichever state runs next, as
        // UpdateCameraFromPlayer does every frame.
        _camera.ClearDirectOrientation();
    }
    
    public void Update(GameTime gameTime)
    {
        // Every step in this frame uses the same delta, taken from Time rather than from gameTime.
        float dt = Time.DeltaTime;
        
        // The character exists only between Enter and Exit.
        if (_player is null) return;
        
        // ESC to toggle mouse capture
        if (InputManager.IsKeyPressed(Keys.Escape))
        {
            // Escape toggles capture here; HandleEscape returning true keeps the same key press
            // from also leaving for the menu.
            InputManager.ToggleMouseCapture();
            // The cursor is shown exactly when the mouse is not captured.
            _game.IsMouseVisible = !InputManager.IsMouseCaptured;
        }
        
        // Mouse look
        if (InputManager.IsMouseCaptured)
        {
            // Skipped while the cursor is free, so moving it over the window does not turn the
            // view.
            HandleMouseLook(dt);
        }
        
        // Jetpack toggle
        if (InputManager.IsKeyPressed(Keys.X))
        {
            _player.SetJetpackEnabled(!_player.JetpackEnabled);
        }
        
        // Update player physics
        var ships = new List<Ship> { _playerShip };
        // Physics runs before the camera sync and the raycast that follow, so the interaction
        // target is computed from this frame's eye position and view direction.
        _player.Update(dt, null, ships);
        
        // Update camera to match player
        UpdateCameraFromPlayer();
        
        // Update block animations
        _playerShip.BlockStates.Update(dt);
        
        // Update interaction target
        UpdateInteractionTarget();
        
        // E key - interact with block
        if (InputManager.IsKeyPressed(Keys.E))
        {
            // Acts on the target found earlier in this same frame.
            TryInteract();
        }
        
        // F key - return to ship
        if (InputManager.IsKeyPressed(Keys.F))
        {
            // The character's up axis, not the ship's, decides where the ship is placed.
            Vector3 shipUp = _player.Up;
            float returnDistance = WorldConstants.MetersToWorld(20); // 20m from player
            // The float offset is converted to DVector3 so it can be added to the character's
            // position.
            _playerShip.WorldPosition = _player.Position + (DVector3)(shipUp * returnDistance);
            // The ship is moved before switching so flight mode starts with it 20 m from where the
            // player floated.
            _game.StateManager.SwitchTo<FlightModeState>();
        }
    }
    
    /// <summary>
    /// Turns the mouse movement straight into character rotation, and the camera follows through
    /// UpdateCameraFromPlayer. Example: moving the mouse 100 px right gives a yaw delta of -0.3
    /// rad. The dt argument is not used, so the turn depends on pixels moved, not frame time.
    /// </summary>
    private void HandleMouseLook(float dt)
    {
        if (_player is null) return;
        
        Vector2 mouseDelta = InputManager.MouseDelta;
        
        // Movements under 0.01 px in length are ignored.
        if (mouseDelta.LengthSquared() < 0.0001f)
            return;
        
        // Mouse X = yaw rotation
        float yawDelta = -mouseDelta.X * MouseSensitivity;
        _player.ApplyYaw(yawDelta);
        
        // Mouse Y = pitch rotation
        float pitchDelta = -mouseDelta.Y * MouseSensitivity;
        _player.ApplyPitch(pitchDelta);
    }
    
    /// <summary>
    /// Places the camera at the eye, then converts the character's forward and up vectors into yaw,
    /// pitch and roll angles for the camera.
    /// </summary>
    private void UpdateCameraFromPlayer()
    {
        if (_player is null) return;
        
        _camera.WorldPosition = _player.EyePosition;
        _camera.ClearDirectOrientation();
        
        Vector3 forward = _player.Forward;
        Vector3 up = _player.Up;
        
        // With a degenerate forward or up vector, the camera moves but keeps the previous frame's
        // angles.
        if (forward.LengthSquared() < 0.0001f || up.LengthSquared() < 0.0001f)
            return;
        
        forward = Vector3.Normalize(forward);
        up = Vector3.Normalize(up);
        
        // Calculate yaw from forward projection onto XZ plane
        float yaw = MathF.Atan2(forward.X, forward.Z);
        
        // Calculate pitch from forward
        float pitch = -MathF.Asin(MathHelper.Clamp(forward.Y, -0.999f, 0.999f));
        
        // Build full orientation to find up vector
        Matrix fullOrientation = Matrix.CreateFromYawPitchRoll(yaw, pitch, 0);
        // This is the roll-free orientation for the same yaw and pitch; roll is the angle between
        // its up and the character's up, measured around forward.
        Vector3 currentUp = fullOrientation.Up;
        Vector3 right = fullOrientation.Right;
        
        float dot = Vector3.Dot(currentUp, up);
        // Example: if the character's up equals the roll-free right, the dot is 0 and Atan2(1, 0)
        // = π/2, so roll = -π/2.
        float roll = -MathF.Atan2(Vector3.Dot(right, up), dot);
        
        _camera.Yaw = yaw;
        _camera.Pitch = pitch;
        _camera.Roll = roll;
    }
    
    /// <summary>
    /// Resets the target first so it is None whenever nothing qualifies, then casts a ray from the
    /// eye along the camera's forward into each ship and keeps the first hit whose block has a
    /// handler that allows interaction within its own range.
    /// </summary>
    private void UpdateInteractionTarget()
    {
        _currentTarget = BlockInteractionTarget.None;
        
        if (_player is null) return;
        
        // Relies on the camera already being synced to the character this frame.
        Vector3 direction = _camera.Forward;
        
        // Check player's ship
        var ships = new List<Ship>();
        ships.Add(_playerShip);
        // The first ship with a qualifying hit wins, because the loop returns as soon as a target
        // is set.
        foreach (var ship in ships)
        {
            var result = ship.Raycast(_player.EyePosition, direction, MaxInteractionDistance);
            
            if (result.Hit)
            {
                Point3 blockCoord = result.BlockCoord;
                Block block = result.Block;
                
                // Handle extension blocks
                if (result.Block.IsExtension)
                {
                    // Extension hits are redirected to the block at the hit coordinate plus the
                    // master offset; e.g. a hit at (3,4,5) with offset (-1,0,0) resolves to
                    // (2,4,5).
                    Point3 masterOffset = result.Block.GetMasterOffset();
                    blockCoord = new Point3(
                        result.BlockCoord.X + masterOffset.X,
                        result.BlockCoord.Y + masterOffset.Y,
                        result.BlockCoord.Z + masterOffset.Z);
                    block = ship.GetBlockAt(blockCoord);
                    
                    // If the resolved block is air, this ship is abandoned and the loop moves to
                    // the next one.
                    if (block.IsAir)
                        continue;
                }
                
                // A null handler means the block has no interaction, and the target stays None.
                var interaction = BlockInteractionRegistry.GetHandler(block);
                if (interaction is not null && interaction.CanInteract(ship, blockCoord, block))
                {
                    // The handler's own distance limit applies on top of the raycast length.
                    if (result.Distance <= interaction.MaxDistance)
                    {
                        _currentTarget = new BlockInteractionTarget
                        {
                            HasTarget = true,
                            Ship = ship,
                            BlockCoord = blockCoord,
                            Block = block,
                            Interaction = interaction,
                            Distance = result.Distance,
                            HitPoint = result.HitPoint
                        };
                        return;
                    }
                }
            }
        }
    }
    
    /// <summary>
    /// Does nothing unless the target carries a ship and a handler, and acts on the block recorded
    /// by the last UpdateInteractionTarget.
    /// </summary>
    private void TryInteract()
    {
        if (!_currentTarget.HasTarget || _currentTarget.Ship is null || _currentTarget.Interaction is null)
            return;
        
        _currentTarget.Interaction.OnInteract(_currentTarget.Ship, _currentTarget.BlockCoord, _currentTarget.Block);
    }
    
    /// <summary>
    /// The sun direction is set from the ship's position before the ship is rendered.
    /// </summary>
    public void Draw(GameTime gameTime)
    {
        // Update sun direction based on ship position
        _game.UpdateShipSunDirection(_playerShip.Position);
        
        _shipRenderer.Draw(_playerShip, _camera);
    }
    
    public bool HandleEscape()
    {
        // Update handles ESC (it toggles the mouse capture); true keeps Game1 from leaving to the
        // main menu.
        return true;
    }
    
    /// <summary>
    /// Everything is drawn in one Deferred batch, so items appear in call order and the targeting
    /// highlight lands on top of the plain crosshair; PointClamp keeps the bitmap font's pixels
    /// sharp.
    /// </summary>
    public void DrawUI(SpriteBatch spriteBatch)
    {
        if (_player is null) return;
        
        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);
        
        // EVA mode HUD
        DrawEVAHUD();
        
        // Draw crosshair
        DrawCrosshair();
        
        // Draw interaction prompt
        DrawInteractionPrompt();
        
        _spriteBatch.End();
    }
    
    /// <summary>
    /// Text is centred by subtracting half its measured width from the screen centre.
    /// </summary>
    private void DrawEVAHUD()
    {
        if (_player is null || _font is null) return;
        
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        
        // EVA mode indicator
        string modeText = "EVA MODE";
        Color modeColor = Color.Cyan;
        var modeSize = _font.MeasureString(modeText);
        // Example: on an 800 px wide viewport, text measuring 48 px starts at x = 376.
        _font.DrawTextWithShadow(_spriteBatch, modeText, new Vector2(screenWidth / 2 - modeSize.X / 2, 10), modeColor, Color.Black);
        
        // Zero-G indicator
        string zgText = "ZERO-G";
        var zgSize = _font.MeasureString(zgText);
        _font.DrawTextWithShadow(_spriteBatch, zgText, new Vector2(screenWidth / 2 - zgSize.X / 2, 28), modeColor * 0.8f, Color.Black);
        
        // Velocity display (bottom left)
        int velX = 20;
        // A 100 px tall panel at height minus 120 leaves a 20 px bottom margin.
        int velY = screenHeight - 120;
        DrawHUDPanel(velX, velY, 180, 100);
        
        _font.DrawText(_spriteBatch, "VELOCITY", new Vector2(velX + 8, velY + 8), UI.UITheme.Primary);
        
        float speed = _player.SpeedMetersPerSecond;
        // Example: 1500 m/s is shown as "1.50 km/s".
        string speedText = speed < 1000 ? $"{speed:F1} m/s" : $"{speed / 1000:F2} km/s";
        _font.DrawText(_spriteBatch, speedText, new Vector2(velX + 8, velY + 26), Color.White);
        
        // Velocity components
        Vector3 localVel = Vector3.Transform(_player.LinearVelocity, Quaternion.Inverse(_player.Orientation));
        float forward = WorldConstants.WorldToMeters(-localVel.Z);
        float right = WorldConstants.WorldToMeters(localVel.X);
        float up = WorldConstants.WorldToMeters(localVel.Y);
        
        // The format forces an explicit sign, so 2.5 shows as +2.5 and -2.5 as -2.5.
        _font.DrawText(_spriteBatch, $"FWD: {forward:+0.0;-0.0}", new Vector2(velX + 8, velY + 44), UI.UITheme.TextDim);
        _font.DrawText(_spriteBatch, $"LAT: {right:+0.0;-0.0}", new Vector2(velX + 8, velY + 60), UI.UITheme.TextDim);
        _font.DrawText(_spriteBatch, $"VRT: {up:+0.0;-0.0}", new Vector2(velX + 8, velY + 76), UI.UITheme.TextDim);
        
        // Location/jetpack status (bottom right)
        int locX = screenWidth - 200;
        int locY = screenHeight - 120;
        DrawHUDPanel(locX, locY, 180, 100);
        
        _font.DrawText(_spriteBatch, "LOCATION", new Vector2(locX + 8, locY + 8), UI.UITheme.Primary);
        _font.DrawText(_spriteBatch, "Deep Space", new Vector2(locX + 8, locY + 26), Color.White);
        _font.DrawText(_spriteBatch, "Freefall", new Vector2(locX + 8, locY + 44), UI.UITheme.TextDim);
        
        // Jetpack status
        string jetpackText = _player.JetpackEnabled ? "JETPACK: ON" : "JETPACK: OFF";
        Color jetpackColor = _player.JetpackEnabled ? UI.UITheme.Success : UI.UITheme.Error;
        // Yellow replaces the on/off colour while the jetpack is actively thrusting.
        if (_player.IsJetpacking)
        {
            jetpackColor = Color.Yellow;
        }
        _font.DrawText(_spriteBatch, jetpackText, new Vector2(locX + 8, locY + 62), jetpackColor);
        
        // Control hints at top center
        string hints = "WASD: Thrust   Space/Ctrl: Up/Down   Q/E: Roll   X: Jetpack   F: Return to Ship";
        var hintSize = _font.MeasureString(hints);
        _font.DrawTextWithShadow(_spriteBatch, hints, new Vector2(screenWidth / 2 - hintSize.X / 2, 46), Color.Gray * 0.8f, Color.Black);
    }
    
    /// <summary>
    /// Draws a translucent filled rectangle, then four 1 px edges that stay inside the given
    /// bounds.
    /// </summary>
    private void DrawHUDPanel(int x, int y, int width, int height)
    {
        // Background
        _spriteBatch.Draw(_pixel, new Rectangle(x, y, width, height), new Color(10, 15, 25, 200));
        
        // Border
        Color borderColor = UI.UITheme.Primary * 0.5f;
        _spriteBatch.Draw(_pixel, new Rectangle(x, y, width, 1), borderColor);
        _spriteBatch.Draw(_pixel, new Rectangle(x, y + height - 1, width, 1), borderColor);
        _spriteBatch.Draw(_pixel, new Rectangle(x, y, 1, height), borderColor);
        _spriteBatch.Draw(_pixel, new Rectangle(x + width - 1, y, 1, height), borderColor);
    }
    
    /// <summary>
    /// Draws four 4 px arms starting 4 px from the centre, plus a centre pixel; the right and lower
    /// arms start at gap + 1, so the left arm covers cx-8 to cx-5 and the right covers cx+5 to
    /// cx+8.
    /// </summary>
    private void DrawCrosshair()
    {
        int cx = _graphicsDevice.Viewport.Width / 2;
        int cy = _graphicsDevice.Viewport.Height / 2;
        int size = 4;
        int gap = 4;
        Color crosshairColor = Color.White * 0.7f;
        
        // Horizontal lines (left and right of center)
        _spriteBatch.Draw(_pixel, new Rectangle(cx - size - gap, cy, size, 1), crosshairColor);
        _spriteBatch.Draw(_pixel, new Rectangle(cx + gap + 1, cy, size, 1), crosshairColor);
        
        // Vertical lines (above and below center)
        _spriteBatch.Draw(_pixel, new Rectangle(cx, cy - size - gap, 1, size), crosshairColor);
        _spriteBatch.Draw(_pixel, new Rectangle(cx, cy + gap + 1, 1, size), crosshairColor);
        
        // Center dot
        _spriteBatch.Draw(_pixel, new Rectangle(cx, cy, 1, 1), crosshairColor);
    }
    
    /// <summary>
    /// Shows the block name and the handler's prompt 30 px below the screen centre; the name falls
    /// back to "Unknown" when the type lookup returns null.
    /// </summary>
    private void DrawInteractionPrompt()
    {
        if (!_currentTarget.HasTarget || _currentTarget.Interaction is null || _currentTarget.Ship is null)
            return;
        
        int cx = _graphicsDevice.Viewport.Width / 2;
        int cy = _graphicsDevice.Viewport.Height / 2;
        
        string prompt = _currentTarget.Interaction.GetPromptForState(_currentTarget.Ship, _currentTarget.BlockCoord, _currentTarget.Block);
        string blockName = BlockDatabase.GetBlockType(_currentTarget.Block.TypeId)?.Name ?? "Unknown";
        
        var promptSize = _font.MeasureString(prompt);
        var nameSize = _font.MeasureString(blockName);
        
        int panelY = cy + 30;
        // The panel is 20 px wider than the longer text; e.g. a 120 px prompt and an 80 px name
        // give 140 px.
        int panelWidth = (int)MathF.Max(promptSize.X, nameSize.X) + 20;
        int panelHeight = 44;
        
        DrawHUDPanel(cx - panelWidth / 2, panelY - 4, panelWidth, panelHeight);
        
        _font.DrawText(_spriteBatch, blockName, new Vector2(cx - nameSize.X / 2, panelY), UI.UITheme.Primary);
        _font.DrawText(_spriteBatch, prompt, new Vector2(cx - promptSize.X / 2, panelY + 18), Color.Yellow);
        
        // Highlight crosshair when targeting
        int crossSize = 6;
        int gap = 4;
        Color highlightColor = Color.Yellow;
        
        // Longer 6 px yellow arms are drawn over the white 4 px crosshair to mark that a target is
        // under the view.
        _spriteBatch.Draw(_pixel, new Rectangle(cx - crossSize - gap, cy, crossSize, 1), highlightColor);
        _spriteBatch.Draw(_pixel, new Rectangle(cx + gap + 1, cy, crossSize, 1), highlightColor);
        _spriteBatch.Draw(_pixel, new Rectangle(cx, cy - crossSize - gap, 1, crossSize), highlightColor);
        _spriteBatch.Draw(_pixel, new Rectangle(cx, cy + gap + 1, 1, crossSize), highlightColor);
    }
}
