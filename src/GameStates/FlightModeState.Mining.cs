/*
 * Runs per-frame flight systems and the drawing that depends on them: multiplayer state broadcast,
 * cargo capacity, the mining beam, system chart selection, intergalactic hyperwarp, and the
 * interstellar warp. An interstellar warp moves through fixed phases. Enter while aligned starts
 * BeginWarpCharge, and UpdateWarpCharge then runs until the charge time elapses.
 * InitiateInterstellarWarp unloads the system, and UpdateWarpTravel moves the galaxy position
 * until the ship is within the stop radius. CompleteInterstellarWarp loads the target system and
 * starts the exit phase, and FinalizeWarpExit clears every warp field. UpdateBlackHoleProximity
 * sets _blackHoleProximity and _glitchSeed each frame, and the Glitch* helpers read both values to
 * distort HUD text, colours and rectangles.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using StarmadeRemake.Core;
using StarmadeRemake.World;
using StarmadeRemake.Voxels;
using StarmadeRemake.Rendering;

namespace StarmadeRemake.GameStates;

public partial class FlightModeState
{
    /// <summary>
    /// Holds the fractional mined amount left over from earlier frames. After each mining frame it
    /// stays in [0, 1), because the whole part is removed. For example, at power 5 and dt 0.016 it
    /// gains 0.08 per frame, so after 13 frames it reaches 1.04, yields 1 unit and keeps 0.04.
    /// Releasing the beam does not reset it.
    /// </summary>
    private float _miningYieldCarry;

    /// <summary>
    /// Returns at once unless a multiplayer session is active. Bit 0 of flags marks the ship
    /// controller as warping. The seed is 0 when no star is active.
    /// </summary>
    private void SendLocalPlayerState()
    {
        var nm = _game.NetworkManager;
        if (nm == null || !nm.IsMultiplayer) return;
        byte flags = 0;
        if (_shipController.IsWarping) flags |= 1;
        int sysSeed = _game.Galaxy?.ActiveStar?.Seed ?? 0;
        // The system position is sent, as each player's origin moves at its own times.
        nm.SendPlayerState(WorldOrigin.LocalToWorld(_playerShip.WorldPosition).ToVector3(), _playerShip.Rotation, _shipController.Velocity, flags, sysSeed);
    }

    /// <summary>
    /// Cargo capacity is never set below 100. A ship with 40 cargo gets 100, and one with 250 gets
    /// 250.
    /// </summary>
    private void UpdateInventoryCapacity()
    {
        var stats = _playerShip.GetCachedStats();
        int cap = System.Math.Max(100, stats.CargoCapacity);
        _shipInventory.MaxCapacity = cap;
    }

    /// <summary>
    /// Mines only while right mouse is held, the system chart is closed and no interstellar warp is
    /// running. Each frame it re-picks the nearest asteroid that still has a resource type and is
    /// not depleted, within range. Ship and asteroid positions are compared in the same local
    /// space.
    /// </summary>
    private void UpdateMiningBeam(float dt)
    {
        if (StarmadeRemake.Core.InputManager.IsRightMouseDown() && !_showSystemChart && !_isInterstellarWarping)
        {
            var system = _game.SolarSystem;
            if (system == null)
            {
                _isMining = false;
                _miningTarget = null;
                return;
            }
            var stats = _playerShip.GetCachedStats();
            // Mining range is given in meters and converted to world units. A range of zero or
            // less falls back to MiningBeamMaxRange, and a power of zero or less falls back to 5.
            float maxRange = stats.MiningRange > 0 ? StarmadeRemake.World.WorldConstants.MetersToWorld(stats.MiningRange) : StarmadeRemake.World.WorldConstants.MetersToWorld(MiningBeamMaxRange);
            float power = stats.MiningPower > 0 ? stats.MiningPower : 5f;
            StarmadeRemake.World.CelestialBody? target = null;
            float closestDist = float.MaxValue;
            foreach (var asteroid in system.Asteroids)
            {
                if (!asteroid.ResourceContent.HasValue || asteroid.IsDepleted) continue;
                float dist = Vector3.Distance(_playerShip.Position, asteroid.Position);
                // The comparison is strict, so when two asteroids are equally near, the one listed
                // first stays the target.
                if (dist < maxRange && dist < closestDist)
                {
                    closestDist = dist;
                    target = asteroid;
                }
            }
            if (target != null)
            {
                _isMining = true;
                _miningTarget = target;
                _miningBeamTime += dt;
                // Fractional yield carries over between frames, so the real rate follows the power
                // rather than the frame rate.
                _miningYieldCarry += power * dt;
                // Truncation moves whole units out of the carry. The remainder stays in
                // _miningYieldCarry for the next frame.
                int minedAmount = (int)_miningYieldCarry;
                _miningYieldCarry -= minedAmount;
                if (target.ResourceContent.HasValue && target.ResourceAmount > 0)
                {
                    int toAdd = System.Math.Min(minedAmount, target.ResourceAmount);
                    // The inventory may accept less than toAdd when it is near full. The asteroid
                    // loses only the amount actually added.
                    int added = _shipInventory.AddResource(target.ResourceContent.Value, toAdd);
                    target.ResourceAmount -= added;
                }
            }
            else
            {
                // Losing the target stops the beam but keeps _miningBeamTime. Only releasing the
                // button, in the branch below, resets it.
                _isMining = false;
                _miningTarget = null;
            }
        }
        else
        {
            _isMining = false;
            _miningTarget = null;
            _miningBeamTime = 0;
        }
    }

    /// <summary>
    /// The glitch timer advances in every system. The seed is the count of 1/60 s ticks, kept below
    /// 10000, so the glitch pattern changes roughly 60 times a second.
    /// </summary>
    private void UpdateBlackHoleProximity(float dt)
    {
        _glitchTimer += dt;
        _glitchSeed = (int)(_glitchTimer * 60) % 10000;
        if (_game.Galaxy?.ActiveStar?.Type != StarType.BlackHole || _game.SolarSystem?.Star == null)
        {
            // Outside a black-hole system the proximity eases toward 0 by a fraction dt*3 of the
            // gap each frame, so effects fade out rather than stop at once.
            _blackHoleProximity = MathHelper.Lerp(_blackHoleProximity, 0f, dt * 3f);
            return;
        }
        var blackHole = _game.SolarSystem.Star;
        float distance = Vector3.Distance(_playerShip.Position, blackHole.Position);
        float eventHorizonRadius = blackHole.Radius;
        float maxInfluenceDistance = eventHorizonRadius * 20f;
        float minDistance = eventHorizonRadius * 2f;

        // Maps distance to 0 at 20 radii or farther and to 1 at 2 radii or nearer, then squares
        // the result. For example, with radius 1 at distance 11, raw = (20-11)/18 = 0.5 and the
        // target is 0.25.
        float rawProximity = MathHelper.Clamp((maxInfluenceDistance - distance) / (maxInfluenceDistance - minDistance), 0f, 1f);
        float target = rawProximity * rawProximity;
        _blackHoleProximity = MathHelper.Lerp(_blackHoleProximity, target, dt * 2f);
    }
    /// <summary>
    /// Leaves the position unchanged below proximity 0.05. The multipliers 137, 97 and 53 used by
    /// the position, colour and text helpers decorrelate the three effects for the same seed.
    /// Jitter is up to 30*intensity px horizontally and 15*intensity px vertically.
    /// </summary>
    private Vector2 GlitchPosition(Vector2 pos, int seed = 0)
    {
        if (_blackHoleProximity < 0.05f) return pos;
        float intensity = _blackHoleProximity * _blackHoleProximity;
        int ps = (_glitchSeed + seed * 137) % 1000;
        float offsetX = MathF.Sin(ps * 0.1f + _glitchTimer * 15f) * intensity * 30f;
        float offsetY = MathF.Cos(ps * 0.13f + _glitchTimer * 12f) * intensity * 15f;
        // Adds an extra horizontal jump of ±50*intensity px. At full intensity, ps%20 < 10 holds
        // for half of the ps values.
        if (ps % 20 < (int)(intensity * 10f))
            offsetX += ((ps % 2 == 0) ? 1 : -1) * intensity * 50f;
        return new Vector2(pos.X + offsetX, pos.Y + offsetY);
    }
    /// <summary>
    /// Starts below proximity 0.1 by returning the colour unchanged. Otherwise it either rotates
    /// the RGB channels, inverts red, or tints toward red, and alpha is always kept. At full
    /// intensity, ps%15 &lt; 8 gives a channel change for 8 of every 15 ps values.
    /// </summary>
    private Color GlitchColor(Color color, int seed = 0)
    {
        if (_blackHoleProximity < 0.1f) return color;
        float intensity = _blackHoleProximity * _blackHoleProximity;
        int ps = (_glitchSeed + seed * 97) % 1000;
        if (ps % 15 < (int)(intensity * 8f))
        {
            int swap = ps % 3;
            if (swap == 0) return new Color(color.G, color.B, color.R, color.A);
            if (swap == 1) return new Color(color.B, color.R, color.G, color.A);
            return new Color(255 - color.R, color.G, color.B, color.A);
        }
        if (ps % 25 < (int)(intensity * 5f))
            return Color.Lerp(color, new Color(255, 50, 50), intensity);
        return color;
    }
    /// <summary>
    /// Keeps the text length and replaces single characters with ones from GlitchChars. Character i
    /// is replaced when (ps + i*31) % 100 falls below intensity*40, which at full intensity is
    /// about 40 percent of characters.
    /// </summary>
    private string GlitchText(string text, int seed = 0)
    {
        if (_blackHoleProximity < 0.15f) return text;
        float intensity = _blackHoleProximity * _blackHoleProximity;
        var chars = text.ToCharArray();
        int ps = (_glitchSeed + seed * 53) % 1000;
        for (int i = 0; i < chars.Length; i++)
        {
            int ci = (ps + i * 31) % 100;
            if (ci < (int)(intensity * 40f))
                chars[i] = GlitchChars[(ci + _glitchSeed) % GlitchChars.Length];
        }
        return new string(chars);
    }
    /// <summary>
    /// Draws ghost copies first and the main glitched text last, so the main text appears on top.
    /// </summary>
    private void DrawGlitchedText(string text, Vector2 position, Color color, int seed = 0)
    {
        if (_blackHoleProximity > 0.2f)
        {
            float intensity = _blackHoleProximity * _blackHoleProximity;
            int ps = (_glitchSeed + seed) % 100;
            // The red and cyan fringe needs intensity above 0.3, which means proximity above about
            // 0.55. The copies sit 5*intensity px to either side.
            if (ps % 3 == 0 && intensity > 0.3f)
            {
                int fringe = (int)(5f * intensity);
                _font.DrawText(_spriteBatch, GlitchText(text, seed + 1), GlitchPosition(position + new Vector2(-fringe, 0), seed + 10), Color.Red * 0.5f * intensity);
                _font.DrawText(_spriteBatch, GlitchText(text, seed + 2), GlitchPosition(position + new Vector2(fringe, 0), seed + 20), Color.Cyan * 0.4f * intensity);
            }
            if (ps % 7 < (int)(intensity * 4f))
            {
                // The smear copy uses the unglitched text at 30 percent of the caller's colour,
                // shifted up to 100 px horizontally and 30 px vertically.
                var smearPos = position + new Vector2((ps % 2 == 0 ? 1 : -1) * intensity * 100f, (ps % 3 == 0 ? 1 : -1) * intensity * 30f);
                _font.DrawText(_spriteBatch, text, smearPos, color * 0.3f);
            }
        }
        _font.DrawText(_spriteBatch, GlitchText(text, seed), GlitchPosition(position, seed), GlitchColor(color, seed));
    }
    /// <summary>
    /// Rectangle is a struct, so the offsets and width changes made here affect only this call's
    /// copy.
    /// </summary>
    private void DrawGlitchedRect(Rectangle rect, Color color, int seed = 0)
    {
        if (_blackHoleProximity > 0.1f)
        {
            float intensity = _blackHoleProximity * _blackHoleProximity;
            int ps = (_glitchSeed + seed) % 100;
            var offset = GlitchPosition(Vector2.Zero, seed);
            rect.X += (int)offset.X;
            rect.Y += (int)offset.Y;
            if (ps % 10 < (int)(intensity * 5f))
                rect.Width += (int)(((ps % 2 == 0) ? 1 : -1) * intensity * 20f);
            if (ps % 8 < (int)(intensity * 3f))
            {
                var smearRect = rect;
                smearRect.X += (int)(intensity * 50f * ((ps % 2 == 0) ? 1 : -1));
                _spriteBatch.Draw(_pixelTexture, smearRect, color * 0.2f);
            }
        }
        _spriteBatch.Draw(_pixelTexture, rect, GlitchColor(color, seed));
    }

    /// <summary>
    /// Selection indexes only non-star bodies. It needs at least one such body and does nothing
    /// otherwise.
    /// </summary>
    private void HandleSystemChartInput()
    {
        if (_game.SolarSystem == null) return;
        var bodies = _game.SolarSystem.Bodies;
        int cnt = 0;
        foreach (var b in bodies)
        {
            if (b.BodyType != CelestialBodyType.Star) cnt++;
        }
        if (cnt == 0) return;
        // Pulls the index back in range if the body list has shrunk since the last frame. For
        // example, index 5 with 3 bodies becomes 2.
        if (_systemChartSelectionIndex >= cnt) _systemChartSelectionIndex = cnt - 1;
        if (StarmadeRemake.Core.InputManager.IsKeyPressed(Keys.Up))
            _systemChartSelectionIndex = (_systemChartSelectionIndex - 1 + cnt) % cnt;
        else if (StarmadeRemake.Core.InputManager.IsKeyPressed(Keys.Down))
            _systemChartSelectionIndex = (_systemChartSelectionIndex + 1) % cnt;
        if (StarmadeRemake.Core.InputManager.IsKeyPressed(Keys.Enter))
        {
            // Stars are skipped here exactly as in the count and the chart drawing, so the
            // selection index refers to the same ordering.
            int seen = 0;
            CelestialBody? body = null;
            foreach (var b in bodies)
            {
                if (b.BodyType == CelestialBodyType.Star) continue;
                if (seen == _systemChartSelectionIndex) { body = b; break; }
                seen++;
            }
            if (body != null)
            {
                // The chosen body becomes the autopilot boost target.
                _localBoostTarget = body;
                _localBoostAutoPilot = true;
            }
        }
    }

    /// <summary>
    /// Mirrors the universe's hyperwarp state into the local fields, handles the H charge and Enter
    /// engage keys, and detects arrival.
    /// </summary>
    private void UpdateHyperwarp(float dt)
    {
        if (_game.Universe == null) return;
        var universe = _game.Universe;
        // On arrival the new galaxy's system is built at system coordinates, so the ship keeps
        // its system position there and the origin offset is dropped.
        if (_isHyperwarping && !universe.IsHyperwarping)
        {
            _playerShip.WorldPosition = WorldOrigin.LocalToWorld(_playerShip.WorldPosition);
            WorldOrigin.Reset();
        }
        _isHyperwarping = universe.IsHyperwarping;
        _hyperwarpProgress = universe.HyperwarpProgress;
        if (universe.HyperwarpTarget != null && StarmadeRemake.Core.InputManager.IsKeyPressed(Keys.Delete))
        {
            // Delete drops the target and the local charging flag.
            universe.SetHyperwarpTarget(null);
            _isHyperwarpCharging = false;
        }
        if (universe.HyperwarpTarget != null && !_isHyperwarping && !_isInterstellarWarping)
        {
            if (StarmadeRemake.Core.InputManager.IsKeyDown(Keys.H))
            {
                // StartHyperwarpCharge is called once per press of H, and the local flag guards
                // against repeat calls while the key is held.
                if (!_isHyperwarpCharging)
                {
                    universe.StartHyperwarpCharge();
                    _isHyperwarpCharging = true;
                }
                // Enter only engages at full charge and while H is still held. When
                // EngageHyperwarp refuses, the state is left unchanged.
                if (universe.HyperwarpCharge >= 1f && StarmadeRemake.Core.InputManager.IsKeyPressed(Keys.Enter))
                {
                    if (universe.EngageHyperwarp())
                    {
                        _isHyperwarping = true;
                        _hyperwarpTime = 0;
                        _shipController.Velocity = Vector3.Zero;
                        _shipController.AngularVelocity = Vector3.Zero;
                        // The system is unloaded, so its body no longer carries the ship.
                        _shipController.ClearReferenceBody();
                    }
                }
            }
            else
            {
                if (_isHyperwarpCharging)
                {
                    universe.StopHyperwarpCharge();
                    _isHyperwarpCharging = false;
                }
            }
        }
        else if (!_isHyperwarping)
        {
            // With no target or during an interstellar warp, only the local charging flag is
            // cleared here.
            _isHyperwarpCharging = false;
        }
        if (_isHyperwarping)
        {
            _hyperwarpTime += dt;
            // A target that disappears mid-hyperwarp cancels the jump in the universe and here.
            if (universe.HyperwarpTarget == null)
            {
                universe.CancelHyperwarp();
                _isHyperwarping = false;
                _hyperwarpTime = 0;
            }
        }
    }

    /// <summary>
    /// Runs one warp phase per frame in priority order: travel, exit, charge, then the idle check
    /// for Enter.
    /// </summary>
    private void UpdateInterstellarWarp(float dt)
    {
        var targetStar = _game.Galaxy.WarpTarget;
        if (targetStar == null)
        {
            if (_isInterstellarWarping) CancelInterstellarWarp();
            else if (_isWarpCharging) CancelWarpCharge("No target");
            return;
        }
        Vector3 targetPos = targetStar.GalaxyPosition;
        Vector3 currentPos = _game.Galaxy.PlayerGalaxyPosition;
        Vector3 galaxyDir = Vector3.Normalize(targetPos - currentPos);
        Vector3 moveDirWorld = -_shipController.GetForward();
        // moveDirWorld is the negated forward, so alignment equals the dot of forward with the
        // galaxy direction, the same value GetWarpAlignment returns.
        float alignment = Vector3.Dot(-moveDirWorld, galaxyDir);
        if (_isInterstellarWarping)
        {
            UpdateWarpTravel(dt, moveDirWorld, galaxyDir, targetPos, currentPos);
            // Exit can overlap travel only after CancelInterstellarWarp during travel. In that
            // case UpdateWarpTravel keeps moving the ship and advancing _warpExitTime, and the
            // warp ends here without arriving.
            if (_warpExiting && _warpExitTime >= WarpExitDuration)
            {
                FinalizeWarpExit();
            }
        }
        else if (_warpExiting)
        {
            // This branch is the exit after arrival, where CompleteInterstellarWarp has already
            // cleared the travel flag.
            _warpExitTime += dt;
            if (_warpExitTime >= WarpExitDuration)
            {
                FinalizeWarpExit();
            }
        }
        else if (_isWarpCharging)
        {
            UpdateWarpCharge(dt, alignment);
        }
        else if (alignment >= WarpAlignmentThreshold && InputManager.IsKeyPressed(Keys.Enter))
        {
            BeginWarpCharge();
        }
    }

    /// <summary>
    /// Returns true when Escape was consumed. It closes one thing per press, in order: chat input,
    /// player list, then the warp.
    /// </summary>
    public bool HandleEscape()
    {
        if (_chatInputActive)
        {
            _chatInputActive = false;
            _chatInput = "";
            // Leaving chat puts mouse capture back and hides the cursor for flight control.
            StarmadeRemake.Core.InputManager.CaptureMouse();
            _game.IsMouseVisible = false;
            return true;
        }
        if (_showPlayerList)
        {
            _showPlayerList = false;
            return true;
        }
        if (_isInterstellarWarping || _isWarpCharging)
        {
            CancelInterstellarWarp();
            return true;
        }
        return false;
    }

    private float GetWarpAlignment()
    {
        var targetStar = _game.Galaxy.WarpTarget;
        // Returns 0 with no target, which is below any positive alignment threshold.
        if (targetStar == null) return 0f;
        Vector3 targetPos = targetStar.GalaxyPosition;
        Vector3 currentPos = _game.Galaxy.PlayerGalaxyPosition;
        Vector3 galaxyDir = Vector3.Normalize(targetPos - currentPos);
        return Vector3.Dot(_shipController.GetForward(), galaxyDir);
    }

    private void InitiateInterstellarWarp()
    {
        _isInterstellarWarping = true;
        _isWarpCharging = false;
        _interstellarWarpProgress = 0f;
        // Speed is in light years per second, since travel moves speed*dt light years per frame.
        _interstellarWarpSpeedLY = 0.1f; // Start slow
        _warpTime = 0f;
        _warpEngageTime = 0f;
        _warpExitTime = 0f;
        _warpExiting = false;
        // Every warp field is reset here, so later phases start from zero whatever an earlier warp
        // left behind.
        _game.Galaxy.IsWarping = true;
        // Other players see us leave the system; SendWarpInitiate sends nothing outside a session.
        _game.NetworkManager?.SendWarpInitiate(_game.Galaxy.WarpTarget!.Seed, _game.Galaxy.WarpTarget.GalaxyPosition);
        _shipController.ClearReferenceBody();
        // The current system is unloaded and the ship is moved to the origin before travel, so a
        // stale reference body or old local position cannot carry into deep space. The origin
        // offset goes too, as the arrival system is built at system coordinates.
        _game.Galaxy.UnloadSolarSystem();
        WorldOrigin.Reset();
        _playerShip.WorldPosition = Core.DVector3.Zero;
        _playerShip.Position = Vector3.Zero;
        _shipController.Velocity = Vector3.Zero;
        _shipController.AngularVelocity = Vector3.Zero;
    }

    private void BeginWarpCharge()
    {
        // Clears every timer and the travel speed, so a new charge inherits nothing from an
        // earlier warp. Travel speed later starts from 0.1 in InitiateInterstellarWarp.
        _isWarpCharging = true;
        _warpChargeTime = 0f;
        _warpEngageTime = 0f;
        _warpExitTime = 0f;
        _warpExiting = false;
        _interstellarWarpProgress = 0f;
        _interstellarWarpSpeedLY = 0f;
        _warpTime = 0f;
    }

    private void UpdateWarpCharge(float dt, float alignment)
    {
        _warpChargeTime += dt;
        // Engage time stops growing once it reaches WarpEngageDuration, and it can overshoot that
        // value by at most one dt.
        if (_warpEngageTime < WarpEngageDuration) _warpEngageTime += dt;
        if (alignment < WarpAlignmentThreshold)
        {
            // Turning away below the threshold at any point in the charge cancels it.
            CancelWarpCharge("Alignment lost");
            return;
        }
        // Shake intensity ramps up during charging to give visual feedback
        float shakeIntensity = MathHelper.Lerp(0.1f, 0.5f, MathHelper.Clamp(_warpChargeTime / WarpChargeDuration, 0f, 1f));
        _shakeIntensity = MathF.Max(_shakeIntensity, shakeIntensity); // Combine with other shake sources
        if (_warpChargeTime >= WarpChargeDuration)
        {
            InitiateInterstellarWarp();
        }
    }

    private void UpdateWarpTravel(float dt, Vector3 moveDirWorld, Vector3 galaxyDir, Vector3 targetGalaxyPos, Vector3 currentGalaxyPos)
    {
        _warpTime += dt;
        if (_warpEngageTime < WarpEngageDuration) _warpEngageTime += dt;
        if (_warpExiting) _warpExitTime += dt;

        // Ramp up speed, capped at the maximum warp speed
        _interstellarWarpSpeedLY += WarpAccelerationLY * dt;
        _interstellarWarpSpeedLY = MathF.Min(_interstellarWarpSpeedLY, WarpMaxSpeedLY);

        float currentDistLY = Vector3.Distance(targetGalaxyPos, currentGalaxyPos);
        float distToMove = _interstellarWarpSpeedLY * dt;

        // Stop when close enough to the star (don't go inside it)
        float stopDistanceLY = 0.55f;

        // Arrival is checked before moving, with a 0.001 ly tolerance, so a ship already at the
        // stop radius completes without a zero-length step.
        if (currentDistLY <= stopDistanceLY + 0.001f)
        {
            CompleteInterstellarWarp();
            return;
        }

        // New position
        float remainingDist = MathF.Max(0, currentDistLY - stopDistanceLY);
        // The step is capped at the gap above the stop radius, so the ship never moves inside 0.55
        // ly of the star.
        float actualMove = MathF.Min(distToMove, remainingDist);

        _game.Galaxy.PlayerGalaxyPosition += galaxyDir * actualMove;

        // Update progress
        float newDistLY = Vector3.Distance(targetGalaxyPos, _game.Galaxy.PlayerGalaxyPosition);
        float startDistLY = Vector3.Distance(_game.Galaxy.ActiveStar?.GalaxyPosition ?? Vector3.Zero, targetGalaxyPos);
        // Progress is 1 minus the fraction of the start distance left. For example, start 10 ly
        // and 4 ly remaining gives 0.6. A start distance of 0 leaves the previous progress
        // unchanged.
        if (startDistLY > 0)
        {
            _interstellarWarpProgress = 1f - (newDistLY / startDistLY);
        }
        _game.Galaxy.WarpProgress = _interstellarWarpProgress;

        Quaternion targetRot = Quaternion.CreateFromRotationMatrix(Matrix.CreateWorld(Vector3.Zero, moveDirWorld, Vector3.Up));
        float rotSpeed = 5.0f;
        // Eases the rotation toward the heading built from moveDirWorld and Up. The slerp factor
        // is 5*dt clamped to 1, about 0.083 per frame at 60 fps.
        _playerShip.Rotation = Quaternion.Slerp(_playerShip.Rotation, targetRot, MathHelper.Clamp(rotSpeed * dt, 0f, 1f));

        // Failsafe
        if (newDistLY <= stopDistanceLY + 0.001f)
        {
            CompleteInterstellarWarp();
        }
    }

    /// <summary>
    /// Does nothing without a target. Otherwise it ends travel, starts the exit phase, loads the
    /// target system and places the ship in it.
    /// </summary>
    private void CompleteInterstellarWarp()
    {
        var targetStar = _game.Galaxy.WarpTarget;
        if (targetStar != null)
        {
            _isInterstellarWarping = false;
            _warpExiting = true;
            _warpExitTime = 0f;

            // The direction points from the target star back toward where the ship came from, so
            // the ship appears on its approach side. A near-zero vector falls back to +X.
            Vector3 systemDir = _game.Galaxy.PlayerGalaxyPosition - targetStar.GalaxyPosition;
            if (systemDir.LengthSquared() > 0.0001f)
                systemDir.Normalize();
            else
                systemDir = Vector3.UnitX;

            _game.Galaxy.PlayerGalaxyPosition = targetStar.GalaxyPosition;
            // The galaxy position snaps to the star before loading, so the loaded system and the
            // player's galaxy position agree.
            _game.Galaxy.LoadSolarSystem(targetStar);

            // Force an update of the solar system to ensure star.Position is ready
            if (_game.SolarSystem != null)
            {
                _game.SolarSystem.Update(0.001f); // Tiny update to initialize orbits
            }

            // Special handling for Black Holes: spawn at a different distance
            float spawnDistanceM = 10000000f;
            if (_game.Galaxy.WarpTarget?.Type == StarType.BlackHole)
            {
                spawnDistanceM = 600000f;
            }

            float distWorld = WorldConstants.MetersToWorld(spawnDistanceM);
            // The origin was reset when the warp began, so this local position is also the system
            // position.
            _playerShip.Position = systemDir * distWorld;
        }
    }

    /// <summary>
    /// Resets every warp field, clears the target and tells other players the warp has ended. It
    /// runs once the exit timer reaches WarpExitDuration.
    /// </summary>
    private void FinalizeWarpExit()
    {
        _isInterstellarWarping = false;
        _isWarpCharging = false;
        _interstellarWarpProgress = 0f;
        _interstellarWarpSpeedLY = 0f;
        _warpTime = 0f;
        _warpEngageTime = 0f;
        _warpExitTime = 0f;
        _warpChargeTime = 0f;
        _warpExiting = false;
        _game.Galaxy.IsWarping = false;
        _game.Galaxy.WarpProgress = 0f;
        _game.Galaxy.WarpTarget = null;
        // Every warp ends here, arrived or cancelled, so other players stop showing us as warping.
        // After a cancel there is no active star and the seed is 0, as in SendLocalPlayerState.
        _game.NetworkManager?.SendWarpComplete(_game.Galaxy.ActiveStar?.Seed ?? 0, WorldOrigin.LocalToWorld(_playerShip.WorldPosition).ToVector3());
        // Arrival leaves the ship at rest with no reference body, so it does not inherit motion
        // from the travel phase.
        _shipController.Velocity = Vector3.Zero;
        _shipController.ClearReferenceBody();
    }

    private void CancelInterstellarWarp()
    {
        // During charge alone, cancelling just ends the charge. Otherwise the exit phase starts,
        // and calling it again restarts the exit timer.
        if (_isWarpCharging && !_isInterstellarWarping) { CancelWarpCharge("Canceled"); return; }
        _warpExiting = true;
        _warpExitTime = 0f;
    }

    private void CancelWarpCharge(string reason)
    {
        _isWarpCharging = false;
        _warpChargeTime = 0f;
        _warpEngageTime = 0f;
        // Shake is forced to 0, which also removes shake set by other sources this frame.
        _shakeIntensity = 0f;
    }

    // ============ HYPERWARP UI ============

    private void DrawHyperwarpUI()
    {
        // Draws nothing without a universe, or when there is no target and no hyperwarp in
        // progress.
        if (_game.Universe == null) return;
        var universe = _game.Universe;
        GalaxyData? target = universe.HyperwarpTarget;

        if (target == null && !_isHyperwarping)
            return;

        int w = _graphicsDevice.Viewport.Width;
        int h = _graphicsDevice.Viewport.Height;
        Vector2 center = new Vector2(w / 2f, h / 2f);
        var hyperwarpCharge = _isHyperwarpCharging ? universe.HyperwarpCharge : 0f;
        // The smoothed value moves 10 percent of the way to the real charge each frame, so its
        // speed depends on frame rate.
        _hyperwarpChargeVisual = MathHelper.Lerp(_hyperwarpChargeVisual, hyperwarpCharge, 0.1f);

        var orange = new Color(255, 100, 50);
        var cyan = new Color(50, 200, 255);

        // During the jump the transition effect replaces the panel entirely.
        if (_isHyperwarping)
        {
            DrawHyperwarpTransition(w, h);
            return;
        }

        if (target != null)
        {
            var charge = universe.HyperwarpCharge;
            if (_isHyperwarpCharging || charge > 0.01f)
                DrawHyperwarpChargeEffects(w, h, center, charge);
            // The panel is 20 px taller at full charge to make room for the ready line.
            int panelW = 420, panelH = charge >= 1f ? 130 : 110;
            int panelX = (w - panelW) / 2;
            int panelY = 80;
            if (_isHyperwarpCharging)
            {
                // Panel jitter is up to ±1.5 px at full charge.
                float shake = charge * 3f;
                panelX += (int)((_shakeRandom.NextDouble() - 0.5) * shake);
                panelY += (int)((_shakeRandom.NextDouble() - 0.5) * shake);
            }
            Color panelGlow = Color.Lerp(new Color(10, 5, 20), orange * 0.3f, charge * 0.5f);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(panelX - 3, panelY - 3, panelW + 6, panelH + 6), panelGlow * 0.5f);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, panelY, panelW, panelH), new Color(10, 5, 20, 240));
            float borderPulse = (MathF.Sin(Time.TotalTime * 4f + charge * 10f) + 1f) * 0.5f;
            Color borderColor = Color.Lerp(orange * 0.5f, cyan, charge) * (0.5f + borderPulse * 0.5f);
            int borderW = 2 + (charge >= 1f ? 1 : 0);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, panelY, panelW, borderW), borderColor);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, panelY + panelH - borderW, panelW, borderW), borderColor);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, panelY, borderW, panelH), borderColor);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(panelX + panelW - borderW, panelY, borderW, panelH), borderColor);
            int yOffset = panelY + 12;
            int centerX = panelX + panelW / 2;
            string title = "=== HYPERWARP DRIVE ===";
            Color titleColor = Color.Lerp(orange, cyan, charge);
            // Text is centred on an estimate of 3.5 px per half character, so it is centred only
            // roughly when glyph widths vary.
            _font.DrawTextWithShadow(_spriteBatch, title, new Vector2(centerX - title.Length * 3.5f, yOffset), titleColor, Color.Black);
            yOffset += 20;
            string targetInfo = $"Target: {target.Name} ({target.Type})";
            _font.DrawText(_spriteBatch, targetInfo, new Vector2(centerX - targetInfo.Length * 3.5f, yOffset), Color.LightGray);
            yOffset += 16;
            float distMpc = universe.GetDistanceToGalaxy(target);
            // One megaparsec is taken as 3.26 million light years. For example, 2 Mpc is shown as
            // 6.5M ly.
            float distLY = distMpc * 3260000f;
            string distInfo = $"Distance: {distMpc:F2} Mpc ({distLY / 1000000f:F1}M ly)";
            _font.DrawText(_spriteBatch, distInfo, new Vector2(centerX - distInfo.Length * 3.5f, yOffset), Color.Gray);
            yOffset += 20;
            int barW = panelW - 50, barH = 20;
            int barX = centerX - barW / 2;
            _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, yOffset, barW, barH), new Color(20, 10, 30));
            int segments = 20;
            // Segments are (420-50)/20 = 18 px wide by integer division, with 1 px gaps on each
            // side.
            int segW = barW / segments;
            int filledSegs = (int)(segments * charge);
            for (int i = 0; i < filledSegs; i++)
            {
                float segPct = (float)i / segments;
                Color segColor = Color.Lerp(Color.Orange, cyan, segPct);
                float segPulse = (MathF.Sin(Time.TotalTime * 8f + i * 0.5f) + 1f) * 0.5f;
                segColor *= 0.8f + segPulse * 0.2f;
                int x = barX + i * segW + 1;
                _spriteBatch.Draw(_pixelTexture, new Rectangle(x, yOffset + 1, segW - 2, barH - 2), segColor);
            }
            if (filledSegs < segments)
            {
                // The fractional remainder draws a partial segment at half brightness. For
                // example, charge 0.37 gives 7 full segments and a 0.4 partial segment that is
                // (int)(16*0.4) = 6 px wide.
                float partialSeg = charge * segments - filledSegs;
                if (partialSeg > 0)
                {
                    int x = barX + filledSegs * segW + 1;
                    int partialW = (int)((segW - 2) * partialSeg);
                    Color partialColor = Color.Lerp(Color.Orange, cyan, (float)filledSegs / segments) * 0.5f;
                    _spriteBatch.Draw(_pixelTexture, new Rectangle(x, yOffset + 1, partialW, barH - 2), partialColor);
                }
            }
            // The percentage is truncated, so it shows 100% only at full charge.
            string chargePercent = $"{(int)(charge * 100)}%";
            Color percentColor = charge >= 1f ? Color.White : Color.Lerp(Color.Gray, Color.White, charge);
            _font.DrawTextWithShadow(_spriteBatch, chargePercent, new Vector2(centerX - chargePercent.Length * 3.5f, yOffset + 3), percentColor, Color.Black);
            yOffset += barH + 10;
            if (charge >= 1f)
            {
                float readyPulse = (MathF.Sin(Time.TotalTime * 6f) + 1f) * 0.5f;
                Color readyColor = Color.Lerp(cyan, Color.White, readyPulse);
                string readyText = ">>> HYPERWARP READY - PRESS ENTER <<<";
                _font.DrawTextWithShadow(_spriteBatch, readyText, new Vector2(centerX - readyText.Length * 3.5f, yOffset), readyColor, Color.Black);
            }
            else if (_isHyperwarpCharging)
            {
                // Cycles 0 to 3 dots, advancing three times a second.
                int dotCount = (int)(Time.TotalTime * 3) % 4;
                string dots = "CHARGING HYPERWARP" + new string('.', dotCount);
                Color chargeTextColor = Color.Lerp(Color.Yellow, Color.Orange, (MathF.Sin(Time.TotalTime * 4f) + 1f) * 0.5f);
                _font.DrawText(_spriteBatch, dots, new Vector2(centerX - 90, yOffset), chargeTextColor);
            }
            else
            {
                string hint = "Hold H to charge hyperwarp";
                _font.DrawText(_spriteBatch, hint, new Vector2(centerX - hint.Length * 3.5f, yOffset), Color.Gray);
            }
            yOffset += 18;
            string controlHint = "[U] Universe Map  [Del] Clear Target";
            _font.DrawText(_spriteBatch, controlHint, new Vector2(centerX - controlHint.Length * 3.5f, yOffset), new Color(80, 80, 80));
        }
    }
}
