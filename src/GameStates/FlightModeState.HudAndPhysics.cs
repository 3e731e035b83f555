using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.World;
using StarmadeRemake.Voxels;
using StarmadeRemake.Rendering;
using StarmadeRemake.Core;
using StarmadeRemake.Networking;
using StarmadeRemake.AI;
using StarmadeRemake.Combat;

namespace StarmadeRemake.GameStates;

/// <summary>
/// Flight mode - Starmade-style ship flight with first/third person camera.
/// </summary>
public partial class FlightModeState : IGameState
{
    #region Camera Orientation

    /// <summary>
    /// Update camera to face ship direction (third person chase camera)
    /// </summary>
    private void UpdateCameraOrientation()
    {
        Vector3 shipForward = -_shipController.GetForward();
        Vector3 shipUp = _shipController.GetUp();
        
        // Near-zero basis vectors are rejected before Normalize. Normalize would divide by a
        // length close to zero and feed NaN into Atan2 and Asin, and the camera would keep those
        // NaNs on every later frame.
        if (shipForward.LengthSquared() < 0.0001f || shipUp.LengthSquared() < 0.0001f)
            return;
        
        shipForward.Normalize();
        shipUp.Normalize();
        
        // Extract yaw and pitch from ship forward
        float shipYaw = MathF.Atan2(shipForward.X, shipForward.Z);
        // The forward Y is clamped just inside ±1 so Asin stays finite and yaw stays defined when
        // the ship points straight up or down; at exactly ±1 Atan2 of a near-zero X and Z would
        // make the yaw jump.
        float shipPitch = -MathF.Asin(MathHelper.Clamp(shipForward.Y, -0.999f, 0.999f));
        
        // Build ship orientation matrix to extract roll
        Matrix shipOrientation = Matrix.CreateFromYawPitchRoll(shipYaw, shipPitch, 0);
        Vector3 expectedUp = shipOrientation.Up;
        Vector3 expectedRight = shipOrientation.Right;
        
        // Calculate roll by comparing expected up with actual ship up
        float cosTheta = Vector3.Dot(expectedUp, shipUp);
        // Roll is the angle of the real up vector within the plane spanned by the zero-roll up and
        // right vectors. For example, a ship up lying fully along the expected right gives
        // Atan2(1, 0) = π/2, which is negated to −π/2.
        float shipRoll = -MathF.Atan2(Vector3.Dot(expectedRight, shipUp), cosTheta);
        
        if (_freeLookActive)
        {
            // Camera orbits freely around ship
            _camera.Yaw = shipYaw + _freeLookYaw;
            _camera.Pitch = MathHelper.Clamp(shipPitch + _freeLookPitch, -MathHelper.PiOver2 + 0.1f, MathHelper.PiOver2 - 0.1f);
            _camera.Roll = shipRoll * 0.3f; // Reduced roll influence during free look
        }
        else
        {
            // Normal chase camera - follows ship orientation
            _camera.Yaw = shipYaw;
            _camera.Pitch = shipPitch;
            _camera.Roll = shipRoll;
        }
    }

    /// <summary>
    /// Check if world origin needs to re-center due to distance from origin
    /// </summary>
    private void CheckWorldRecenter()
    {
        DVector3 cameraPos = _camera.WorldPosition;
        
        // The camera position is read before the call because, once CheckAndRecenter reports a
        // recentre, that same value is the offset every tracked world position must drop. Any
        // entity that holds a WorldPosition but is not shifted below will jump by the full offset.
        if (WorldOrigin.CheckAndRecenter(cameraPos))
        {
            // Origin was re-centered - all world positions need to shift
            DVector3 shift = cameraPos; // The amount that was subtracted
            
            // Shift player ship
            _playerShip.WorldPosition -= shift;
            
            // Shift camera
            _camera.WorldPosition -= shift;
            _smoothedCameraPosition -= shift;
            
            // Shift remote ships
            foreach (var remote in _remoteShips.Values)
            {
                remote.Ship.WorldPosition -= shift;
            }
            
            // Shift AI ships
            foreach (var aiShip in _aiShips)
            {
                aiShip.Ship.WorldPosition -= shift;
                aiShip.AI.PatrolTarget -= shift.ToVector3();
            }
            
            // Shift live bolts
            foreach (var bolt in _projectileManager.Projectiles)
            {
                bolt.Position -= shift.ToVector3();
                bolt.PreviousPosition -= shift.ToVector3();
            }
            
            // Shift planets (they're far from origin), of the galaxy's active system: one loaded
            // this frame, as by a wormhole, reaches _game.SolarSystem only on the next
            var system = _game.Galaxy?.ActiveSystem;
            if (system != null)
            {
                foreach (var planet in system.Bodies)
                {
                    planet.WorldPosition -= shift;
                }
                
                foreach (var asteroid in system.Asteroids)
                {
                    asteroid.WorldPosition -= shift;
                }
                
                foreach (var wormhole in system.Wormholes)
                {
                    wormhole.WorldPosition -= shift;
                }
            }
        }
    }

