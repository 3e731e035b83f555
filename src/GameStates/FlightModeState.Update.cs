using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.AI;
using StarmadeRemake.Core;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;
using StarmadeRemake.Networking;

namespace StarmadeRemake.GameStates;

public partial class FlightModeState : IGameState
{
    private void SubscribeToNetworkEvents()
    {
        var nm = _game.NetworkManager;
        if (nm != null)
        {
            nm.OnPlayerJoined += OnRemotePlayerJoined;
            nm.OnPlayerLeft += OnRemotePlayerLeft;
            nm.OnPlayerStateReceived += OnRemotePlayerStateReceived;
            nm.OnShipBlockChanged += OnRemoteShipBlockChanged;
            nm.OnChatMessage += OnChatMessageReceived;
            nm.OnDisconnected += OnNetworkDisconnected;
            nm.OnHostMigration += OnHostMigrated;
            nm.OnShipDataReceived += OnRemoteShipDataReceived;

            // Add any existing remote players
            foreach (var player in nm.Players.Values)
            {
                // Players already known when subscribing get a default ship; ContainsKey skips
                // ones a handler has already created.
                if (!player.IsLocal && !_remoteShips.ContainsKey(player.Id))
                {
                    var remoteShip = new RemoteShip(player.Id);
                    remoteShip.InitializeDefaultShip();
                    _remoteShips[player.Id] = remoteShip;
                }
            }
        }
    }

    private void UnsubscribeFromNetworkEvents()
    {
        var nm = _game.NetworkManager;
        if (nm != null)
        {
            nm.OnPlayerJoined -= OnRemotePlayerJoined;
            nm.OnPlayerLeft -= OnRemotePlayerLeft;
            nm.OnPlayerStateReceived -= OnRemotePlayerStateReceived;
            nm.OnShipBlockChanged -= OnRemoteShipBlockChanged;
            nm.OnChatMessage -= OnChatMessageReceived;
            nm.OnDisconnected -= OnNetworkDisconnected;
            nm.OnHostMigration -= OnHostMigrated;
            nm.OnShipDataReceived -= OnRemoteShipDataReceived;
        }
    }

    /// <summary>
    /// Handle full ship data received from a remote player (for dynamic mesh).
    /// </summary>
    private void OnRemoteShipDataReceived(int playerId, byte[] shipData)
    {
        // Ignore our own ship data
        if (playerId == _game.NetworkManager?.LocalPlayerId)
            return;

        if (!_remoteShips.TryGetValue(playerId, out var remoteShip))
        {
            // Create ship if it doesn't exist yet
            remoteShip = new RemoteShip(playerId);
            // A ship created here is not given the default ship first, since the received data
            // replaces its contents.
            _remoteShips[playerId] = remoteShip;
        }

        // Deserialize the full ship data
        remoteShip.Ship.DeserializeFromBytes(shipData);
        remoteShip.MarkForMeshRebuild();
    }

    /// <summary>
    /// Send the local ship's data to all players (for initial sync).
    /// </summary>
    private void SendLocalShipData()
    {
        var nm = _game.NetworkManager;
        if (nm == null || !nm.IsMultiplayer)
            return;

        var shipData = _playerShip.SerializeToBytes();
        nm.SendShipData(shipData);
    }

    private void OnChatMessageReceived(int playerId, string message)
    {
        string playerName = _game.NetworkManager?.Players.TryGetValue(playerId, out var player) == true
            ? player.Name
            : "Unknown";
        AddChatMessage(playerName, message);
    }

    private void OnNetworkDisconnected()
    {
        AddChatMessage("System", "Disconnected from server.");
        // The session is over, so no other player's ship is left drawn.
        foreach (var remoteShip in _remoteShips.Values)
            remoteShip.Dispose();
        _remoteShips.Clear();
    }

    private void OnHostMigrated(int newHostId)
    {
        var nm = _game.NetworkManager;
        if (nm?.IsHost == true)
        {
            AddChatMessage("System", "You are now the host.");
        }
        else if (nm?.Players.TryGetValue(newHostId, out var newHost) == true)
        {
            AddChatMessage("System", $"{newHost.Name} is now the host.");
        }
    }

    private void AddChatMessage(string playerName, string message)
    {
        _chatMessages.Add(new ChatMessage
        {
            PlayerName = playerName,
            Message = message,
            TimeReceived = Time.TotalTime
        });

        // Keep only the last N messages
        while (_chatMessages.Count > MaxChatMessages)
            _chatMessages.RemoveAt(0);

        // Reset fade timer when new message arrives
        _chatFadeTimer = ChatFadeDelay; // Show for 8 seconds
    }

