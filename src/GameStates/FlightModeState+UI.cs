/*
 * Refreshes and draws the flight-mode heads-up display each frame, and places the camera. UpdateUI
 * reads the ship controller, stats, inventory, turret controller and planet-altitude fields, then
 * rewrites label text, colours, visibility and panel positions; it calls UpdateCargoUI to rebuild
 * the cargo list. DrawUI draws the retained UI system, then opens the state's own sprite batch and
 * runs each overlay helper in turn, timing every step into the profiling dictionaries that
 * DrawProfilingOverlay later lists. UpdateCamera derives field of view and camera position from
 * speed, shake and black hole proximity, using CalculateThirdPersonCameraPosition for the chase
 * view, and ends by calling UpdateCameraOrientation.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Combat;
using StarmadeRemake.Core;
using StarmadeRemake.UI;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;
using Time = StarmadeRemake.Core.Time;

namespace StarmadeRemake.GameStates;

/// <summary>
/// Flight mode state - UI and drawing functionality.
/// </summary>
public partial class FlightModeState
{
    /// <summary>
    /// Changes only properties of existing labels and panels and draws nothing, so its values show
    /// once DrawUI renders the UI system. Panel positions are set last from the current viewport,
    /// so the HUD follows window resizes.
    /// </summary>
    private void UpdateUI()
    {
        var viewport = _graphicsDevice.Viewport;
        var stats = _shipController.Stats;
        // Speed is converted to meters here so that the unit thresholds below are in m/s, not
        // world units.
        var speedMeters = WorldConstants.WorldToMeters(_shipController.Speed);
        
        _cameraModeLabel.Text = _firstPersonMode ? "[1ST]" : "[3RD]";

        // Warp state is checked first and hides the boost label, but the boost block below runs
        // afterwards and sets boost visibility again. Both labels can therefore end up visible
        // together. A charge of 0.01 or less counts as no charge.
        if (_shipController.IsWarping)
        {
            _warpLabel.Text = ">>> WARP >>>";
            _warpLabel.Visible = true;
            _boostLabel.Visible = false;
        }
        else if (_shipController.WarpCharge > 0.01f)
        {
            _warpLabel.Text = "WARP CHARGING";
            _warpLabel.Visible = true;
            _boostLabel.Visible = false;
        }
        else
        {
            _warpLabel.Visible = false;
        }

        if (_shipController.IsBoosting)
        {
            _boostLabel.Text = ">>> BOOST >>>";
            _boostLabel.Visible = true;
        }
        else if (_shipController.BoostCharge > 0.01f)
        {
            _boostLabel.Text = "BOOST CHARGING";
            _boostLabel.Visible = true;
        }
        else
        {
            _boostLabel.Visible = false;
        }

        // The unit and colour escalate with speed: below 100 m/s one decimal, below 1000 whole
        // meters, below one million km/s, above that Mm/s. For example, 12345 m/s falls in the
        // third branch and shows "12.3 km/s" in the warning colour.
        if (speedMeters < 100)
        {
            _speedLabel.Text = $"{speedMeters:F1} m/s";
            _speedLabel.TextColor = UITheme.Primary;
        }
        else if (speedMeters < 1000)
        {
            _speedLabel.Text = $"{speedMeters:F0} m/s";
            _speedLabel.TextColor = UITheme.Accent;
        }
        else if (speedMeters < 1000000)
        {
            _speedLabel.Text = $"{speedMeters / 1000f:F1} km/s";
            _speedLabel.TextColor = UITheme.Warning;
        }
        else
        {
            _speedLabel.Text = $"{speedMeters / 1000000f:F2} Mm/s";
            _speedLabel.TextColor = UITheme.Error;
        }

        // Value keeps the unformatted meters alongside the rounded text.
        _speedLabel.Value = speedMeters;
        
        // Shown in system coordinates, where the star sits at the centre.
        var systemPosition = WorldOrigin.LocalToWorld(_playerShip.WorldPosition);
        // Coordinates are rounded to whole units with F0.
        _positionXLabel.Text = $"X: {systemPosition.X:F0}";
        _positionYLabel.Text = $"Y: {systemPosition.Y:F0}";
        _positionZLabel.Text = $"Z: {systemPosition.Z:F0}";

        // The thrust percentage divides velocity length times mass by forward thrust and caps the
        // result at 100. For example, a velocity of 2, a mass of 500 and a thrust of 2000 give
        // 1000 / 2000 * 100 = 50.
        float maxAccel = stats.ThrustForward;
        float currentAccel = _shipController.Velocity.Length() * stats.Mass;
        float thrustPercent = Math.Min(currentAccel / maxAccel * 100, 100);
        
        int barMaxWidth = 176;
        // The fill spans 174 px at 100 percent (176 minus 2), so 50 percent gives 87 px. Above 80
        // percent it turns to the warning colour, above 50 to the accent colour.
        int barWidth = (int)((thrustPercent / 100f) * (barMaxWidth - 2));
        _thrustBarFill.Size = new Vector2(barWidth, 8);
        _thrustBarFill.BackgroundColor = thrustPercent > 80 ? UITheme.Warning : 
                                          thrustPercent > 50 ? UITheme.Accent : UITheme.Primary;
        
        _massLabel.Text = $"Mass: {stats.Mass:F0} kg";
        _blockCountLabel.Text = $"Blocks: {stats.BlockCount}";
        _thrusterCountLabel.Text = $"Thrust: {stats.ThrusterCount}";
        _maxThrustLabel.Text = $"Max: {stats.ThrustForward:F0} N";

        // The panel shows only when the selected multiplier exceeds 1. Values of 1000 or more are
        // written in thousands, so 5000 reads "TIME x5K".
        float warpLevel = _timeWarpLevels[_timeWarpIndex];
        if (warpLevel > 1.0f)
        {
            _timeWarpPanel.Visible = true;
            if (warpLevel >= 1000)
            {
                _timeWarpLabel.Text = $"TIME x{warpLevel / 1000:F0}K";
            }
            else
            {
                _timeWarpLabel.Text = $"TIME x{warpLevel:F0}";
            }
        }
        else
        {
            _timeWarpPanel.Visible = false;
        }

        // The altitude panel appears only when a mesh planet is nearest and the altitude is below
        // twice its radius.
        if (_nearestMeshPlanet != null && _planetAltitude < _nearestMeshPlanet.Radius * 2)
        {
            _altitudePanel.Visible = true;
            _altitudePlanetLabel.Text = _nearestMeshPlanet.Body.Name.ToUpper();
            
            float altitudeMeters = WorldConstants.WorldToMeters(_planetAltitude);

            // A negative altitude counts as landed. The panel grows from 46 to 60 px high to make
            // room for the landed label, and Value is forced to 0.
            if (_planetAltitude < 0)
            {
                _altitudeValueLabel.Text = "LANDED";
                _altitudeValueLabel.TextColor = UITheme.Success; 
                _altitudeValueLabel.Value = 0;
                _landedLabel.Visible = true;
                _altitudePanel.Size = new Vector2(170, 60);
            }
            else
            {
                _landedLabel.Visible = false;
                _altitudePanel.Size = new Vector2(170, 46);
                // The thresholds are in meters. For example, 2500 m takes the third branch and
                // shows "2.5 km". Anything under 50 m uses the warning colour.
                if (altitudeMeters < 50)
                {
                    _altitudeValueLabel.Text = $"{altitudeMeters:F1} m";
                    _altitudeValueLabel.TextColor = UITheme.Warning; 
                }
                else if (altitudeMeters < 1000)
                {
                    _altitudeValueLabel.Text = $"{altitudeMeters:F0} m";
                    _altitudeValueLabel.TextColor = UITheme.Accent; 
                }
                else if (altitudeMeters < 1000000)
                {
                    _altitudeValueLabel.Text = $"{altitudeMeters / 1000:F1} km";
                    _altitudeValueLabel.TextColor = UITheme.Primary;
                }
                else
                {
                    _altitudeValueLabel.Text = $"{altitudeMeters / 1000000:F2} Mm";
                    _altitudeValueLabel.TextColor = UITheme.Primary;
                }
                // Value is the raw meter altitude, set only when not landed.
                _altitudeValueLabel.Value = altitudeMeters;
            }
        }
        else
        {
            _altitudePanel.Visible = false;
        }

        // Update cargo inventory
        UpdateCargoUI();

        // The combat panel needs a turret controller that has at least one turret; otherwise the
        // panel is hidden and none of its labels change.
        var turretController = _playerShip.TurretController;
        if (turretController != null && turretController.Turrets.Count > 0)
        {
            _combatPanel.Visible = true;
            _weaponsModeLabel.Text = _combatAutoTarget ? "WEAPONS: AUTO" : "WEAPONS: MANUAL";
            _weaponsModeLabel.TextColor = _combatAutoTarget 
                ? new Color(100, 200, 100) 
                : new Color(200, 150, 100);
            _turretCountLabel.Text = $"Turrets: {turretController.Turrets.Count}";
            
            // Status precedence: a locked target always wins, then a manual aim point (only in
            // manual mode), then "NO TARGET".
            if (turretController.CurrentTarget != null)
            {
                _targetStatusLabel.Text = "TARGET LOCKED";
                _targetStatusLabel.TextColor = UITheme.Warning;
            }
            else if (!_combatAutoTarget && _manualTargetPoint.HasValue)
            {
                _targetStatusLabel.Text = "MANUAL AIM";
                _targetStatusLabel.TextColor = UITheme.Accent;
            }
            else
            {
                _targetStatusLabel.Text = "NO TARGET";
                _targetStatusLabel.TextColor = UITheme.TextDim;
            }
        }
        else
        {
            _combatPanel.Visible = false;
        }

        // Each panel is anchored to a viewport edge or centre with fixed pixel offsets, for
        // example the flight panel sits 210 px in from the right edge.
        _flightHUDPanel.Position = new Vector2(viewport.Width - 210, 10);
        _shipStatsPanel.Position = new Vector2(10, viewport.Height - 100);
        _timeWarpPanel.Position = new Vector2(viewport.Width / 2 - 80, 58);
        _altitudePanel.Position = new Vector2(viewport.Width - 180, viewport.Height / 2 - 30);
        _cargoPanel.Position = new Vector2(viewport.Width - 210, viewport.Height - 120);
    }

    /// <summary>
    /// Updates the cargo UI to show current inventory.
    /// </summary>
    private void UpdateCargoUI()
    {
        // Clear existing labels
        foreach (var label in new System.Collections.Generic.List<Label>(_cargoLabels))
        {
            // The cargo labels are rebuilt from scratch on every call. The old ones are detached
            // from the panel and the tracking list is emptied before new ones are added. The loop
            // runs over a copy of the list.
            _cargoPanel.RemoveChild(label);
        }
        _cargoLabels.Clear();

        // Add labels for each resource type
        float yOffset = 22;
        int count = 0;
        
        // Rows start at y 22 and step 12 px. After five resources the loop stops, so later types
        // get no row, yet they still count toward the capacity bar below.
        foreach (var (resourceType, amount) in _shipInventory.GetAllResources())
        {
            if (count >= 5) break; // Max 5 entries in panel
            
            var color = ResourceProperties.GetColor(resourceType);
            var name = ResourceProperties.GetName(resourceType);
            
            var label = new Label
            {
                Position = new Vector2(8, yOffset),
                Font = _font,
                Text = $"{name}: {amount}",
                TextColor = color
            };
            _cargoPanel.AddChild(label);
            _cargoLabels.Add(label);
            
            yOffset += 12;
            count++;
        }
        
        // If empty, show "Empty"
        if (count == 0)
        {
            // The placeholder is added to _cargoLabels as well, so the next call removes it like
            // any other row.
            var label = new Label
            {
                Position = new Vector2(8, yOffset),
                Font = _font,
                Text = "Empty",
                TextColor = UITheme.TextDim
            };
            _cargoPanel.AddChild(label);
            _cargoLabels.Add(label);
        }
        
        // Update capacity bar
        var totalAmount = _shipInventory.GetTotalAmount();
        var maxCapacity = _shipInventory.MaxCapacity;
        // A capacity of zero gives an empty bar instead of a division by zero. For example, 45 of
        // 60 gives 0.75, a 135 px fill (180 * 0.75), in the accent colour because it lies between
        // 0.7 and 0.9.
        var fillPercent = maxCapacity > 0 ? (float)totalAmount / maxCapacity : 0;
        var barWidth = (int)(180 * fillPercent);
        _cargoBarFill.Size = new Vector2(barWidth, 8);
        _cargoBarFill.BackgroundColor = fillPercent > 0.9f ? UITheme.Warning : 
                                         fillPercent > 0.7f ? UITheme.Accent : UITheme.Primary;
        _cargoCapacityLabel.Text = $"{totalAmount}/{maxCapacity}";
    }

    /// <summary>
    /// Draws the retained UI with the caller's sprite batch, then every overlay inside one
    /// Begin/End pair on the state's own batch with alpha blending and point sampling. The overlay
    /// helpers are called while that batch is open and draw into it.
    /// </summary>
    public void DrawUI(SpriteBatch spriteBatch)
    {
        // The stopwatch restarts each frame. Every checkpoint measures the time since the previous
        // one, so each entry covers only the step just before it.
        _profileStopwatch.Restart();
        long lastTicks = _profileStopwatch.ElapsedTicks;
        void ProfileDraw(string name)
        {
            long now = _profileStopwatch.ElapsedTicks;
            // Ticks are converted with Stopwatch.Frequency. At 10,000,000 ticks per second, 25,000
            // ticks gives 2.5 ms.
            double ms = (now - lastTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            string key = "Draw:" + name;
            _profileTimings[key] = ms;
            
            // The first sample seeds the smoothed value. Later samples blend 0.9 of the old value
            // with ProfileSmoothFactor times the new one.
            if (!_profileTimingsSmoothed.ContainsKey(key))
            {
                _profileTimingsSmoothed[key] = ms;
            }
            else
            {
                _profileTimingsSmoothed[key] = _profileTimingsSmoothed[key] * 0.9 + ms * ProfileSmoothFactor;
            }
            lastTicks = now;
        }

        // The UI system is optional. When it is null, the checkpoint still records the near-zero
        // time.
        _uiSystem?.Draw(spriteBatch);
        ProfileDraw("UI System");

        // Draw HUD text using FlightModeState's own spriteBatch (separate from game UI)
        _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp);

        // Draw Navigation HUD overlay (planet info, system chart)
        if (_game.SolarSystem != null)
        {
            // Without a solar system nothing is drawn, but the "Nav HUD" checkpoint still runs and
            // records about zero.
            _navHUD.Draw(_spriteBatch, _game.SolarSystem, _camera, _playerShip.Position);
        }
        ProfileDraw("Nav HUD");
        
        // Draw warp target planet UI (star gate style)
        DrawWarpTargetUI();
        ProfileDraw("Warp Target UI");
        
        // Draw hyperspace jump UI (interstellar travel)
        DrawHyperwarpUI();
        ProfileDraw("Hyperwarp UI");
        
        // Draw navigation target marker on screen
        DrawNavigationTargetMarker();
        ProfileDraw("Nav Target Marker");

        // Draw reticle on top
        DrawReticle();
        ProfileDraw("Reticle");

        // Draw combat HUD
        DrawCombatHUD();
        ProfileDraw("Combat HUD");

        DrawAltitudeIndicator();
        ProfileDraw("Altitude");

        // Draw resource extractor HUD
        DrawMiningHUD();
        ProfileDraw("Mining HUD");

        // Draw system chart (map)
        if (_showSystemChart)
        {
            DrawSystemChartUI();
        }
        // The chart checkpoint is recorded even when the chart is hidden, so its entry keeps
        // updating.
        ProfileDraw("System Chart");

        // Draw multiplayer info
        DrawMultiplayerUI();
        ProfileDraw("Multiplayer UI");

        // Draw nameplates for AI ships
        DrawAIShipNameplates();
        ProfileDraw("AI Nameplates");

        // Draw new minimap
        DrawMinimap();
        ProfileDraw("Minimap");

        // Draw black hole proximity warning
        if (_blackHoleProximity > 0.01f)
        {
            // This checkpoint runs only while the warning is drawn. At other times its entries
            // keep their last values in both dictionaries.
            DrawBlackHoleWarning();
            ProfileDraw("Black Hole Warning");
        }

        // Draw profiling overlay (F3 to toggle)
        if (_showProfiling)
        {
            // The profiler is drawn last, on top, and is not timed itself.
            DrawProfilingOverlay();
        }

        _spriteBatch.End();
    }

    /// <summary>
    /// Lists the smoothed timings of this state and of the game object, sorted slowest first, with
    /// a bar per row and a memory line at the bottom.
    /// </summary>
    private void DrawProfilingOverlay()
    {
        int x = 10;
        int y = 100;
        int lineHeight = 14;

        var bgColor = new Color(0, 0, 0, 220);
        var headerColor = new Color(255, 200, 100);
        var categoryColor = new Color(150, 200, 255);
        var valueColor = new Color(200, 200, 200);
        var highColor = new Color(255, 100, 100);
        var medColor = new Color(255, 200, 100);
        var lowColor = new Color(100, 200, 100);

        // Combine both timings for display
        var combinedTimings = new System.Collections.Generic.Dictionary<string, double>();
        foreach (var kvp in _profileTimingsSmoothed)
        {
            // The source prefix is added to each key, so the first segment before ':' becomes the
            // category used below.
            combinedTimings["Flight:" + kvp.Key] = kvp.Value;
        }
        foreach (var kvp in _game.Game1ProfileTimingsSmoothed)
        {
            combinedTimings["Game1:" + kvp.Key] = kvp.Value;
        }

        int panelWidth = 320;
        // The height counts every merged entry plus eight rows of headers and slack, including
        // entries that are skipped below as near-zero.
        int panelHeight = (combinedTimings.Count + 8) * lineHeight + 30;
        _spriteBatch.Draw(_pixelTexture, new Rectangle(x - 5, y - 5, panelWidth, panelHeight), bgColor);

        _font.DrawText(_spriteBatch, "=== PERFORMANCE PROFILER (F3) ===", new Vector2(x, y), headerColor);
        y += lineHeight + 5;

        // Total frame time (60 FPS = 16.67ms budget)
        float fps = 1f / System.Math.Max(0.001f, Time.DeltaTime);
        float frameMs = Time.DeltaTime * 1000f;
        var fpsColor = fps >= 55 ? lowColor : (fps >= 30 ? medColor : highColor);
        _font.DrawText(_spriteBatch, $"FPS: {fps:F0} | Frame: {frameMs:F1} ms", new Vector2(x, y), fpsColor);
        y += lineHeight;
        
        // Show update total
        var updateColor = _totalUpdateTimeSmoothed > 16 ? highColor : 
                          (_totalUpdateTimeSmoothed > 8 ? medColor : valueColor);
        // The smoothed update total is red above 16 ms and orange above 8 ms.
        _font.DrawText(_spriteBatch, $"Update Total: {_totalUpdateTimeSmoothed:F2} ms", new Vector2(x, y), updateColor);
        y += lineHeight;
        
        _font.DrawText(_spriteBatch, $"Budget: 16.67 ms (60 FPS) | 33.33 ms (30 FPS)", new Vector2(x, y), new Color(100, 100, 100));
        y += lineHeight + 5;

        // Sort items by value descending
        var sortedTimings = combinedTimings.OrderByDescending(kvp => kvp.Value).ToList();
        
        string currentCategory = "";
        foreach (var kvp in sortedTimings)
        {
            // Entries under 0.01 ms are skipped entirely and draw no header.
            if (kvp.Value < 0.01) continue; // Skip near-zero timings
            
            var parts = kvp.Key.Split(':');
            string category = parts[0];
            
            // Rows are sorted by time, not grouped, so a header is written each time the category
            // differs from the previous row. One category can head several runs.
            if (category != currentCategory)
            {
                y += 3;
                _font.DrawText(_spriteBatch, $"--- {category} ---", new Vector2(x, y), categoryColor);
                y += lineHeight;
                currentCategory = category;
            }
            
            // The item name is the second ':' segment, or the whole key when there is no
            // separator.
            string itemName = parts.Length > 1 ? parts[1] : kvp.Key;
            // More than 2 ms is red, more than 0.5 ms orange, more than 0.1 ms grey, and anything
            // else green.
            var color = kvp.Value > 2 ? highColor : (kvp.Value > 0.5 ? medColor : (kvp.Value > 0.1 ? valueColor : lowColor));

            // Draw bar visualization - scale relative to 16.67ms budget (100% = full frame)
            float barWidth = (float)(kvp.Value / 16.67 * 100); // 100% bar = full frame budget
            barWidth = MathHelper.Clamp(barWidth, 0, 100);
            var barColor = new Color(color.R, color.G, color.B, (byte)80);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(x + 170, y + 2, (int)barWidth, lineHeight - 4), barColor);

            string displayValue = $"{itemName}: {kvp.Value:F2} ms";
            _font.DrawText(_spriteBatch, displayValue, new Vector2(x, y), color);
            y += lineHeight;
        }

        y += 5;
        // Reads the managed heap size without forcing a collection. The integer division rounds
        // down to whole megabytes.
        long gcMemory = System.GC.GetTotalMemory(false) / (1024 * 1024);
        _font.DrawText(_spriteBatch, $"Memory: {gcMemory} MB", new Vector2(x, y), new Color(150, 150, 150));
    }

    /// <summary>
    /// Draws proximity warning indicators when near the black hole.
    /// </summary>
    private void DrawBlackHoleWarning()
    {
        // Squaring proximity makes the heavier effects start late. For example, at proximity 0.5
        // the intensity is 0.25: two scanlines (10 * 0.25 truncated), text jitter (above 0.2), and
        // no character corruption or particles (those need more than 0.5 and 0.4).
        int viewportWidth = _graphicsDevice.Viewport.Width;
        int viewportHeight = _graphicsDevice.Viewport.Height;
        float proximity = _blackHoleProximity;
        float intensity = proximity * proximity; // Quadratic scaling for dramatic effect
        
        // Pulsing factor for glitch effect
        float pulse = (MathF.Sin(_glitchTimer * 8f) + 1f) * 0.5f;
        float glitchIntensity = proximity * (0.5f + pulse * 0.5f);
        
        // Edge vignette warning - red/orange glow at screen edges
        int edgeSize = (int)(20 * proximity + 5);
        var warningColor = new Color(255, 50, 50) * glitchIntensity;
        var warningColor2 = Color.Lerp(new Color(255, 150, 50) * glitchIntensity, warningColor, pulse);
        
        // Draw warning border (4 edges)
        _spriteBatch.Draw(_pixelTexture, new Rectangle(0, 0, viewportWidth, edgeSize), warningColor2);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(0, viewportHeight - edgeSize, viewportWidth, edgeSize), warningColor2);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(0, 0, edgeSize, viewportHeight), warningColor2);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(viewportWidth - edgeSize, 0, edgeSize, viewportHeight), warningColor2);
        
        // Glitch scanlines when close
        if (intensity > 0.1f)
        {
            int scanlineCount = (int)(10 * intensity);
            for (int i = 0; i < scanlineCount; i++)
            {
                // Lines sit 137 px apart and scroll down at 500 px per unit of glitch time,
                // wrapping with the modulo. Their height, alpha and sideways offset are random
                // each frame.
                float yPos = (_glitchTimer * 500 + i * 137) % viewportHeight;
                int lineHeight = _shakeRandom.Next(1, 4);
                float lineAlpha = intensity * 0.3f * (float)_shakeRandom.NextDouble();
                
                // Horizontal glitch lines
                int xOffset = (int)((_shakeRandom.NextDouble() - 0.5) * 50 * intensity);
                _spriteBatch.Draw(_pixelTexture, 
                    new Rectangle(xOffset, (int)yPos, viewportWidth, lineHeight), 
                    new Color(255, 100, 100) * lineAlpha);
            }
        }
        
        // Warning text at top center
        if (proximity > 0.05f)
        {
            // Glitching text
            int textIndex = ((int)(_glitchTimer * 3f)) % _warningMessages.Length;
            string warningText = _warningMessages[textIndex];
            
            // Center horizontally
            int textX = viewportWidth / 2 - warningText.Length * 4;
            int textY = 80;
            
            // Add position jitter when close to horizon
            if (intensity > 0.2f)
            {
                textX += (int)((_shakeRandom.NextDouble() - 0.5) * 20 * intensity);
                textY += (int)((_shakeRandom.NextDouble() - 0.5) * 10 * intensity);
            }
            
            // Draw warning text
            string displayText;
            Color displayTextColor;
            
            // The text tier depends on proximity alone: below 0.3 caution, below 0.6 warning,
            // below 0.85 danger, then critical.
            if (proximity < 0.3f)
            {
                displayText = "CAUTION: Gravitational anomaly nearby";
                displayTextColor = Color.Yellow;
            }
            else if (proximity < 0.6f)
            {
                displayText = "WARNING: Extreme tidal forces detected";
                displayTextColor = Color.Orange;
            }
            else if (proximity < 0.85f)
            {
                displayText = "DANGER: Approaching event horizon!";
                displayTextColor = Color.OrangeRed;
            }
            else
            {
                displayText = "!!! CRITICAL: POINT OF NO RETURN !!!";
                displayTextColor = Color.Red;
            }
            
            // Re-center based on actual text
            int actualTextX = viewportWidth / 2 - displayText.Length * 4;
            int actualTextY = textY + 25;
            
            // Random character corruption when very close
            if (intensity > 0.5f && _shakeRandom.NextDouble() < intensity * 0.3)
            {
                // Corrupt a random character
                var chars = displayText.ToCharArray();
                int corruptIndex = _shakeRandom.Next(chars.Length);
                chars[corruptIndex] = (char)(33 + _shakeRandom.Next(30));
                displayText = new string(chars);
            }
            
            _font.DrawText(_spriteBatch, displayText, 
                new Vector2(actualTextX, actualTextY), 
                displayTextColor * proximity);
        }
        
        // Warning meter bar
        if (proximity > 0.1f)
        {
            int barWidth = 300;
            int barHeight = 12;
            int barX = viewportWidth / 2 - barWidth / 2;
            int barY = 130;
            
            // Background
            _spriteBatch.Draw(_pixelTexture, new Rectangle(barX - 2, barY - 2, barWidth + 4, barHeight + 4), 
                Color.Black * 0.7f);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, barY, barWidth, barHeight), 
                new Color(30, 10, 10));
            
            // Fill with gradient
            int fillWidth = (int)(barWidth * proximity);
            for (int i = 0; i < fillWidth; i++)
            {
                float t = (float)i / barWidth;
                var gradientColor = Color.Lerp(Color.Yellow, Color.Red, t);
                gradientColor = Color.Lerp(gradientColor, Color.White, pulse * 0.2f * t);
                _spriteBatch.Draw(_pixelTexture, new Rectangle(barX + i, barY, 1, barHeight), gradientColor);
            }
            
            // Percentage text
            string percentText = $"PROXIMITY: {proximity * 100:F0}%";
            _font.DrawText(_spriteBatch, percentText, 
                new Vector2(barX, barY + barHeight + 5), 
                Color.White * 0.8f);
        }
        
        // Radial warning particles when very close
        if (intensity > 0.4f)
        {
            // Each of 5 * intensity attempts draws a random reddish streak with chance intensity *
            // 0.5. At proximity 0.9 the intensity is 0.81, giving 4 attempts at about 40 percent
            // each.
            int particleCount = (int)(5 * intensity);
            for (int i = 0; i < particleCount; i++)
            {
                if (_shakeRandom.NextDouble() < intensity * 0.5)
                {
                    float particleX = _shakeRandom.Next(viewportWidth);
                    float particleY = _shakeRandom.Next(viewportHeight);
                    int particleWidth = _shakeRandom.Next(20, 100);
                    int particleHeight = _shakeRandom.Next(2, 20);
                    
                    var particleColor = new Color(
                        _shakeRandom.Next(150, 255),
                        _shakeRandom.Next(50, 150),
                        _shakeRandom.Next(50, 100)
                    ) * (intensity * 0.4f);
                    
                    _spriteBatch.Draw(_pixelTexture, 
                        new Rectangle((int)particleX, (int)particleY, particleWidth, particleHeight), 
                        particleColor);
                }
            }
        }
    }

    /// <summary>
    /// Draws the chart panel at the top right, lists every non-star body, and marks the selected
    /// and locked ones. Each glitched element gets its own number starting from 700.
    /// </summary>
    private void DrawSystemChartUI()
    {
        int viewportWidth = _graphicsDevice.Viewport.Width;
        int panelWidth = 320;
        int panelHeight = 260;
        int panelX = viewportWidth - panelWidth - 20;
        int panelY = 20;

        DrawGlitchedRect(new Rectangle(panelX, panelY, panelWidth, panelHeight), HudPanel, 700);

        int y = panelY + 10;
        int centerX = panelX + panelWidth / 2;

        DrawGlitchedText("SOLAR SYSTEM CHART", new Vector2(centerX - 80, y), HudPrimary, 701);
        y += 22;

        // The panel and title are drawn before this check, so an empty chart frame still appears
        // without a solar system.
        if (_game.SolarSystem == null)
            return;

        var bodies = _game.SolarSystem.Bodies;
        int selectableIndex = 0;

        for (int i = 0; i < bodies.Count; i++)
        {
            var body = bodies[i];
            
            // Stars are skipped and do not advance selectableIndex. The selection is compared
            // against the position among non-star bodies, not the raw index i.
            if (body.BodyType == CelestialBodyType.Star)
                continue;

            bool isSelected = selectableIndex == _systemChartSelectionIndex;
            bool isTargeted = _localBoostTarget == body;
            
            Color textColor = isSelected ? HudPrimary : HudDim;
            string prefix = isSelected ? "> " : "  ";
            // The lock marker replaces the selection arrow, so a body that is both selected and
            // locked shows "* " but keeps the selected colour.
            if (isTargeted)
                prefix = "* ";

            string entry = $"{prefix}{body.Name}";

            DrawGlitchedText(entry, new Vector2(panelX + 15, y), textColor, 702 + i);
            y += 16;
            selectableIndex++;
        }

        y += 10;
        DrawGlitchedText("K: Toggle chart", new Vector2(panelX + 15, y), HudDim, 750);
        y += 14;
        DrawGlitchedText("Up/Down: Select body", new Vector2(panelX + 15, y), HudDim, 751);
        y += 14;
        DrawGlitchedText("Enter: Lock & auto-boost", new Vector2(panelX + 15, y), HudDim, 752);
    }

    /// <summary>
    /// Sets the field of view from speed, positions the camera for the current view mode, and only
    /// then updates orientation, so orientation is computed from the new position.
    /// </summary>
    private void UpdateCamera(float dt)
    {
        // Adjust FOV based on speed for warp effect
        float speedMeters = WorldConstants.WorldToMeters(_shipController.Speed);
        float minSpeed = 1000f;
        float maxSpeed = 50000f;
        float warpFactor = 0f;
        
        if (maxSpeed > minSpeed)
        {
            // The warp factor rises linearly from 0 at 1000 m/s to 1 at 50000 m/s. At 25500 m/s it
            // is 0.5, which targets 80 degrees.
            warpFactor = MathHelper.Clamp((speedMeters - minSpeed) / (maxSpeed - minSpeed), 0f, 1f);
        }
        
        float minFOV = 70f;
        float maxFOV = 90f;
        float targetFOV = MathHelper.ToRadians(MathHelper.Lerp(minFOV, maxFOV, warpFactor));
        
        // Smoothly interpolate FOV
        float currentFOV = _camera.FieldOfView;
        // Moves a dt * 3 share of the gap each frame. At 60 FPS that is 5 percent, so the view
        // widens gradually instead of snapping.
        _camera.FieldOfView = MathHelper.Lerp(currentFOV, targetFOV, dt * 3f);
        
        DVector3 targetPosition;
        
        // First person places the camera rigidly on the ship with no smoothing. Its shake (0.5 m)
        // and black hole vibration (2 m) are smaller than third person's 2 m and 5 m.
        if (_firstPersonMode)
        {
            var shipRotation = _playerShip.Rotation;
            Vector3 offset = Vector3.Transform(_firstPersonOffset, shipRotation);
            targetPosition = _playerShip.WorldPosition + new DVector3(offset);
            
            // Add camera shake during boost/warp
            if (_shipController.IsBoosting || _shipController.IsWarping)
            {
                // Only shake for intra-system boost/warp, NOT during interstellar cruise
                // (interstellar has black tunnel effect that handles its own visuals)
                if (!_isInterstellarWarping && _boostWarpShakeIntensity > 0)
                {
                    float shakeAmount = WorldConstants.MetersToWorld(0.5f) * _boostWarpShakeIntensity;
                    var shake = new Vector3(
                        (float)(_shakeRandom.NextDouble() - 0.5) * shakeAmount,
                        (float)(_shakeRandom.NextDouble() - 0.5) * shakeAmount,
                        (float)(_shakeRandom.NextDouble() - 0.5) * shakeAmount
                    );
                    targetPosition += new DVector3(shake);
                }
            }
            
            // Add black hole proximity vibration (all modes)
            if (_blackHoleProximity > 0.01f)
            {
                // The vibration scales with proximity squared and mixes sine and cosine products
                // at different rates per axis, with Z at half strength.
                float vibIntensity = WorldConstants.MetersToWorld(2f) * _blackHoleProximity * _blackHoleProximity;
                var vibration = new Vector3(
                    MathF.Sin(Time.TotalTime * 17f) * MathF.Cos(Time.TotalTime * 11f) * vibIntensity,
                    MathF.Cos(Time.TotalTime * 19f) * MathF.Sin(Time.TotalTime * 13f) * vibIntensity,
                    MathF.Sin(Time.TotalTime * 23f) * MathF.Cos(Time.TotalTime * 7f) * vibIntensity * 0.5f
                );
                targetPosition += new DVector3(vibration);
            }
            
            _camera.WorldPosition = targetPosition;
        }
        else
        {
            // In third person the shake and vibration are added to the target before smoothing, so
            // the smoothing step below partly damps them.
            var baseTargetPosition = CalculateThirdPersonCameraPosition();
            
            // Add camera shake during boost/warp
            if (_shipController.IsBoosting || _shipController.IsWarping)
            {
                // Only shake for intra-system boost/warp, NOT during interstellar cruise
                // (interstellar has black tunnel effect that handles its own visuals)
                if (!_isInterstellarWarping && _boostWarpShakeIntensity > 0)
                {
                    float shakeAmount = WorldConstants.MetersToWorld(2f) * _boostWarpShakeIntensity;
                    var shake = new Vector3(
                        (float)(_shakeRandom.NextDouble() - 0.5) * shakeAmount,
                        (float)(_shakeRandom.NextDouble() - 0.5) * shakeAmount,
                        (float)(_shakeRandom.NextDouble() - 0.5) * shakeAmount
                    );
                    baseTargetPosition += new DVector3(shake);
                }
            }
            
            // Add black hole proximity vibration (all modes)
            if (_blackHoleProximity > 0.01f)
            {
                float vibIntensity = WorldConstants.MetersToWorld(5f) * _blackHoleProximity * _blackHoleProximity;
                var vibration = new Vector3(
                    MathF.Sin(Time.TotalTime * 17f) * MathF.Cos(Time.TotalTime * 11f) * vibIntensity,
                    MathF.Cos(Time.TotalTime * 19f) * MathF.Sin(Time.TotalTime * 13f) * vibIntensity,
                    MathF.Sin(Time.TotalTime * 23f) * MathF.Cos(Time.TotalTime * 7f) * vibIntensity * 0.5f
                );
                baseTargetPosition += new DVector3(vibration);
            }
            
            // During interstellar travel the camera snaps to the target. Resetting the smoothed
            // position here means no catch-up lag remains when smoothing resumes.
            if (_isInterstellarWarping)
            {
                _smoothedCameraPosition = baseTargetPosition;
                _camera.WorldPosition = baseTargetPosition;
            }
            else
            {
                float speed = _shipController.Speed;
                var toTarget = baseTargetPosition - _smoothedCameraPosition;
                float distToTarget = (float)toTarget.Length();
                
                float baseSmoothSpeed = 100f;
                // Speed here is in world units. The smoothing rate is 100 times a speed factor
                // clamped to 0.5–5, times a distance factor (gap per 100 m, clamped to 1–10). For
                // example, at speed 10 with a small gap the rate is 50, and at dt 1/60 the factor
                // is about 0.83.
                float speedDeadzone = MathHelper.Clamp(speed / 50f, 0.5f, 5f);
                float distanceScale = MathHelper.Clamp(distToTarget / WorldConstants.MetersToWorld(100), 1f, 10f);
                float adaptiveSmoothSpeed = baseSmoothSpeed * speedDeadzone * distanceScale;
                
                // Clamping to 1 stops the lerp from overshooting the target on long frames.
                float lerpFactor = MathHelper.Clamp(adaptiveSmoothSpeed * dt, 0f, 1f);
                
                _smoothedCameraPosition = DVector3.Lerp(_smoothedCameraPosition, baseTargetPosition, lerpFactor);
                _camera.WorldPosition = _smoothedCameraPosition;
            }
        }

        UpdateCameraOrientation();
    }

    /// <summary>
    /// Offsets the camera by _cameraDistance along the ship's rotated -Z axis and by _cameraHeight
    /// along its rotated +Y. The offset is built in single precision and then added to the
    /// double-precision world position.
    /// </summary>
    private DVector3 CalculateThirdPersonCameraPosition()
    {
        var shipRotation = _playerShip.Rotation;
        Vector3 backward = Vector3.Transform(-Vector3.UnitZ, shipRotation);
        Vector3 up = Vector3.Transform(Vector3.UnitY, shipRotation);

        Vector3 offset = backward * _cameraDistance + up * _cameraHeight;
        return _playerShip.WorldPosition + new DVector3(offset);
    }
}