    #endregion

    #region HUD Drawing

    /// <summary>
    /// Draw center reticle with animated glitch
    /// </summary>
    private void DrawReticle()
    {
        int cx = _graphicsDevice.Viewport.Width / 2;
        int cy = _graphicsDevice.Viewport.Height / 2;
        
        Color reticleColor = GlitchColor(HudPrimary * 0.9f, 600);
        Color secondaryColor = GlitchColor(HudSecondary * 0.6f, 601);
        
        // ── Outer targeting brackets (corner brackets, Starmade style) ──
        int bracketSize = 32;
        int gap = 18;
        int armLen = 8;
        int thick = 2;
        // Corner brackets sit 40 pixels from the centre. The crosshair arms end 24 pixels from the
        // centre, which is gap 18 plus 6.
        int outerSize = bracketSize + 8;
        
        // Top-left bracket
        Vector2 tlPos = GlitchPosition(new Vector2(cx, cy), 602);
        int tlx = (int)tlPos.X, tly = (int)tlPos.Y;
        DrawGlitchedRect(new Rectangle(tlx - outerSize, tly - outerSize, armLen, thick), secondaryColor, 603);
        DrawGlitchedRect(new Rectangle(tlx - outerSize, tly - outerSize, thick, armLen), secondaryColor, 604);
        
        // Top-right bracket
        DrawGlitchedRect(new Rectangle(tlx + outerSize - armLen, tly - outerSize, armLen, thick), secondaryColor, 605);
        DrawGlitchedRect(new Rectangle(tlx + outerSize - thick, tly - outerSize, thick, armLen), secondaryColor, 606);
        
        // Bottom-left bracket
        DrawGlitchedRect(new Rectangle(tlx - outerSize, tly + outerSize - thick, armLen, thick), secondaryColor, 607);
        DrawGlitchedRect(new Rectangle(tlx - outerSize, tly + outerSize - armLen, thick, armLen), secondaryColor, 608);
        
        // Bottom-right bracket
        DrawGlitchedRect(new Rectangle(tlx + outerSize - armLen, tly + outerSize - thick, armLen, thick), secondaryColor, 609);
        DrawGlitchedRect(new Rectangle(tlx + outerSize - thick, tly + outerSize - armLen, thick, armLen), secondaryColor, 610);
        
        // ── Center crosshair (tighter, with gap) ──
        // Top
        DrawGlitchedRect(new Rectangle(tlx - thick/2, tly - bracketSize, thick, bracketSize - gap - 6), reticleColor, 611);
        // Bottom
        DrawGlitchedRect(new Rectangle(tlx - thick/2, tly + gap + 6, thick, bracketSize - gap - 6), reticleColor, 612);
        // Left
        DrawGlitchedRect(new Rectangle(tlx - bracketSize, tly - thick/2, bracketSize - gap - 6, thick), reticleColor, 613);
        // Right
        DrawGlitchedRect(new Rectangle(tlx + gap + 6, tly - thick/2, bracketSize - gap - 6, thick), reticleColor, 614);
        
        // Center dot
        DrawGlitchedRect(new Rectangle(tlx - 1, tly - 1, 3, 3), reticleColor, 615);
        
        // ── Velocity vector indicator ──
        float speed = _shipController.Speed;
        if (speed > 0.5f)
        {
            Vector3 velocity = _shipController.Velocity;
            Vector3 right = _shipController.GetRight();
            Vector3 up = _shipController.GetUp();
            
            Vector2 velocityScreenOffset = new Vector2(
                Vector3.Dot(velocity, right),
                -Vector3.Dot(velocity, up)
            );
            
            // A velocity lying almost entirely along the ship's forward axis projects to nearly
            // nothing on screen. Such a velocity is skipped instead of being normalized.
            if (velocityScreenOffset.LengthSquared() > 0.01f)
            {
                // The marker's offset grows at 2 pixels per unit of speed and is capped at 50
                // pixels. For example, a speed of 10 gives a 20 pixel offset.
                velocityScreenOffset = Vector2.Normalize(velocityScreenOffset) * 
                    MathF.Min(speed * 2f, 50f);
                
                int vx = tlx + (int)velocityScreenOffset.X;
                int vy = tly + (int)velocityScreenOffset.Y;
                
                Color velColor = GlitchColor(HudAccent * 0.85f, 616);
                int vOff = 8;
                
                // Diamond shape (Starmade velocity indicator)
                DrawGlitchedRect(new Rectangle(vx - vOff/2, vy - vOff/2, vOff, 2), velColor, 617);
                DrawGlitchedRect(new Rectangle(vx - vOff/2, vy + vOff/2 - 2, vOff, 2), velColor, 618);
                DrawGlitchedRect(new Rectangle(vx - vOff/2, vy - vOff/2, 2, vOff), velColor, 619);
                DrawGlitchedRect(new Rectangle(vx + vOff/2 - 2, vy - vOff/2, 2, vOff), velColor, 620);
            }
        }
    }