    private void UpdateChatInput()
    {
        // Simple keyboard text input
        var pressedKeys = InputManager.GetPressedKeys();
        foreach (var key in pressedKeys)
        {
            if (InputManager.IsKeyPressed(key))
            {
                if (key == Keys.Escape)
                {
                    _chatInputActive = false;
                    _chatInput = "";
                    InputManager.CaptureMouse();
                    _game.IsMouseVisible = false;
                    return;
                }

                if (key == Keys.Enter)
                {
                    if (!string.IsNullOrWhiteSpace(_chatInput))
                    {
                        _game.NetworkManager?.SendChatMessage(_chatInput);
                    }
                    _chatInput = "";
                    _chatInputActive = false;
                    InputManager.CaptureMouse();
                    _game.IsMouseVisible = false;
                    return;
                }

                if (key == Keys.Back && _chatInput.Length > 0)
                {
                    _chatInput = _chatInput.Substring(0, _chatInput.Length - 1);
                    continue;
                }

                // Add character if it's a printable key
                if (_chatInput.Length < 100)
                {
                    char? c = KeyToChar(key, InputManager.IsKeyDown(Keys.LeftShift) || InputManager.IsKeyDown(Keys.RightShift));
                    if (c.HasValue)
                        _chatInput += c.Value;
                }
            }
        }
    }

    private char? KeyToChar(Keys key, bool shift)
    {
        // Letters
        if (key >= Keys.A && key <= Keys.Z)
        {
            char c = (char)('a' + (key - Keys.A));
            return shift ? char.ToUpper(c) : c;
        }

        // Numbers
        if (key >= Keys.D0 && key <= Keys.D9)
            return (char)('0' + (key - Keys.D0));

        // Numpad numbers
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
            return (char)('0' + (key - Keys.NumPad0));

        // Common punctuation and space
        switch (key)
        {
            case Keys.Space: return ' ';
            case Keys.OemPeriod: return '.';
            case Keys.OemComma: return ',';
            case Keys.OemMinus: return '-';
            // Keys not listed here, such as OemMinus with Shift, give only their unshifted
            // character.
            case Keys.OemPlus: return shift ? '+' : '=';
            case Keys.OemQuestion: return shift ? '?' : '/';
            case Keys.OemSemicolon: return shift ? ':' : ';';
            case Keys.OemQuotes: return shift ? '"' : '\'';
        }

        return null;
    }

    private void OnRemotePlayerJoined(NetworkedPlayer player)
    {
        if (player.IsLocal) return;

        // Create a remote ship for this player if it doesn't exist yet
        if (!_remoteShips.ContainsKey(player.Id))
        {
            var remoteShip = new RemoteShip(player.Id);
            remoteShip.InitializeDefaultShip();
            _remoteShips[player.Id] = remoteShip;
            // Our full ship is sent each time a new remote ship is created, so late joiners get
            // our layout as well as our state.
            SendLocalShipData();
        }
    }

    private void OnRemotePlayerLeft(NetworkedPlayer player)
    {
        if (_remoteShips.TryGetValue(player.Id, out var remoteShip))
        {
            remoteShip.Dispose();
            // The ship is disposed before it leaves the map so its resources are freed only once.
            _remoteShips.Remove(player.Id);
        }
    }

    private void OnRemotePlayerStateReceived(NetworkedPlayer player)
    {
        if (player.IsLocal) return;

        if (!_remoteShips.TryGetValue(player.Id, out var remoteShip))
        {
            // Create a new remote ship for this player
            remoteShip = new RemoteShip(player.Id);
            remoteShip.InitializeDefaultShip();
            _remoteShips[player.Id] = remoteShip;
            SendLocalShipData();
        }

        // Update the remote ship state
        remoteShip.OnNetworkStateReceived(
            player.Position,
            player.Rotation,
            player.Velocity,
            player.ThrusterState
        );
    }

    private void OnRemoteShipBlockChanged(int playerId, int chunkId, Vector3 blockPos, ushort blockType)
    {
        // Ignore our own block changes (we already applied them locally)
        if (playerId == _game.NetworkManager!.LocalPlayerId)
            return;

        if (_remoteShips.TryGetValue(playerId, out var remoteShip))
        {
            // The position is truncated to whole block coordinates; changes for players without a
            // remote ship are dropped.
            remoteShip.ApplyBlockChange(new Point3((int)blockPos.X, (int)blockPos.Y, (int)blockPos.Z), blockType);
        }
    }

