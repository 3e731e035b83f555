using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.AI;
using StarmadeRemake.Core;
using StarmadeRemake.Networking;
using StarmadeRemake.Rendering;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;

namespace StarmadeRemake.GameStates;

/// <summary>
/// Flight mode - the 3-D pass and the drawing helpers.
/// </summary>
public partial class FlightModeState : IGameState
{
    /// <summary>
    /// Game1 has drawn the sky, the bodies, the mesh planets and the wormholes before this runs.
    /// Flight adds what it owns: the voxel planets and the ships first, while depth is written,
    /// then the additive effects, which only read depth so solid things still hide them.
    /// </summary>
    public void Draw(GameTime gameTime)
    {
        // Voxel planets of the system (Game1 draws only the mesh planets)
        if (_game.SolarSystem != null && _voxelPlanetRenderer != null)
        {
            foreach (var voxelPlanet in _game.SolarSystem.VoxelPlanets)
            {
                _voxelPlanetRenderer.Draw(voxelPlanet, _camera);
            }
        }

        // Player ship, lit by the system's star from where it is
        _game.UpdateShipSunDirection(_playerShip.Position);
        _shipRenderer.Draw(_playerShip, _camera);

        foreach (var aiShip in _aiShips)
        {
            if (aiShip.IsDestroyed) continue;
            _game.UpdateShipSunDirection(aiShip.Ship.Position);
            _shipRenderer.Draw(aiShip.Ship, _camera);
        }

        // Other players' ships. A player in another system, or warping between systems, has a
        // position that belongs to that other system, so the ship is not shown here; the solar
        // system map leaves such players out the same way.
        var nm = _game.NetworkManager;
        int currentSystemSeed = _game.Galaxy?.ActiveStar?.Seed ?? 0;
        foreach (var remoteShip in _remoteShips.Values)
        {
            if (nm != null && nm.Players.TryGetValue(remoteShip.PlayerId, out var player) && !player.IsInSameSystem(currentSystemSeed))
                continue;
            _game.UpdateShipSunDirection(remoteShip.Ship.Position);
            _shipRenderer.Draw(remoteShip.Ship, _camera);
        }

        if (_projectileManager != null)
            _projectileRenderer?.Draw(_projectileManager.Projectiles, _camera);

        _graphicsDevice.BlendState = BlendState.Additive;
        _graphicsDevice.DepthStencilState = DepthStencilState.DepthRead;
        _graphicsDevice.RasterizerState = RasterizerState.CullNone;

        // Mining beam: a flat ribbon from the ship to the asteroid, turned toward the camera and
        // coloured by the resource, bright along its middle and fading to its edges.
        if (_isMining && _miningTarget != null && _miningBeamEffect != null)
        {
            Vector3 start = _playerShip.WorldPosition.ToRelativeVector3(_camera.WorldPosition);
            Vector3 end = _miningTarget.WorldPosition.ToRelativeVector3(_camera.WorldPosition);
            // Positions are camera-relative, so the midpoint is also the direction to the camera.
            Vector3 side = Vector3.Cross(end - start, (start + end) * 0.5f);
            if (side.LengthSquared() > 0f)
            {
                float pulse = 0.75f + 0.25f * MathF.Sin(_miningBeamTime * 20f);
                side = Vector3.Normalize(side) * (_playerShip.GetMaxDimension() * 0.05f * pulse);
                Color core = _miningTarget.ResourceContent.HasValue
                    ? ResourceProperties.GetColor(_miningTarget.ResourceContent.Value)
                    : HudAccent;
                core = Color.Lerp(core, Color.White, 0.3f * pulse);

                var beam = new[]
                {
                    new VertexPositionColor(start - side, Color.Transparent),
                    new VertexPositionColor(start, core),
                    new VertexPositionColor(start + side, Color.Transparent),
                    new VertexPositionColor(end - side, Color.Transparent),
                    new VertexPositionColor(end, core),
                    new VertexPositionColor(end + side, Color.Transparent)
                };
                short[] beamIndices = { 0, 1, 3, 1, 4, 3, 1, 2, 4, 2, 5, 4 };

                _miningBeamEffect.World = Matrix.Identity;
                _miningBeamEffect.View = _camera.ViewMatrix;
                _miningBeamEffect.Projection = _camera.ProjectionMatrix;
                foreach (var pass in _miningBeamEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, beam, 0, beam.Length, beamIndices, 0, 4);
                }
            }
        }