    /// <summary>
    /// Draw FLIGHT mode indicator
    /// </summary>
    private void DrawModeIndicator()
    {
        int x = 8;
        int y = 8;
        int panelW = 320;
        int panelH = 42;
        
        DrawGlitchedRect(new Rectangle(x, y, panelW, panelH), HudPanel, 100);
        DrawGlitchedRect(new Rectangle(x, y, panelW, 2), HudPrimary * 0.7f, 101);
        DrawGlitchedRect(new Rectangle(x, y, 2, panelH), HudPrimary * 0.4f, 102);
        
        string viewMode = _firstPersonMode ? "1ST" : "3RD";
        DrawGlitchedText("FLIGHT", new Vector2(x + 8, y + 6), HudPrimary, 103);
        DrawGlitchedText($"[{viewMode}]", new Vector2(x + 65, y + 6), HudDim, 104);
        DrawGlitchedText("WASD:Move Q/E:Roll Shift:WARP X:Brake", 
            new Vector2(x + 8, y + 22), HudDim, 105);
    }

    /// <summary>
    /// Draw flight telemetry HUD
    /// </summary>
    private void DrawFlightHUD()
    {
        ShipStats stats = _shipController.Stats;
        float speed = _shipController.Speed;
        
        int panelW = 180;
        int panelH = 140;
        int x = _graphicsDevice.Viewport.Width - panelW - 8;
        int y = 8;
        
        DrawGlitchedRect(new Rectangle(x, y, panelW, panelH), HudPanel, 200);
        DrawGlitchedRect(new Rectangle(x, y, panelW, 2), HudPrimary * 0.7f, 201);
        DrawGlitchedRect(new Rectangle(x + panelW - 2, y, 2, panelH), HudPrimary * 0.4f, 202);
        
        int lineY = y + 8;
        int textX = x + 8;
        
        // WARP status (highest priority)
        if (_shipController.IsWarping)
        {
            DrawGlitchedText(">>> WARP >>>", new Vector2(textX, lineY), HudWarning, 203);
            lineY += 14;
        }
        else if (_shipController.WarpCharge > 0.01f)
        {
            // Show charging indicator
            int chargeWidth = (int)(panelW * 0.8f * _shipController.WarpCharge);
            DrawGlitchedRect(new Rectangle(textX, lineY, chargeWidth, 8), HudAccent * 0.5f, 204);
            DrawGlitchedText("WARP CHARGING", new Vector2(textX, lineY - 2), HudAccent, 205);
            lineY += 14;
        }
        
        // Boost status
        if (_shipController.IsBoosting)
        {
            DrawGlitchedText(">>> BOOST >>>", new Vector2(textX, lineY), HudAccent, 206);
            lineY += 14;
        }
        else if (_shipController.BoostCharge > 0.01f)
        {
            // Show boost charge
            int chargeWidth = (int)(panelW * 0.8f * _shipController.BoostCharge);
            DrawGlitchedRect(new Rectangle(textX, lineY, chargeWidth, 8), HudAccent * 0.3f, 207);
            DrawGlitchedText("BOOST CHARGING", new Vector2(textX, lineY - 2), HudAccent * 0.8f, 208);
            lineY += 14;
        }
        
        // Speed
        DrawGlitchedText("VELOCITY", new Vector2(textX, lineY), HudDim, 206);
        lineY += 14;
        
        // Convert world units to real speed
        float speedMs = WorldConstants.WorldToMeters(speed);
        string speedText;
        Color speedColor;
        
        // Format with appropriate units for readability
        if (speedMs < 100)
        {
            speedText = $"{speedMs:F1} m/s";
            speedColor = HudPrimary;
        }
        else if (speedMs < 1000)
        {
            speedText = $"{speedMs:F0} m/s";
            speedColor = HudAccent;
        }
        else if (speedMs < 1_000_000)
        {
            speedText = $"{speedMs / 1000f:F1} km/s";
            speedColor = HudWarning;
        }
        else
        {
            speedText = $"{speedMs / 1_000_000f:F2} Mm/s";
            speedColor = HudDanger;
        }
        
        DrawGlitchedText(speedText, new Vector2(textX, lineY), speedColor, 207);
        lineY += 18;
        
        // Position
        DrawGlitchedText("POSITION", new Vector2(textX, lineY), HudDim, 208);
        lineY += 14;
        
        var systemPosition = WorldOrigin.LocalToWorld(_playerShip.WorldPosition);
        DrawGlitchedText($"X: {systemPosition.X:F0}", new Vector2(textX, lineY), Color.White * 0.9f, 209);
        lineY += 12;
        DrawGlitchedText($"Y: {systemPosition.Y:F0}", new Vector2(textX, lineY), Color.White * 0.9f, 210);
        lineY += 12;
        DrawGlitchedText($"Z: {systemPosition.Z:F0}", new Vector2(textX, lineY), Color.White * 0.9f, 211);
        lineY += 18;
        
        // Thrust bar
        DrawGlitchedText("THRUST", new Vector2(textX, lineY), HudDim, 212);
        lineY += 14;
        
        // Forward thrust
        float maxForce = stats.ThrustForward;
        // Scale for visual: 0-100%
        float accelPercent = MathF.Min((_shipController.Velocity.Length() * stats.Mass / maxForce * 100f), 100f);
        
        int barW = panelW - 24;
        DrawGlitchedRect(new Rectangle(textX, lineY, barW, 8), new Color(20, 30, 40), 213);
        DrawGlitchedRect(new Rectangle(textX, lineY, barW, 1), HudDim * 0.5f, 214);
        DrawGlitchedRect(new Rectangle(textX, lineY + 9, barW, 1), HudDim * 0.3f, 215);
        
        int fillW = (int)((accelPercent / 100f) * barW);
        Color barColor = accelPercent > 80 ? HudWarning : accelPercent > 50 ? HudAccent : HudPrimary;
        if (fillW > 0)
            DrawGlitchedRect(new Rectangle(textX + 1, lineY + 1, fillW - 2, 8), barColor, 216);
    }