    public void Update(GameTime gameTime)
    {
        // High-resolution performance profiling
        _profileStopwatch.Restart();
        // The local Profile helper measures from this mark and advances it on each call, so every
        // label records only the time since the previous label, not since frame start.
        long lastTicks = _profileStopwatch.ElapsedTicks;

        // Helper to record timing
        void Profile(string name)
        {
            long now = _profileStopwatch.ElapsedTicks;
            double ms = (now - lastTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            _profileTimings[name] = ms;

            // Smooth the value with exponential moving average
            if (!_profileTimingsSmoothed.ContainsKey(name))
                _profileTimingsSmoothed[name] = ms;
            else
                _profileTimingsSmoothed[name] = _profileTimingsSmoothed[name] * 0.9 + ms * ProfileSmoothFactor;

            lastTicks = now;
        }

        // Frame delta time
        float realDt = Time.DeltaTime;

        // Global F3 toggle - works regardless of chat input state
        if (InputManager.IsKeyPressed(Keys.F3))
            _showProfiling = !_showProfiling;

        // Update custom UI system
        _uiSystem?.Update(realDt);
        _uiSystem?.HandleInput();
        Profile("UI System");

        // Update chat message fade timer
        if (_chatFadeTimer > 0)
            _chatFadeTimer -= realDt;

        // Update UI displays before handling inputs to keep everything snappy
        UpdateUI();
        Profile("UpdateUI");

        // Handle chat input if active
        if (_chatInputActive)
        {
            UpdateChatInput();
            // Still update minimal systems
            UpdateCamera(realDt);
            UpdateMultiplayer(realDt);
            // While typing chat, only camera and network keep running: ship input, physics, combat
            // and AI are frozen, and the profiler stop and total-time record at the end of Update
            // are skipped for this frame.
            return;
        }

        // Open chat input in multiplayer mode
        if (InputManager.IsKeyPressed(Keys.T))
        {
            if (_game.NetworkManager?.IsMultiplayer == true)
            {
                _chatInputActive = true;
                _chatFadeTimer = ChatFadeDelay; // Keep chat visible
                InputManager.ReleaseMouse(); // Release mouse for chat input
                _game.IsMouseVisible = true;
                // Returning here keeps the T press from also being read as flight input on the
                // frame chat opens.
                return;
            }
        }

        // Toggle player list with Ctrl+Tab
        if (InputManager.IsKeyPressed(Keys.Tab))
        {
            // Tab is checked twice per frame: here with Ctrl for the player list, and further down
            // without Ctrl for mouse capture; the Ctrl test in each keeps the two actions apart.
            if (InputManager.IsKeyDown(Keys.LeftControl) || InputManager.IsKeyDown(Keys.RightControl))
            {
                if (_game.NetworkManager?.IsMultiplayer == true)
                {
                    _showPlayerList = !_showPlayerList;
                }
            }
        }

        // Skip regular updates if in interstellar warp (physics runs in warp drive scene)
        if (_isInterstellarWarping || _isWarpCharging)
        {
            // Warp has its own physics, so local thrust, gravity, collision and combat are
            // skipped; Tab mouse capture and later keys are also unreachable during warp.
            UpdateInterstellarWarp(realDt);
            // Still update camera for third-person view
            UpdateCamera(realDt);
            return;
        }

        // Mouse capture toggle with Tab (Ctrl+Tab is the player list)
        if (InputManager.IsKeyPressed(Keys.Tab))
        {
            if (!InputManager.IsKeyDown(Keys.LeftControl) && !InputManager.IsKeyDown(Keys.RightControl))
            {
                InputManager.ToggleMouseCapture();
                _game.IsMouseVisible = !InputManager.IsMouseCaptured;
            }
        }

        // Toggle first person mode
        if (InputManager.IsKeyPressed(Keys.V))
        {
            _firstPersonMode = !_firstPersonMode;
        }

        // Toggle system chart/map with K key
        if (InputManager.IsKeyPressed(Keys.K))
        {
            _showSystemChart = !_showSystemChart;
            if (_showSystemChart)
                _systemChartSelectionIndex = 0;
        }

        // Free look while Alt is held
        if (InputManager.IsKeyDown(Keys.LeftAlt) || InputManager.IsKeyDown(Keys.RightAlt))
        {
            if (!_freeLookActive)
            {
                _freeLookActive = true;
                // Free-look angles reset only on the frame Alt goes down, so the view always
                // starts from straight ahead and is dropped again when Alt is released.
                _freeLookYaw = 0f;
                _freeLookPitch = 0f;
            }
            if (InputManager.IsMouseCaptured)
            {
                var mouseDelta = InputManager.MouseDelta;
                _freeLookYaw -= mouseDelta.X * 0.003f;
                _freeLookPitch -= mouseDelta.Y * 0.003f;
                // Pitch stays 0.1 rad short of straight up or down, so the look direction never
                // lines up with the up vector.
                _freeLookPitch = MathHelper.Clamp(_freeLookPitch, -MathHelper.PiOver2 + 0.1f, MathHelper.PiOver2 - 0.1f);
            }
        }
        else
        {
            _freeLookActive = false;
            _freeLookYaw = 0f;
            _freeLookPitch = 0f;
            // Mouse look (only when captured)
            if (InputManager.IsMouseCaptured)
            {
                var mouseDelta = InputManager.MouseDelta;
                _shipController.ApplyMouseLook(mouseDelta.X, mouseDelta.Y, 0.002f);
            }
        }

        // Ship rotation (Q/E for roll) - directly rotates the ship
        var rotation = Vector3.Zero;
        if (InputManager.IsKeyDown(Keys.Q))
            rotation.Z -= 1; // Roll left
        if (InputManager.IsKeyDown(Keys.E))
            rotation.Z += 1; // Roll right

        if (rotation != Vector3.Zero)
        {
            // manual input breaks out of autopilot
            if (_localBoostAutoPilot)
            {
                _localBoostAutoPilot = false;
                _localBoostTarget = null;
            }
            _shipController.ApplyRotation(rotation, realDt);
        }

        // Ship thrust (WASD + Space/Ctrl)
        // W = forward, S = backward
        // A/D = strafe left/right
        // Shift = boost, Space = up (hold Space while boosting for warp)
        var thrust = Vector3.Zero;
        if (InputManager.IsKeyDown(Keys.W))
            thrust.Z += 1;
        if (InputManager.IsKeyDown(Keys.S))
            thrust.Z -= 1;
        if (InputManager.IsKeyDown(Keys.D))
            thrust.X += 1;
        if (InputManager.IsKeyDown(Keys.A))
            thrust.X -= 1;

        // Shift = boost, Space+Shift = warp
        bool isBoosting = InputManager.IsKeyDown(Keys.LeftShift) || InputManager.IsKeyDown(Keys.RightShift);
        bool isSpaceHeld = InputManager.IsKeyDown(Keys.Space);

        // Shift plus Space means warp, so Space gives no upward thrust in that case; Shift alone
        // is a regular boost.
        bool isWarping = isBoosting && isSpaceHeld;
        bool isRegularBoosting = isBoosting && !isWarping;

        // Ctrl = downward thrust, Space alone = upward thrust (only when not warping)
        if (InputManager.IsKeyDown(Keys.LeftControl))
            thrust.Y -= 1;
        if (isSpaceHeld && !isWarping)
            thrust.Y += 1;

        // manual input breaks out of autopilot
        if (thrust != Vector3.Zero || isRegularBoosting || isWarping)
        {
            if (_localBoostAutoPilot)
            {
                _localBoostAutoPilot = false;
                _localBoostTarget = null;
            }
        }

        bool isThrusting = thrust != Vector3.Zero;
        if (isThrusting)
        {
            _shipController.ApplyThrust(thrust, realDt);
            SpawnThrusterParticles(thrust);
        }

        // Use the boost system: Boost = faster normal speed, Warp = destination warp
        _shipController.SetBoost(isRegularBoosting, realDt);
        if (isRegularBoosting)
        {
            _shipController.ApplyBoostThrust(realDt);
            isThrusting = true;
        }

        // Set warp state and apply warp thrust
        _shipController.SetWarp(isWarping, realDt);
        if (isWarping)
        {
            _shipController.ApplyWarpThrust(realDt);
            isThrusting = true;
        }

        // Calculate thruster intensity: 1.0 for warp, 0.7 for boost, thrust magnitude for regular
        float thrusterIntensity = isThrusting ? (isWarping ? 1.0f : isRegularBoosting ? 0.7f : thrust.Length()) : 0f;
        _game.AudioManager.SetThrusting(isThrusting, thrusterIntensity);

        // Local boost autopilot: if enabled and target exists
        if (_localBoostAutoPilot && _localBoostTarget != null)
        {
            var targetRelative = _localBoostTarget.WorldPosition.ToRelativeVector3(_playerShip.WorldPosition);
            float distance = targetRelative.Length();

            float planetRadius = _localBoostTarget.Radius;
            // The stop distance is measured from the planet centre: radius plus twice the radius,
            // limited to between 200 km and 20,000 km in world units. For a 1,000 km radius planet
            // this is 1,000 + 2,000 = 3,000 km from the centre.
            float planetBlocksRadius = planetRadius * 2f; // 2x planet radius = max block effect distance

            // Arrival distance above the surface, clamped between 200km and 20,000km
            float minApproachDistanceWorld = WorldConstants.MetersToWorld(200_000f);
            float maxApproachDistanceWorld = WorldConstants.MetersToWorld(20_000_000f);
            float approachDistance = MathHelper.Clamp(planetBlocksRadius, minApproachDistanceWorld, maxApproachDistanceWorld);

            float stopDistance = planetRadius + approachDistance;

            if (distance < stopDistance)
            {
                // Arrived: stop and disable autopilot
                _localBoostAutoPilot = false;
                _localBoostTarget = null;
                // On arrival speed is cut to 20% rather than zeroed, so the ship keeps drifting
                // slowly.
                _shipController.Velocity *= 0.2f;
            }
            else
            {
                // Head toward the target at boost speed
                var desiredDir = targetRelative / distance;

                float maxBoostSpeed = WorldConstants.MetersToWorld(100_000f);
                var desiredVelocity = desiredDir * maxBoostSpeed;

                // Smoothly blend velocity toward target
                float blendFactor = MathHelper.Clamp(0.5f * realDt, 0f, 1f);
                _shipController.Velocity = Vector3.Lerp(_shipController.Velocity, desiredVelocity, blendFactor);

                // Orient ship forward vector toward target
                var targetOrientation = Quaternion.CreateFromRotationMatrix(
                    Matrix.CreateWorld(Vector3.Zero, -desiredDir, Vector3.Up));
                float rotationSpeed = MathHelper.Clamp(2.5f * realDt, 0f, 1f);
                _playerShip.Rotation = Quaternion.Slerp(_playerShip.Rotation, targetOrientation, rotationSpeed);
            }
        }

        // Update boost/warp visual effects (including autopilot, but NOT for normal thrust)
        bool autoPilotActive = _localBoostAutoPilot && _localBoostTarget != null;
        if (isRegularBoosting || isWarping || autoPilotActive)
        {
            // Gradually increase shake intensity
            float targetIntensity = isWarping ? 1.0f : (isRegularBoosting ? 0.5f : 0.3f);
            // The lerp factor is dt times 3 rising and dt times 5 falling, so the shake fades out
            // faster than it builds; a dt above a third of a second jumps straight to the target.
            _boostWarpShakeIntensity = MathHelper.Lerp(_boostWarpShakeIntensity, targetIntensity, realDt * 3.0f);
        }
        else
        {
            // Fade out shake when not boosting or autopilot
            _boostWarpShakeIntensity = MathHelper.Lerp(_boostWarpShakeIntensity, 0f, realDt * 5.0f);
        }
        Profile("Input Handling");

        // Apply planetary gravity (skip during warp and boost)
        if (!_shipController.IsWarping && !_shipController.IsBoosting)
        {
            ApplyPlanetaryGravity(realDt);
        }
        Profile("Gravity");

        // Update ship physics
        var shipPrePos = _playerShip.Position;
        _shipController.Update(realDt);
        Profile("Ship Physics");

        // Collision detection with mesh planets (capsule sweep - continuous collision)
        if (_nearestMeshPlanet != null)
            CheckAndResolveCollision(shipPrePos, realDt);
        Profile("Collision");

        CheckWormholeTeleportation(realDt);

        // Update thruster particles
        _thrusterParticles.SetShipSpeed(_shipController.Speed);
        _thrusterParticles.Update(realDt, _camera.WorldPosition);
        Profile("Particles");

        // Update camera
        UpdateCamera(realDt);
        Profile("Camera");

        // Floating origin world recentering (prevents precision loss at huge distances)
        CheckWorldRecenter();
        Profile("World Recenter");

        // Sonic boom update
        bool nearSurface = false;
        if (_nearestMeshPlanet != null)
        {
            float closeRange = _nearestMeshPlanet.Radius * 0.25f;
            // A negative altitude counts as not near the surface; near means within a quarter of
            // the planet radius.
            nearSurface = _planetAltitude >= 0f && _planetAltitude <= closeRange;
        }
        _sonicBoomRenderer.Update(
            _playerShip.WorldPosition,
            _playerShip.Rotation,
            _playerShip.GetMaxDimension(),
            _shipController.Speed,
            _camera.WorldPosition,
            realDt,
            nearSurface);
        Profile("Sonic Boom");

        // Mode switches
        if (InputManager.IsKeyPressed(Keys.B))
            _game.StateManager.SwitchTo<BuildModeState>();
        // Build mode does not return, so the rest of this frame still runs after the switch; EVA
        // returns at once.
        if (InputManager.IsKeyPressed(Keys.F))
        {
            _game.StateManager.SwitchTo<EVAModeState>();
            return;
        }

        // Brake: X to apply deceleration
        if (InputManager.IsKeyDown(Keys.X))
        {
            float metersPerSecond = WorldConstants.WorldToMeters(_shipController.Speed);

            // Apply stronger brake the faster you go
            float brakeFactor = (metersPerSecond > 1000) ? 0.9f : (metersPerSecond > 100) ? 0.93f : 0.95f;
            _shipController.Velocity *= brakeFactor;
            _shipController.AngularVelocity *= 0.9f;

            // Snap to zero when very slow
            if (metersPerSecond < 1.0f)
                _shipController.Velocity = Vector3.Zero;
        }

        // Time warp controls
        if (InputManager.IsKeyPressed(Keys.OemComma) && _timeWarpIndex > 0)
        {
            _timeWarpIndex--;
            if (_game.SolarSystem != null)
                _game.SolarSystem.TimeScale = _timeWarpLevels[_timeWarpIndex];
        }
        if (InputManager.IsKeyPressed(Keys.OemPeriod) && _timeWarpIndex < _timeWarpLevels.Length - 1)
        {
            _timeWarpIndex++;
            if (_game.SolarSystem != null)
                _game.SolarSystem.TimeScale = _timeWarpLevels[_timeWarpIndex];
        }

        // Map states
        if (InputManager.IsKeyPressed(Keys.J) && !_isInterstellarWarping)
        {
            // A map state is only switched to when it is registered; otherwise the key does
            // nothing.
            if (_game.StateManager.GetState<GalaxyMapState>() != null)
            {
                _game.StateManager.SwitchTo<GalaxyMapState>();
                return;
            }
        }
        if (InputManager.IsKeyPressed(Keys.M) && !_isInterstellarWarping)
        {
            if (_game.StateManager.GetState<SolarSystemMapState>() != null)
            {
                _game.StateManager.SwitchTo<SolarSystemMapState>();
                return;
            }
        }
        if (InputManager.IsKeyPressed(Keys.U) && !_isInterstellarWarping && !_isHyperwarping)
        {
            if (_game.StateManager.GetState<UniverseMapState>() != null)
            {
                _game.StateManager.SwitchTo<UniverseMapState>();
                return;
            }
        }

        // Hyperwarp jump sequence
        UpdateHyperwarp(realDt);
        Profile("Hyperwarp");

        // Interstellar warp sequence
        UpdateInterstellarWarp(realDt);
        Profile("Interstellar Warp");

        if (_showSystemChart)
        {
            // Handle system chart navigation
            HandleSystemChartInput();
        }

        // Mining system
        UpdateMiningBeam(realDt);
        Profile("Mining");

        // Black hole proximity effects
        UpdateBlackHoleProximity(realDt);
        Profile("Black Hole");

        // Combat update (turrets + projectiles)
        UpdateCombat(realDt);
        Profile("Combat");

        // AI ships update
        UpdateAIShips(realDt);
        Profile("AI Ships");

        // Multiplayer update
        UpdateMultiplayer(realDt);
        Profile("Multiplayer");

        // Inventory capacity refresh (scans cargo bays for volume)
        UpdateInventoryCapacity();
        Profile("Inventory");

        // Record total update time
        _profileStopwatch.Stop();
        _totalUpdateTime = _profileStopwatch.Elapsed.TotalMilliseconds;
        _totalUpdateTimeSmoothed = _totalUpdateTimeSmoothed * 0.9 + _totalUpdateTime * ProfileSmoothFactor;
    }

    private void UpdateCombat(float dt)
    {
        // Combat sub-profiling
        long combatLastTicks = _profileStopwatch.ElapsedTicks;
        void ProfileCombat(string name)
        {
            long now = _profileStopwatch.ElapsedTicks;
            double ms = (now - combatLastTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            string key = "Combat:" + name;
            _profileTimings[key] = ms;
            if (!_profileTimingsSmoothed.ContainsKey(key))
                _profileTimingsSmoothed[key] = ms;
            else
                _profileTimingsSmoothed[key] = _profileTimingsSmoothed[key] * 0.9 + ms * ProfileSmoothFactor;
            combatLastTicks = now;
        }

        // Update turret blocks (rescan if dirty)
        _playerShip.UpdateTurretsIfDirty();
        ProfileCombat("Turret Dirty Check");
        var turrets = _playerShip.TurretController;
        // The turret rescan happens first so a ship that has lost all turrets stops here before
        // any target lists are built; projectiles are then also not updated this frame.
        if (turrets == null) return;

        // Toggle auto-target with G key
        if (InputManager.IsKeyPressed(Keys.G))
        {
            _combatAutoTarget = !_combatAutoTarget;
            if (_combatAutoTarget)
            {
                turrets.ClearManualTarget();
            }
            else
            {
                turrets.GlobalAutoTarget = false;
                // Turning auto-target off sets the manual target at once, so turrets do not keep
                // the old automatic target until the next frame.
                _manualTargetPoint = GetMouseWorldPosition();
                if (_manualTargetPoint.HasValue)
                    turrets.SetManualTarget(_manualTargetPoint.Value);
            }
        }

        // In manual mode, update target position with mouse movement
        if (!_combatAutoTarget)
        {
            _manualTargetPoint = GetMouseWorldPosition();
            if (_manualTargetPoint.HasValue)
                turrets.ManualTargetPosition = _manualTargetPoint.Value;
        }

        // In manual mode, fire on left mouse click
        if (!_combatAutoTarget && InputManager.IsLeftMousePressed())
        {
            turrets.FireAll();
        }

        // Update potential PvP targets (remote ships)
        turrets.PotentialTargets.Clear();
        turrets.TargetVelocities.Clear();
        foreach (var remoteShip in _remoteShips.Values)
        {
            turrets.PotentialTargets.Add(remoteShip.Ship);
            turrets.TargetVelocities[remoteShip.Ship] = remoteShip.Velocity;
        }

        // Add AI ships as potential targets for turrets (hostile ones only)
        foreach (var aiShip in _aiShips)
        {
            if (!aiShip.IsDestroyed && aiShip.Faction == AIFaction.Hostile)
            {
                turrets.PotentialTargets.Add(aiShip.Ship);
                turrets.TargetVelocities[aiShip.Ship] = aiShip.Controller.Velocity;
            }
        }

        // Clear and rebuild target lists
        // Player is included in TargetShips so incoming AI projectiles can hit the local ship
        _projectileManager.TargetShips.Clear();
        _projectileManager.ShipToAIShip.Clear();
        // Add local player ship first so AI projectiles can damage it
        _projectileManager.TargetShips.Add(_playerShip);

        // Add remote players
        foreach (var remoteShip in _remoteShips.Values)
        {
            _projectileManager.TargetShips.Add(remoteShip.Ship);
        }

        // Add AI ships
        foreach (var aiShip in _aiShips)
        {
            if (!aiShip.IsDestroyed)
            {
                _projectileManager.TargetShips.Add(aiShip.Ship);
                _projectileManager.ShipToAIShip[aiShip.Ship] = aiShip;
            }
        }
        ProfileCombat("Target Lists");

        // Update turret controller
        turrets.Update(dt);
        ProfileCombat("Turret Update");

        // Update projectiles (includes collision detection)
        _projectileManager.Update(dt);
        ProfileCombat("Projectiles");
    }

    private Vector3? GetMouseWorldPosition()
    {
        // Get the direction the camera/ship is facing
        var shipForward = _camera.Forward;

        // Target point 500 units ahead of the ship
        float manualTargetDistance = 500f;
        // The point is a fixed 500 units ahead along the camera forward, not the mouse cursor, and
        // it is never null.
        var targetPoint = _playerShip.Position + (shipForward * manualTargetDistance);

        return targetPoint;
    }

    private void UpdateMultiplayer(float dt)
    {
        var nm = _game.NetworkManager;

        // Skip if not in multiplayer
        if (nm == null || !nm.IsMultiplayer)
            return;

        // Multiplayer profiling
        long mpLastTicks = _profileStopwatch.ElapsedTicks;
        void ProfileMP(string name)
        {
            long now = _profileStopwatch.ElapsedTicks;
            double ms = (now - mpLastTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            string key = "MP:" + name;
            _profileTimings[key] = ms;
            if (!_profileTimingsSmoothed.ContainsKey(key))
                _profileTimingsSmoothed[key] = ms;
            else
                _profileTimingsSmoothed[key] = _profileTimingsSmoothed[key] * 0.9 + ms * ProfileSmoothFactor;
            mpLastTicks = now;
        }

        // Update remote ships
        foreach (var remoteShip in _remoteShips.Values)
        {
            remoteShip.Update(dt);

            // If remote ship's ship data changed, rebuild its meshes
            if (remoteShip.NeedsMeshRebuild)
            {
                // A changed remote ship is handled by marking every chunk dirty for the mesh
                // builder, then clearing its flag so this happens once per change.
                foreach (var chunk in remoteShip.Ship.Chunks.Values)
                {
                    chunk.IsDirty = true;
                }
                remoteShip.MarkMeshesBuilt();
            }
        }
        ProfileMP($"Remote Ships ({_remoteShips.Count})");

        // Send local player state periodically
        _networkStateSendTimer += dt;
        if (_networkStateSendTimer >= NetworkStateSendInterval)
        {
            // The timer is reset to zero, not reduced by the interval, so any overshoot is lost
            // and the real send rate is a little lower than the interval suggests.
            _networkStateSendTimer = 0f;
            SendLocalPlayerState();
            ProfileMP("Send State");
        }
    }

    private void UpdateAIShips(float dt)
    {
        // AI ships sub-profiling
        long aiLastTicks = _profileStopwatch.ElapsedTicks;
        double totalBehaviorMs = 0;
        double totalMeshMarkMs = 0;

        // Update all AI ships and remove destroyed ones
        for (int i = _aiShips.Count - 1; i >= 0; i--)
        {
            var aiShip = _aiShips[i];
            if (aiShip.IsDestroyed)
            {
                aiShip.Dispose();
                _aiShips.RemoveAt(i);
            }
            else
            {
                // Target the local player ship
                aiShip.SetTarget(_playerShip, _shipController.Velocity);

                // Hostile AI ship turrets only target the local player ship
                if (aiShip.Ship.TurretController != null)
                {
                    aiShip.Ship.TurretController.PotentialTargets.Clear();
                    if (aiShip.Faction == AIFaction.Hostile)
                    {
                        aiShip.Ship.TurretController.PotentialTargets.Add(_playerShip);
                    }
                }

                aiShip.Update(dt);

                // Measure behavior update time
                long aiBehaviorEnd = _profileStopwatch.ElapsedTicks;
                // Behaviour time includes the target and turret setup above; time from removing a
                // destroyed ship is also folded into the next ship's behaviour time.
                totalBehaviorMs += (aiBehaviorEnd - aiLastTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                aiLastTicks = aiBehaviorEnd;

                // Rebuild meshes if the AI ship changed
                if (aiShip.NeedsMeshRebuild)
                {
                    foreach (var chunk in aiShip.Ship.Chunks.Values)
                    {
                        chunk.IsDirty = true;
                    }
                    aiShip.MarkMeshesBuilt();

                    long aiMeshEnd = _profileStopwatch.ElapsedTicks;
                    totalMeshMarkMs += (aiMeshEnd - aiLastTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                    aiLastTicks = aiMeshEnd;
                }
            }
        }

        // Record aggregated timings so they appear in F3 profiler
        void ProfileAISub(string name, double ms)
        {
            var key = "AI:" + name;
            _profileTimings[key] = ms;
            if (!_profileTimingsSmoothed.ContainsKey(key))
                _profileTimingsSmoothed[key] = ms;
            else
                _profileTimingsSmoothed[key] = _profileTimingsSmoothed[key] * 0.9 + ms * ProfileSmoothFactor;
        }

        // The behaviour key includes the ship count, so each count makes its own entry in the
        // timing tables.
        ProfileAISub($"Behavior ({_aiShips.Count})", totalBehaviorMs);
        ProfileAISub("Mesh Marking", totalMeshMarkMs);

        // Update spawner (check for spawns/despawns) - during normal flight
        if (_aiSpawner != null)
        {
            long spawnStart = _profileStopwatch.ElapsedTicks;
            var newShips = _aiSpawner.Update(dt, _playerShip.Position);
            if (newShips.Count > 0)
            {
                // Spawned ships are added after the loop, so they are first updated on the next
                // frame.
                _aiShips.AddRange(newShips);
            }
            double spawnMs = (_profileStopwatch.ElapsedTicks - spawnStart) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            ProfileAISub("Spawner", spawnMs);
        }
    }

    /// <summary>
    /// Disposes and removes all current AI ships, then adds the active system's own set from the
    /// spawner, which is kept and created only if missing.
    /// </summary>
    private void SpawnAIShipsForSystem()
    {
        // Clear old AI ships
        foreach (var aiShip in _aiShips)
        {
            aiShip.Dispose();
        }
        _aiShips.Clear();

        // Ensure spawner exists
        if (_aiSpawner == null)
        {
            _aiSpawner = new AISpawner(_projectileManager);
        }

        // The galaxy's active system, whose star gives the seed in Enter. A load switches it
        // before Game1.SolarSystem follows on the next update.
        var system = _game.Galaxy?.ActiveSystem;
        if (system != null)
        {
            // A fresh system (New Game, a load) is placed only by Game1's next updates: the first
            // moves the planets about the star, the second the moons about their planets. Two zero
            // steps do that now, so no ship is placed around a body that has not moved yet.
            system.Update(0f);
            system.Update(0f);
            _aiShips.AddRange(_aiSpawner.SpawnForSystem(system, _playerShip.Position));
        }
    }
}