        // Warp ring around the nose during an interstellar jump. Charging: one ring gathers ahead
        // of the ship, widening and brightening with the charge. Travel: rings stream past the
        // hull from ahead to behind, faster as the warp speeds up. Exit: the ring opens out and
        // fades as the ship drops back into normal space.
        if ((_isWarpCharging || _isInterstellarWarping || _warpExiting) && _warpRingEffect != null
            && _warpRingVertexBuffer != null && _warpRingIndexBuffer != null)
        {
            float shipSize = _playerShip.GetMaxDimension();
            Vector3 shipPosition = _playerShip.WorldPosition.ToRelativeVector3(_camera.WorldPosition);
            Vector3 nose = _shipController.GetForward();
            Matrix orientation = Matrix.CreateFromQuaternion(_playerShip.Rotation);

            _warpRingEffect.View = _camera.ViewMatrix;
            _warpRingEffect.Projection = _camera.ProjectionMatrix;
            _graphicsDevice.SetVertexBuffer(_warpRingVertexBuffer);
            _graphicsDevice.Indices = _warpRingIndexBuffer;

            void DrawWarpRing(float distanceAhead, float radius, float alpha, float spin)
            {
                if (alpha < 0.01f) return;
                _warpRingEffect.World = Matrix.CreateScale(radius) * Matrix.CreateRotationZ(spin) * orientation
                    * Matrix.CreateTranslation(shipPosition + nose * distanceAhead);
                _warpRingEffect.Alpha = MathHelper.Clamp(alpha, 0f, 1f);
                foreach (var pass in _warpRingEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    _graphicsDevice.DrawIndexedPrimitives(PrimitiveType.TriangleList, 0, 0, _warpRingPrimitiveCount);
                }
            }

            if (_warpExiting)
            {
                float exit = WarpExitIntensity;
                DrawWarpRing(shipSize * 1.5f, shipSize * (1.2f + exit * 4f), 1f - exit, _warpExitTime * 2f);
            }
            else if (_isInterstellarWarping)
            {
                float speed = WarpIntensity;
                const int ringCount = 4;
                for (int i = 0; i < ringCount; i++)
                {
                    // Each ring runs from 3 ship lengths ahead to 3 behind, brightest at the hull.
                    float phase = (_warpTime * (0.5f + speed * 1.5f) + i / (float)ringCount) % 1f;
                    float alpha = MathF.Sin(phase * MathF.PI) * (0.4f + speed * 0.6f);
                    DrawWarpRing(shipSize * (3f - phase * 6f), shipSize * 1.2f, alpha, _warpTime + i);
                }
            }
            else
            {
                float charge = WarpChargeIntensity;
                DrawWarpRing(shipSize * (1.5f - charge * 0.5f), shipSize * (0.3f + charge * 0.9f), charge, _warpChargeTime * 3f);
            }
        }

        _thrusterParticles?.Draw(_camera);
        _sonicBoomRenderer?.Draw(_camera);