    /// <summary>
    /// Draw ship stats panel (bottom left)
    /// </summary>
    private void DrawShipStats()
    {
        ShipStats stats = _shipController.Stats;
        
        int panelW = 160;
        int panelH = 80;
        int x = 8;
        int y = _graphicsDevice.Viewport.Height - panelH - 8;
        
        DrawGlitchedRect(new Rectangle(x, y, panelW, panelH), HudPanel, 300);
        DrawGlitchedRect(new Rectangle(x, y + panelH - 2, panelW, 2), HudPrimary * 0.5f, 301);
        DrawGlitchedRect(new Rectangle(x, y, 2, panelH), HudPrimary * 0.3f, 302);
        
        int lineY = y + 8;
        int textX = x + 8;
        
        DrawGlitchedText("SHIP DATA", new Vector2(textX, lineY), HudPrimary * 0.8f, 303);
        lineY += 16;
        
        DrawGlitchedText($"Mass: {stats.Mass:F0} kg", new Vector2(textX, lineY), Color.White * 0.85f, 304);
        lineY += 12;
        
        DrawGlitchedText($"Blocks: {stats.BlockCount}", new Vector2(textX, lineY), HudDim, 305);
        lineY += 12;
        
        DrawGlitchedText($"Thrust: {stats.ThrusterCount}", new Vector2(textX, lineY), HudDim, 306);
        lineY += 12;
        
        DrawGlitchedText($"Max: {stats.ThrustForward:F0} N", new Vector2(textX, lineY), HudDim, 307);
    }

    /// <summary>
    /// Draw time warp indicator
    /// </summary>
    private void DrawTimeWarp()
    {
        float warp = _timeWarpLevels[_timeWarpIndex];
        // A warp level of 1 or below means normal time, so nothing is drawn.
        if (warp <= 1f)
            return;
        
        int cx = _graphicsDevice.Viewport.Width / 2;
        
        string warpText;
        // Levels from 1000 upward are shown in thousands. For example, 5000 is shown as "TIME
        // x5K".
        if (warp >= 1000f)
            warpText = $"TIME x{warp / 1000f:F0}K";
        else
            warpText = $"TIME x{warp:F0}";
        
        Vector2 textSize = _font.MeasureString(warpText);
        int textX = cx - (int)(textSize.X / 2);
        int textY = 58;
        
        int bgW = (int)textSize.X + 20;
        int bgH = 20;
        
        DrawGlitchedRect(new Rectangle(textX - 8, textY - 2, bgW, bgH), 
            new Color(40, 30, 8, 200), 400);
        DrawGlitchedRect(new Rectangle(textX - 8, textY - 2, bgW, 2), 
            HudAccent * 0.8f, 401);
        
        // The sine is remapped to 0–1, and the colour moves at most halfway from accent to
        // warning.
        float pulse = (MathF.Sin((float)StarmadeRemake.Core.Time.TotalTime * 4f) + 1f) / 2f;
        Color warpColor = Color.Lerp(HudAccent, HudWarning, pulse * 0.5f);
        DrawGlitchedText(warpText, new Vector2(textX, textY), warpColor, 402);
    }

    #endregion

    #region Planetary Gravity and Collision

    /// <summary>
    /// Apply gravity from the nearest mesh planet and update landing state.
    /// </summary>
    private void ApplyPlanetaryGravity(float dt)
    {
        // These are reset every frame so that leaving the range of all planets clears the cached
        // nearest planet. Collision code skips its work when the nearest planet is null.
        _nearestVoxelPlanet = null;
        _nearestMeshPlanet = null;
        // Starting at MaxValue makes the first mesh planet always win. With no planets, the
        // altitude stays at MaxValue.
        _planetAltitude = float.MaxValue;
        
        // Find nearest mesh planet
        if (_game.SolarSystem != null)
        {
            foreach (var meshPlanet in _game.SolarSystem.MeshPlanets)
            {
                float alt = meshPlanet.GetAltitude(_playerShip.Position);
                if (alt < _planetAltitude)
                {
                    _planetAltitude = alt;
                    _nearestMeshPlanet = meshPlanet;
                }
            }
        }
        
        // Apply gravity from nearest mesh planet
        if (_nearestMeshPlanet != null)
        {
            Vector3 gravity = _nearestMeshPlanet.GetGravity(_playerShip.Position);
            // Negligible gravity is skipped so that a ship far from a planet gets no sub-threshold
            // drift.
            if (gravity.LengthSquared() > 0.001f)
            {
                _shipController.Velocity += gravity * dt;
            }
            
            // Check if landed on planet surface
            if (_planetAltitude <= 0)
            {
                _isLanded = true;
            }
            else if (_planetAltitude > WorldConstants.MetersToWorld(10f))
            {
                _isLanded = false;
            }
            
            // Set reference body for planet in flight state (shows under "planet")
            double gravityRange = _nearestMeshPlanet.Radius * 5; // Gravity range is 5x planet radius
            if (_planetAltitude < gravityRange)
            {
                if (_shipController.ReferenceBody != _nearestMeshPlanet.Body || 
                    _shipController.IsLandedOnReferenceBody != _isLanded)
                {
                    _shipController.SetReferenceBody(_nearestMeshPlanet.Body, _isLanded);
                }
            }
        }
        else if (_shipController.ReferenceBody != null)
        {
            // Clear reference when far from any planet
            _shipController.ClearReferenceBody();
        }
    }
    
    /// <summary>
    /// Check and resolve collision between ship and mesh planet terrain.
    /// Uses continuous collision detection to prevent high-speed tunneling.
    /// </summary>
    private void CheckAndResolveCollision(Vector3 positionBefore, float dt)
    {
        if (_nearestMeshPlanet == null)
            return;
        
        Vector3 playerPos = _playerShip.Position;
        Vector3 movement = playerPos - positionBefore;
        float movementDistance = movement.Length();
        
        // Ship collision radius (use max of ship dimensions)
        // Ship size is already in world units, don't divide by BlocksPerMeter
        Vector3 shipSize = _playerShip.GetSizeInWorld();
        // The collision sphere radius is half the largest ship dimension. It therefore encloses
        // the ship's longest axis, at the cost of being loose on the shorter ones.
        float shipRadius = MathF.Max(shipSize.X, MathF.Max(shipSize.Y, shipSize.Z)) * 0.5f;
        
        // Distance from planet center to ground
        float altitude = _nearestMeshPlanet.GetAltitude(playerPos);
        
        // Dynamic threshold - check collision when near ground OR expected to cross it
        // 50m safety margin for high-speed detection
        float collisionCheckThreshold = shipRadius + WorldConstants.MetersToWorld(50f);
        // Above the ship radius plus a 50 m margin, no terrain test is made at all. The margin
        // lets a fast approach start sampling before the ship's bounds reach the ground.
        if (altitude > collisionCheckThreshold)
        {
            // Far from terrain, no need to check
            return;
        }
        
        // If movement is tiny, just check at current position
        if (movementDistance < WorldConstants.MetersToWorld(1f))
        {
            ResolveCollisionAtPosition(playerPos);
            return;
        }
        
        // Continuous collision detection - sample along the movement path
        // Use fewer steps for slow movement, more for fast movement
        Vector3 direction = Vector3.Normalize(movement);
        
        // Proximity factor: 1.0 = at ground, 0.0 = at threshold
        float proximityFactor = MathHelper.Clamp(1f - (altitude / collisionCheckThreshold), 0f, 1f);
        
        // Calculate number of steps based on movement distance (one per 20m)
        int baseSteps = (int)(movementDistance / WorldConstants.MetersToWorld(20f)) + 1;
        int numSteps = Math.Max(2, (int)(baseSteps * (0.5f + proximityFactor * 0.5f))); // More granular when close
        numSteps = Math.Min(numSteps, 8);
        
        // The loop runs from i = 0 to numSteps inclusive, so it tests numSteps + 1 positions. The
        // first is the start of the move and the last is the end.
        float stepSize = movementDistance / numSteps;
        
        for (int i = 0; i <= numSteps; i++)
        {
            Vector3 testPos = positionBefore + direction * (stepSize * i);
            
            // Check collision at this position
            var collision = _nearestMeshPlanet.CheckCollisionSphere(testPos, shipRadius);
            if (collision.HasValue && collision.Value.HasCollision)
            {
                // Found collision! Set position to this safe point
                _playerShip.Position = testPos;
                
                ResolveCollisionAtPosition(testPos);
                return;
            }
        }
        
        // No collision found along path, check final position
        ResolveCollisionAtPosition(playerPos);
    }

    /// <summary>
    /// Check collision at a specific position
    /// </summary>
    private CollisionInfo? CheckCollisionAtPosition(Vector3 position)
    {
        if (_nearestMeshPlanet == null)
            return null;
            
        // Create AABB for ship at position
        // Ship size is already in world units
        Vector3 shipSize = _playerShip.GetSizeInWorld();
        Vector3 shipHalfSize = shipSize * 0.5f;
        BoundingBox shipBounds = new BoundingBox(
            position - shipHalfSize,
            position + shipHalfSize
        );
        
        // Check collision with mesh planet
        return _nearestMeshPlanet.CheckCollision(shipBounds);
    }