        _graphicsDevice.BlendState = BlendState.Opaque;
        _graphicsDevice.DepthStencilState = DepthStencilState.Default;
        _graphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
    }

    /// <summary>
    /// A 1-pixel texture is stretched to the line length and rotated about its top-left corner,
    /// so thick lines grow to one side of the path rather than centring on it.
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

    private void DrawFilledCircle(Vector2 center, int radius, Color color)
    {
        if (radius < 1) radius = 1;

        for (int dy = -radius; dy <= radius; dy++)
        {
            // Each row is a horizontal span of half-width sqrt(r² − dy²).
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
    /// Shared by the charge, travel and exit screens: a glow at the centre, sparks and a flash.
    /// While charging the sparks are drawn in toward the centre as the charge builds; in travel
    /// they stream outward with the warp speed. The engage flash fades over the first second of
    /// the jump, and the arrival flash over the exit.
    /// </summary>
    private void DrawWarpTransitionEffects(int screenWidth, int screenHeight, Vector2 screenCenter)
    {
        float glow;
        if (_warpExiting)
            glow = 1f - WarpExitIntensity;
        else if (_isInterstellarWarping)
            glow = 0.5f + WarpIntensity * 0.5f;
        else
            glow = WarpChargeIntensity;

        // Centre glow: layered discs from the outside in, the inner ones whiter
        float glowRadius = 30f + glow * 90f;
        for (int i = 4; i >= 0; i--)
        {
            float layer = i / 4f;
            Color layerColor = Color.Lerp(Color.White, new Color(100, 150, 255), layer) * (glow * 0.25f * (1f - layer * 0.6f));
            DrawFilledCircle(screenCenter, (int)(glowRadius * (0.25f + layer * 0.75f)), layerColor);
        }

        // Sparks: the fixed seed keeps their angles from frame to frame; only the phase moves.
        var rand = new Random(7);
        float time = Time.TotalTime;
        float maxRadius = MathF.Max(screenWidth, screenHeight) * 0.6f;
        int sparkCount = (int)(80 * glow);
        for (int i = 0; i < sparkCount; i++)
        {
            float angle = (float)rand.NextDouble() * MathHelper.TwoPi;
            float phase = ((float)rand.NextDouble() + time * (0.3f + glow)) % 1f;
            float t = _isWarpCharging ? 1f - phase : phase;
            Vector2 pos = screenCenter + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * (20f + t * maxRadius);
            float alpha = glow * MathF.Sin(phase * MathF.PI);
            int size = 2 + (int)(t * 3f);
            _spriteBatch.Draw(_pixelTexture, new Rectangle((int)pos.X, (int)pos.Y, size, size),
                Color.Lerp(Color.White, new Color(100, 200, 255), t) * alpha);
        }

        // Flash: on engaging the warp, and on arrival while the exit plays
        float flash = _warpExiting ? 1f - WarpExitIntensity : _isInterstellarWarping ? WarpEngageIntensity : 0f;
        if (flash > 0.01f)
        {
            _spriteBatch.Draw(_pixelTexture, new Rectangle(0, 0, screenWidth, screenHeight), Color.White * (flash * flash * 0.8f));
        }
    }

    /// <summary>
    /// Chat and the player list. Chat lines stay for 8 seconds after the latest one arrives and
    /// fade over the last second; while chat is open they stay, with the line being typed under
    /// them. Ctrl+Tab shows the players of the session.
    /// </summary>
    private void DrawMultiplayerUI()
    {
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        const int lineHeight = 14;

        // Chat sits bottom left, right of the minimap and above the ship stats.
        int chatX = 200;
        int inputY = screenHeight - 130;
        float chatAlpha = _chatInputActive ? 1f : MathHelper.Clamp(_chatFadeTimer, 0f, 1f);
        if (chatAlpha > 0f && _chatMessages.Count > 0)
        {
            int y = inputY - _chatMessages.Count * lineHeight - 6;
            float width = 0f;
            foreach (var msg in _chatMessages)
                width = MathF.Max(width, _font.MeasureString($"{msg.PlayerName}: {msg.Message}").X);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(chatX - 4, y - 4, (int)width + 8, _chatMessages.Count * lineHeight + 6),
                HudPanel * chatAlpha);

            foreach (var msg in _chatMessages)
            {
                Color nameColor = msg.PlayerName == "System" ? HudWarning : HudPrimary;
                string name = msg.PlayerName + ": ";
                _font.DrawText(_spriteBatch, name, new Vector2(chatX, y), nameColor * chatAlpha);
                _font.DrawText(_spriteBatch, msg.Message, new Vector2(chatX + _font.MeasureString(name).X, y), Color.White * chatAlpha);
                y += lineHeight;
            }
        }

        if (_chatInputActive)
        {
            // The cursor blinks twice a second.
            string cursor = (int)(Time.TotalTime * 2) % 2 == 0 ? "_" : "";
            string inputLine = "Say: " + _chatInput + cursor;
            float width = MathF.Max(300f, _font.MeasureString(inputLine).X);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(chatX - 4, inputY - 2, (int)width + 8, lineHeight + 4), HudPanel);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(chatX - 4, inputY - 2, (int)width + 8, 1), HudPrimary * 0.7f);
            _font.DrawText(_spriteBatch, inputLine, new Vector2(chatX, inputY), Color.White);
        }

        var nm = _game.NetworkManager;
        if (_showPlayerList && nm != null && nm.IsMultiplayer)
        {
            int panelW = 320;
            int panelH = 34 + nm.PlayerCount * lineHeight;
            int panelX = (screenWidth - panelW) / 2;
            int panelY = 100;
            _spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, panelY, panelW, panelH), HudPanel);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, panelY, panelW, 2), HudPrimary * 0.7f);

            string title = $"PLAYERS {nm.PlayerCount}/{NetworkManager.MaxPlayers}";
            _font.DrawText(_spriteBatch, title, new Vector2(panelX + 10, panelY + 8), HudPrimary);

            int y = panelY + 26;
            foreach (var player in nm.Players.Values)
            {
                // Player 0 is the host by the network manager's convention.
                string name = player.Name + (player.Id == 0 ? " (host)" : "") + (player.IsLocal ? " (you)" : "");
                _font.DrawText(_spriteBatch, name, new Vector2(panelX + 10, y), player.IsLocal ? HudAccent : Color.White);

                string status = player.IsWarping ? "WARPING" : player.IsLocal ? "" : $"{player.Latency} ms";
                _font.DrawText(_spriteBatch, status, new Vector2(panelX + panelW - 10 - _font.MeasureString(status).X, y),
                    player.IsWarping ? Color.Orange : HudDim);
                y += lineHeight;
            }
        }
    }

    /// <summary>
    /// A name and hull label over each AI ship in front of the camera and on screen, in the
    /// faction colours of the minimap.
    /// </summary>
    private void DrawAIShipNameplates()
    {
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        Matrix viewProjection = _camera.ViewMatrix * _camera.ProjectionMatrix;

        foreach (var aiShip in _aiShips)
        {
            if (aiShip.IsDestroyed) continue;

            // The label point sits just above the hull, along the camera's up.
            Vector3 relative = aiShip.Ship.WorldPosition.ToRelativeVector3(_camera.WorldPosition)
                + _camera.Up * (aiShip.Ship.GetMaxDimension() * 0.6f);
            Vector4 clip = Vector4.Transform(new Vector4(relative, 1f), viewProjection);
            if (clip.W <= 0) continue;

            Vector2 screenPos = new Vector2(
                (clip.X / clip.W + 1f) * 0.5f * screenWidth,
                (1f - clip.Y / clip.W) * 0.5f * screenHeight);
            if (screenPos.X < 0 || screenPos.X > screenWidth || screenPos.Y < 0 || screenPos.Y > screenHeight)
                continue;

            Color color = aiShip.Faction == AIFaction.Hostile ? HudWarning : HudSuccess;
            Vector2 nameSize = _font.MeasureString(aiShip.Name);
            _font.DrawTextWithShadow(_spriteBatch, aiShip.Name, screenPos - new Vector2(nameSize.X / 2f, nameSize.Y + 10), color, Color.Black * 0.6f);

            // Hull bar with its percentage
            float health = MathHelper.Clamp(aiShip.HealthPercent, 0f, 1f);
            int barWidth = 50;
            var bar = new Rectangle((int)screenPos.X - barWidth / 2, (int)screenPos.Y - 6, barWidth, 4);
            Color healthColor = health > 0.6f ? HudSuccess : health > 0.3f ? HudAccent : HudDanger;
            _spriteBatch.Draw(_pixelTexture, bar, new Color(20, 30, 40, 200));
            _spriteBatch.Draw(_pixelTexture, new Rectangle(bar.X, bar.Y, (int)(barWidth * health), bar.Height), healthColor);
            _font.DrawText(_spriteBatch, $"{health * 100f:F0}%", new Vector2(bar.Right + 4, bar.Y - 4), healthColor);
        }
    }

    /// <summary>
    /// Exhaust for the thrust held this frame. Every thruster block whose push has a share along
    /// the thrust blows a burst out of its nozzle, against that push, in proportion to the share.
    /// </summary>
    private void SpawnThrusterParticles(Vector3 thrust)
    {
        if (_thrusterParticles == null) return;

        // The input in the ship's frame as ShipController.ApplyThrust pushes it: its X is mirrored,
        // since the screen's right is the ship's -X.
        Vector3 pushLocal = Vector3.Normalize(new Vector3(-thrust.X, thrust.Y, thrust.Z));
        float strength = MathF.Min(thrust.Length(), 1f);

        foreach (var chunk in _playerShip.Chunks.Values)
        {
            for (int x = 0; x < ShipChunk.Size; x++)
            for (int y = 0; y < ShipChunk.Size; y++)
            for (int z = 0; z < ShipChunk.Size; z++)
            {
                var block = chunk.Blocks[x, y, z];
                if (block.IsAir) continue;
                var blockType = BlockDatabase.GetBlockType(block.TypeId);
                if (blockType == null || blockType.ThrustPower <= 0) continue;

                // The nozzle points along ThrustDirection (turned with the block); the ship is
                // pushed the other way, as ShipStats counts it.
                Vector3 nozzleLocal = Vector3.TransformNormal(blockType.ThrustDirection, block.GetRotationMatrix());
                float share = Vector3.Dot(-nozzleLocal, pushLocal);
                if (share <= 0.01f) continue;

                var blockCoord = Ship.ChunkToBlockCoord(chunk.ChunkCoord, new Point3(x, y, z));
                Vector3 blockCentre = (blockCoord.ToVector3() + new Vector3(0.5f)) * ShipRenderer.RenderScale;
                DVector3 nozzleWorldPos = _playerShip.WorldPosition + new DVector3(Vector3.Transform(blockCentre, _playerShip.Rotation));
                Vector3 exhaustDir = Vector3.Transform(nozzleLocal, _playerShip.Rotation);

                _thrusterParticles.SpawnThrusterBurst(nozzleWorldPos, exhaustDir, share * strength, _camera.WorldPosition);
            }
        }
    }

    /// <summary>
    /// A unit ring in the XY plane, facing +Z (the ship's nose), of WarpRingSegments segments.
    /// Three circles make a bright band with soft inner and outer edges: transparent vertices add
    /// nothing under additive blending, so the band glows instead of ending hard.
    /// </summary>
    private void GenerateWarpRingMesh()
    {
        var (vertices, indices) = SonicBoomRenderer.BuildBands(WarpRingSegments,
            new[] { 0.8f, 0.92f, 1f },
            new[] { 0f, 0f, 0f },
            new[] { Color.Transparent, new Color(120, 200, 255), Color.Transparent });

        _warpRingVertexBuffer = new VertexBuffer(_graphicsDevice, typeof(VertexPositionColor), vertices.Length, BufferUsage.WriteOnly);
        _warpRingVertexBuffer.SetData(vertices);
        _warpRingIndexBuffer = new IndexBuffer(_graphicsDevice, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
        _warpRingIndexBuffer.SetData(indices);
        _warpRingPrimitiveCount = indices.Length / 3;
    }
}