    /// <summary>
    /// Resolve collision at a position and push ship out
    /// </summary>
    private void ResolveCollisionAtPosition(Vector3 position)
    {
        var col = CheckCollisionAtPosition(position);
        if (col.HasValue && col.Value.HasCollision)
        {
            ResolveCollision(col.Value);
        }
    }

    /// <summary>
    /// Resolve collision by pushing ship out and adjusting velocity
    /// </summary>
    private void ResolveCollision(CollisionInfo collision)
    {
        // Push ship out of terrain
        _playerShip.Position += collision.PushOutVector;
        
        // Velocity component going into the surface
        float velocityIntoSurface = Vector3.Dot(_shipController.Velocity, -collision.SurfaceNormal);
        // Velocity is only changed when the ship is moving into the surface. A ship that is
        // already sliding along the surface or leaving it keeps its velocity as it is.
        if (velocityIntoSurface > 0)
        {
            // Push velocity back out along the surface normal and damp it
            _shipController.Velocity += collision.SurfaceNormal * velocityIntoSurface * 1.5f;
            // Every velocity component, including motion along the surface, is scaled down by 30%
            // on each resolved contact.
            _shipController.Velocity *= 0.7f;
        }
        
        // Update planet state
        if (_nearestMeshPlanet != null)
        {
            _planetAltitude = _nearestMeshPlanet.GetAltitude(_playerShip.Position);
            _isLanded = true;
        }
    }
    
    #endregion

    #region Wormhole System

    /// <summary>
    /// Check for wormhole proximity and teleportation.
    /// </summary>
    private void CheckWormholeTeleportation(float dt)
    {
        // Update cooldown
        if (_wormholeCooldown > 0)
            _wormholeCooldown -= dt;
        
        var solarSystem = _game.SolarSystem;
        if (solarSystem == null || solarSystem.Wormholes.Count == 0)
        {
            _nearestWormhole = null;
            _wormholeProximityWarning = 0f;
            return;
        }
        
        // Find nearest wormhole
        _nearestWormhole = solarSystem.GetNearestWormhole(_playerShip.Position);
        
        if (_nearestWormhole == null)
        {
            _wormholeProximityWarning = 0f;
            return;
        }
        
        double distanceToWormhole = _nearestWormhole.GetDistanceTo(_playerShip.Position);
        float teleportRadius = _nearestWormhole.Radius;
        float warningRadius = teleportRadius * 3f;
        
        // Update proximity warning (used by rendering)
        if (distanceToWormhole < warningRadius)
        {
            // The warning scales linearly from 0 at three teleport radii to 1 at the centre. For
            // example, with radius 100 and distance 150, the warning is 1 − 150/300 = 0.5.
            _wormholeProximityWarning = 1f - (float)(distanceToWormhole / warningRadius);
        }
        else
        {
            _wormholeProximityWarning = 0f;
        }
        
        // Check for teleportation
        if (distanceToWormhole < teleportRadius && _wormholeCooldown <= 0 && _nearestWormhole.CanTeleport())
        {
            TeleportThroughWormhole(_nearestWormhole);
        }
    }
    
    /// <summary>
    /// Teleport ship through wormhole to connected system.
    /// </summary>
    private void TeleportThroughWormhole(Wormhole wormhole)
    {
        var galaxy = _game.Galaxy;
        if (galaxy == null)
            return;
        
        // Find destination star
        int destinationStarId = wormhole.ConnectedWormholeId;
        var destinationStar = galaxy.GetStarById(destinationStarId);
        
        if (destinationStar == null)
            return;
        
        // Play teleport effect/sound
        wormhole.OnTeleport();
        
        // Store current velocity direction and speed
        Vector3 currentVelocity = _shipController.Velocity;
        float speed = currentVelocity.Length();
        // When the ship is almost stationary, the camera's forward direction is used as the exit
        // direction, because normalizing a near-zero velocity is not possible.
        Vector3 direction = speed > 0.001f ? Vector3.Normalize(currentVelocity) : _camera.Forward;
        
        // Load destination system, built at system coordinates
        galaxy.LoadSolarSystem(destinationStar);
        WorldOrigin.Reset();
        var newSystem = galaxy.ActiveSystem;
        
        // If the loaded system has no wormholes, the method returns early. In that case the ship
        // keeps its old position and velocity, and no cooldown is set.
        if (newSystem == null || newSystem.Wormholes.Count == 0)
            return;
        
        // Find matching wormhole at destination
        Wormhole destWormhole = newSystem.Wormholes.FirstOrDefault(w => 
            w.SystemId == destinationStarId || w.ConnectedWormholeId == wormhole.SystemId);
        
        if (destWormhole != null)
        {
            // Exit from the destination wormhole portal
            Vector3 exitPosition = destWormhole.GetExitPosition(currentVelocity);
            _playerShip.Position = exitPosition;
            
            // Play arrival effect
            destWormhole.OnTeleport();
        }
        else
        {
            // No wormhole at destination - place at star
            _playerShip.Position = newSystem.Star?.Position ?? Vector3.Zero;
        }
        
        // Preserve velocity through wormhole (momentum conservation)
        // Cap at 500 m/s equivalent to prevent momentum issues at high warp
        float maxWormholeSpeedWorld = WorldConstants.MetersToWorld(500f);
        _shipController.Velocity = direction * MathF.Min(speed, maxWormholeSpeedWorld);
        
        // Reset camera position to match new ship position
        _smoothedCameraPosition = new DVector3(_playerShip.Position);
        _camera.Position = _playerShip.Position;
        
        // Update galaxy position
        galaxy.PlayerGalaxyPosition = destinationStar.GalaxyPosition;
        
        // Set cooldown to prevent immediate re-teleportation
        _wormholeCooldown = WormholeCooldownTime;
        
        // Clear cached references
        _nearestMeshPlanet = null;
        _shipController.ClearReferenceBody();
        _nearestWormhole = null;
    }

    #endregion

    #region Mining HUD

    /// <summary>
    /// Draw mining status HUD
    /// </summary>
    private void DrawMiningHUD()
    {
        int panelW = 180;
        int panelH = 100;
        int x = _graphicsDevice.Viewport.Width - panelW - 8;
        int y = _graphicsDevice.Viewport.Height - panelH - 8;
        
        DrawGlitchedRect(new Rectangle(x, y, panelW, panelH), HudPanel, 700);
        DrawGlitchedRect(new Rectangle(x, y + panelH - 2, panelW, 2), HudPrimary * 0.5f, 701);
        
        int lineY = y + 8;
        int textX = x + 8;
        
        DrawGlitchedText("CARGO", new Vector2(textX, lineY), HudPrimary * 0.8f, 702);
        lineY += 14;
        
        // Cargo contents
        int cargoY = lineY;
        int row = 0;
        foreach (var (resourceType, amount) in _shipInventory.GetAllResources())
        {
            Color resourceColor = ResourceProperties.GetColor(resourceType);
            string name = ResourceProperties.GetName(resourceType);
            
            DrawGlitchedText($"{name}: {amount}", new Vector2(textX, cargoY), resourceColor, 703 + row);
            cargoY += 12;
            row++;
            
            // Only the first five resource types are listed, so the rows stay inside the panel.
            if (row >= 5) break; // Max 5 resource types shown
        }
        
        if (row == 0)
        {
            DrawGlitchedText("Empty", new Vector2(textX, cargoY), HudDim, 708);
            cargoY += 12;
        }
        
        // Capacity bar
        cargoY += 4;
        int totalAmount = _shipInventory.GetTotalAmount();
        int capacity = _shipInventory.MaxCapacity;
        // A zero capacity gives an empty bar and avoids a division by zero.
        float fillPercent = capacity > 0 ? (float)totalAmount / capacity : 0f;
        
        int barW = panelW - 20;
        DrawGlitchedRect(new Rectangle(textX, cargoY, barW, 8), new Color(20, 30, 40), 709);
        
        if (fillPercent > 0)
        {
            int fillW = (int)(barW * fillPercent);
            Color barColor = fillPercent > 0.9f ? HudWarning : fillPercent > 0.7f ? HudAccent : HudPrimary;
            DrawGlitchedRect(new Rectangle(textX, cargoY, fillW, 8), barColor, 710);
        }
        
        // Capacity text
        DrawGlitchedText($"{totalAmount}/{capacity}", new Vector2(textX + barW + 5, cargoY - 2), HudDim, 711);
        
        // Mining indicator on target
        if (_isMining && _miningTarget != null)
        {
            Vector4 screenPos4 = Vector4.Transform(
                new Vector4(_miningTarget.Position, 1f),
                _camera.WorldViewMatrix * _camera.ProjectionMatrix
            );
            
            // Points behind the camera have W ≤ 0. They are skipped so the marker is not mirrored
            // onto the screen.
            if (screenPos4.W > 0)
            {
                Vector3 ndc = new Vector3(screenPos4.X, screenPos4.Y, screenPos4.Z) / screenPos4.W;
                int sx = (int)((ndc.X + 1) * 0.5f * _graphicsDevice.Viewport.Width);
                // NDC Y points up and screen Y points down, so Y is flipped. For example, NDC (0,
                // 0) maps to the viewport centre.
                int sy = (int)((1 - ndc.Y) * 0.5f * _graphicsDevice.Viewport.Height);
                
                // Mining reticle
                float pulse = (MathF.Sin(_miningBeamTime * 10f) + 1f) / 2f;
                Color miningColor = Color.Lerp(HudAccent, HudWarning, pulse);
                
                int mRad = 40;
                int mThick = 3;
                
                DrawGlitchedRect(new Rectangle(sx - mRad, sy - mRad, mRad / 2, mThick), miningColor, 720);
                DrawGlitchedRect(new Rectangle(sx - mRad, sy - mRad, mThick, mRad / 2), miningColor, 721);
                DrawGlitchedRect(new Rectangle(sx + mRad / 2, sy - mRad, mRad / 2, mThick), miningColor, 722);
                DrawGlitchedRect(new Rectangle(sx + mRad - mThick, sy - mRad, mThick, mRad / 2), miningColor, 723);
                DrawGlitchedRect(new Rectangle(sx - mRad, sy + mRad - mThick, mRad / 2, mThick), miningColor, 724);
                DrawGlitchedRect(new Rectangle(sx - mRad, sy + mRad / 2, mThick, mRad / 2), miningColor, 725);
                DrawGlitchedRect(new Rectangle(sx + mRad / 2, sy + mRad - mThick, mRad / 2, mThick), miningColor, 726);
                DrawGlitchedRect(new Rectangle(sx + mRad - mThick, sy + mRad / 2, mThick, mRad / 2), miningColor, 727);
                
                // Resource info
                if (_miningTarget.ResourceContent.HasValue)
                {
                    string resName = ResourceProperties.GetName(_miningTarget.ResourceContent.Value);
                    Color resColor = ResourceProperties.GetColor(_miningTarget.ResourceContent.Value);
                    DrawGlitchedText($"MINING: {resName}", new Vector2(sx - 50, sy + mRad + 8), miningColor, 728);
                    DrawGlitchedText($"Remaining: {_miningTarget.ResourceAmount}", new Vector2(sx - 50, sy + mRad + 24), resColor, 729);
                }
            }
        }
    }

    #endregion
    
    #region Combat HUD
    
    /// <summary>
    /// Draw combat/weapons status HUD
    /// </summary>
    private void DrawCombatHUD()
    {
        var turretController = _playerShip.TurretController;
        if (turretController == null)
            return;
        
        int viewportW = _graphicsDevice.Viewport.Width;
        int viewportH = _graphicsDevice.Viewport.Height;
        
        // Combat mode indicator (left side)
        int panelX = 8;
        int panelY = 150;
        
        // Turret count
        int turretCount = turretController.Turrets.Count;
        // Ships without turrets show no weapons panel at all.
        if (turretCount == 0)
            return;
        
        // Auto/Manual mode
        string modeText = _combatAutoTarget ? "WEAPONS: AUTO" : "WEAPONS: MANUAL";
        Color modeColor = _combatAutoTarget ? new Color(100, 200, 100) : new Color(200, 150, 100);
        DrawGlitchedText(modeText, new Vector2(panelX, panelY), modeColor, 800);
        panelY += 14;
        
        DrawGlitchedText($"Turrets: {turretCount}", new Vector2(panelX, panelY), HudDim, 801);
        panelY += 14;
        
        // Current target
        if (turretController.CurrentTarget != null)
        {
            DrawGlitchedText($"TARGET LOCKED", new Vector2(panelX, panelY), HudWarning, 802);
            
            // Draw target indicator brackets around current target
            DrawTargetBrackets(turretController.CurrentTarget);
        }
        else if (!_combatAutoTarget && _manualTargetPoint.HasValue)
        {
            DrawGlitchedText($"MANUAL AIM", new Vector2(panelX, panelY), HudAccent, 803);
        }
        else
        {
            DrawGlitchedText($"NO TARGET", new Vector2(panelX, panelY), HudDim, 804);
        }
        panelY += 20;
        
        // Controls hint
        DrawGlitchedText("[G] Toggle Auto/Manual", new Vector2(panelX, panelY), HudDim * 0.6f, 805);
        if (!_combatAutoTarget)
        {
            panelY += 12;
            DrawGlitchedText("[RMB] Set Target", new Vector2(panelX, panelY), HudDim * 0.6f, 806);
            panelY += 12;
            DrawGlitchedText("[LMB] Fire", new Vector2(panelX, panelY), HudDim * 0.6f, 807);
        }
        
        // Draw manual target reticle
        if (!_combatAutoTarget)
        {
            int cx = viewportW / 2;
            int cy = viewportH / 2;
            
            // Small targeting reticle at center (crosshair)
            int reticleSize = 15;
            int thickness = 2;
            Color reticleCol = HudWarning;
            
            // Horizontal line (gap in middle)
            DrawGlitchedRect(new Rectangle(cx - reticleSize, cy, reticleSize - 5, thickness), reticleCol, 810);
            DrawGlitchedRect(new Rectangle(cx + 5, cy, reticleSize - 5, thickness), reticleCol, 811);
            
            // Vertical line (gap in middle)
            DrawGlitchedRect(new Rectangle(cx, cy - reticleSize, thickness, reticleSize - 5), reticleCol, 812);
            DrawGlitchedRect(new Rectangle(cx, cy + 5, thickness, reticleSize - 5), reticleCol, 813);
            
            // Center dot
            DrawGlitchedRect(new Rectangle(cx - 1, cy - 1, 3, 3), reticleCol, 814);
        }
    }
    
    #endregion
}
