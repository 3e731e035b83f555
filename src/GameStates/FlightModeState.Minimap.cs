/*
 * Draws flight-mode HUD overlays. It brackets a targeted ship at its projected screen position,
 * shows a planet panel with altitude and weather, and draws a top-down minimap of nearby bodies,
 * AI ships and the warp-target direction. Most elements go through DrawGlitchedRect and
 * DrawGlitchedText, each call with its own numeric id. Minimap triangles instead stretch
 * _pixelTexture through _spriteBatch directly, so they must be drawn between that batch's Begin
 * and End. All elements share the static Hud colour palette and read camera, viewport and ship
 * state without changing it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.AI;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;

namespace StarmadeRemake.GameStates;

/// <summary>
/// Main flight mode game state.
/// </summary>
public partial class FlightModeState : IGameState
{
    private void DrawTargetBrackets(Ship targetShip)
    {
        var diff = targetShip.Position - _camera.Position;
        var viewProj = _camera.ViewMatrix * _camera.ProjectionMatrix;
        // W is 1 so the matrices' translation applies; the result is a clip-space position still
        // to be divided by W.
        var clip = Vector4.Transform(new Vector4(diff, 1), viewProj);
        
        // A W of zero or below means the point is on or behind the camera plane, where dividing by
        // W would mirror or blow up the position.
        if (clip.W <= 0) return; // Behind camera
        
        var ndc = new Vector3(clip.X, clip.Y, clip.Z) / clip.W;
        // NDC runs from -1 to 1, so for example ndc.X = 0 lands at half the viewport width. Y is
        // flipped because NDC grows upward while screen pixels grow downward.
        var screenX = (int)((ndc.X + 1f) * 0.5f * _graphicsDevice.Viewport.Width);
        var screenY = (int)((1f - ndc.Y) * 0.5f * _graphicsDevice.Viewport.Height);
        
        var dist = diff.Length();
        // Bracket half-size shrinks with distance, held between 20 and 100 px. For example, dist
        // 100 gives 50 px, dist 20 would give 250 and is capped at 100, and dist 1000 gives 5 and
        // is raised to 20.
        var size = (int)MathHelper.Clamp(5000f / dist, 20f, 100f);
        var thickness = 2;
        var color = HudWarning;
        
        // Corner brackets (Top-Left)
        DrawGlitchedRect(new Rectangle(screenX - size, screenY - size, size / 2, thickness), color, 820);
        // Each corner is a horizontal and a vertical bar, each size/2 long, so the brackets frame
        // a box 2*size wide around the target.
        DrawGlitchedRect(new Rectangle(screenX - size, screenY - size, thickness, size / 2), color, 821);
        
        // Top-Right
        DrawGlitchedRect(new Rectangle(screenX + size / 2, screenY - size, size / 2, thickness), color, 822);
        // The right and bottom bars are pulled in by thickness so they sit inside the box edge
        // rather than past it.
        DrawGlitchedRect(new Rectangle(screenX + size - thickness, screenY - size, thickness, size / 2), color, 823);
        
        // Bottom-Left
        DrawGlitchedRect(new Rectangle(screenX - size, screenY + size - thickness, size / 2, thickness), color, 824);
        DrawGlitchedRect(new Rectangle(screenX - size, screenY + size / 2, thickness, size / 2), color, 825);
        
        // Bottom-Right
        DrawGlitchedRect(new Rectangle(screenX + size / 2, screenY + size - thickness, size / 2, thickness), color, 826);
        DrawGlitchedRect(new Rectangle(screenX + size - thickness, screenY + size / 2, thickness, size / 2), color, 827);
        
        // Distance text
        var distM = WorldConstants.WorldToMeters(dist);
        // Below 1000 m the distance shows as whole metres, otherwise as kilometres with one
        // decimal, so 1500 m reads "1.5km".
        var dText = distM < 1000 ? $"{distM:F0}m" : $"{distM/1000:F1}km";
        DrawGlitchedText(dText, new Vector2(screenX - 20, screenY + size + 5), color, 828);
    }

    private static readonly char[] GlitchChars = "!@#$%^&*()_+-=[]{}|;':\",./<>?`~░▒▓█▀▄▌▐■□▪▫".ToCharArray();
    private static readonly Color HudPrimary = new(80, 200, 255);
    private static readonly Color HudSecondary = new(60, 180, 220);
    private static readonly Color HudAccent = new(255, 200, 80);
    private static readonly Color HudWarning = new(255, 160, 60);
    private static readonly Color HudDanger = new(255, 80, 80);
    private static readonly Color HudSuccess = new(80, 255, 120);
    private static readonly Color HudDim = new(100, 120, 140);
    /// <summary>
    /// HudPanel is the only palette colour with alpha (180), so the panels behind text stay
    /// see-through.
    /// </summary>
    private static readonly Color HudPanel = new(10, 20, 30, 180);

    private void DrawAltitudeIndicator()
    {
        // The panel is hidden beyond twice the planet's radius. A null planet yields 0 here, but
        // the null test on the next line returns first, which keeps the later ! dereference valid.
        var maxShowAltitude = _nearestMeshPlanet?.Radius * 2 ?? 0;
        if (_nearestMeshPlanet == null || _planetAltitude > maxShowAltitude) return;

        var panelWidth = 150;
        var panelHeight = _isLanded ? 60 : 46;
        var panelX = _graphicsDevice.Viewport.Width - panelWidth - 10;
        var panelY = _graphicsDevice.Viewport.Height / 2 - panelHeight / 2;

        DrawGlitchedRect(new Rectangle(panelX, panelY, panelWidth, panelHeight), HudPanel, 500);
        
        var altitudeM = WorldConstants.WorldToMeters(_planetAltitude);
        var planetName = _nearestMeshPlanet!.Body.Name;
        string altText;
        Color altColor;
        Color barColor;

        // A negative altitude shows LANDED whatever _isLanded says. Otherwise the unit band is
        // picked by value: for example, 2500 m reads "2.5 km" and 3,400,000 m reads "3.40 Mm".
        if (_planetAltitude < 0)
        {
            altText = "LANDED";
            altColor = barColor = HudSuccess;
        }
        else if (altitudeM < 50)
        {
            altText = $"{altitudeM:F1} m";
            altColor = barColor = HudWarning;
        }
        else if (altitudeM < 1000)
        {
            altText = $"{altitudeM:F0} m";
            altColor = barColor = HudAccent; 
        }
        else if (altitudeM < 1000000)
        {
            altText = $"{altitudeM / 1000:F1} km";
            altColor = barColor = HudPrimary;
        }
        else
        {
            var mm = altitudeM / 1_000_000f;
            altText = $"{mm:F2} Mm";
            altColor = barColor = HudPrimary;
        }

        // Highlight border
        DrawGlitchedRect(new Rectangle(panelX, panelY, panelWidth, 2), barColor * 0.8f, 501);
        // The top edge is drawn at 0.8 and the right edge at 0.4 of the altitude band colour, so
        // the border tints with the current band.
        DrawGlitchedRect(new Rectangle(panelX + panelWidth - 2, panelY, 2, panelHeight), barColor * 0.4f, 502);

        // Labels and Text
        var tx = panelX + 10;
        var ty = panelY + 8;

        DrawGlitchedText(planetName.ToUpper(), new Vector2(tx, ty), HudDim, 503);
        ty += 14;

        DrawGlitchedText("ALT", new Vector2(tx, ty), HudDim, 504);
        DrawGlitchedText(altText, new Vector2(tx + 30, ty), altColor, 505);
        
        if (_isLanded)
        {
            ty += 16;
            // Surface Contact Pulse
            var pulse = (MathF.Sin(Time.TotalTime * 3f) + 1) / 2;
            var textCol = Color.Lerp(HudSuccess * 0.8f, HudSuccess, pulse);
            DrawGlitchedText("SURFACE CONTACT", new Vector2(tx, ty), textCol, 506);
        }
        
        // Weather display
        var weather = _nearestMeshPlanet?.Weather;
        if (weather != null)
        {
            ty += 16;
            var weatherDesc = weather.GetWeatherDescription();
            // Any weather type not listed falls back to HudDim; the toxic and acid types get their
            // own red.
            var weatherColor = weather.CurrentWeather switch
            {
                WeatherType.Clear => HudSuccess,
                WeatherType.Cloudy or WeatherType.Overcast => HudDim,
                WeatherType.Rain or WeatherType.Snow => HudAccent,
                WeatherType.HeavyRain or WeatherType.Blizzard => HudWarning,
                WeatherType.Thunderstorm or WeatherType.Sandstorm => HudWarning,
                WeatherType.Toxic or WeatherType.AcidRain => new Color(200, 50, 50),
                _ => HudDim
            };

            DrawGlitchedText(weatherDesc, new Vector2(tx, ty), weatherColor, 507);
            ty += 14;

            // Wind speed
            var windText = $"Wind: {weather.WindSpeed:F0}m/s";
            DrawGlitchedText(windText, new Vector2(tx, ty), HudDim, 508);

            // Visibility warning when low
            if (weather.Visibility < 0.8f)
            {
                ty += 14;
                var visText = $"Vis: {weather.Visibility * 100:F0}%";
                var visColor = weather.Visibility < 0.3f ? HudWarning : HudDim;
                DrawGlitchedText(visText, new Vector2(tx, ty), visColor, 509);
            }
        }
    }

    private void DrawMinimap()
    {
        if (_game.SolarSystem == null) return;
        
        var mapSize = 150;
        var margin = 10;
        var mapX = margin;
        var mapY = _graphicsDevice.Viewport.Height - mapSize - 120;
        
        var centerX = mapX + mapSize / 2;
        var centerY = mapY + mapSize / 2;
        
        // Panel
        DrawGlitchedRect(new Rectangle(mapX, mapY, mapSize, mapSize), new Color(5, 10, 20, 200), 900);
        // Outline
        var outline = HudPrimary * 0.5f;
        var outlineDim = HudPrimary * 0.3f;
        DrawGlitchedRect(new Rectangle(mapX, mapY, mapSize, 1), outline, 901);
        DrawGlitchedRect(new Rectangle(mapX, mapY + mapSize - 1, mapSize, 1), outlineDim, 902);
        DrawGlitchedRect(new Rectangle(mapX, mapY, 1, mapSize), outline, 903);
        DrawGlitchedRect(new Rectangle(mapX + mapSize - 1, mapY, 1, mapSize), outlineDim, 904);
        
        // Find closest body to scale map
        float closestDist = float.MaxValue;
        // Distances of 0.001 or less are skipped, so sitting at a body's centre cannot shrink the
        // range to zero. With no bodies at all, closestDist stays at MaxValue, and the map range
        // below overflows to infinity.
        foreach (var body in _game.SolarSystem.Bodies)
        {
            var d = Vector3.Distance(_playerShip.Position, body.WorldPosition.ToVector3());
            if (d < closestDist && d > 0.001f)
                closestDist = d;
        }
        
        // Map range
        var mapRange = Math.Max(closestDist * 3f, 0.01f);
        var scale = (mapSize / 2f - 10) / mapRange;

        // North Indicator
        DrawGlitchedText("N", new Vector2(centerX - 3, mapY + 2), HudDim, 905);
        
        // Player direction arrow
        var forward = _camera.Forward;
        // Yaw is measured from +Z. With the triangle maths below, angle 0 points up on the map,
        // which matches +Z being drawn upward.
        var angle = MathF.Atan2(forward.X, forward.Z);
        DrawMinimapTriangle(centerX, centerY, angle, 6, HudPrimary);
        
        // Planets & Stars
        foreach (var body in _game.SolarSystem.Bodies)
        {
            var relativePos = body.WorldPosition.ToVector3() - _playerShip.Position;
            var dist = relativePos.Length();
            // Bodies up to 1.2 times the range are still drawn; those past the 65 px radius are
            // clamped onto the border.
            if (dist > mapRange * 1.2f) continue;
            
            // Map to screen
            var mapPX = centerX + relativePos.X * scale;
            var mapPY = centerY - relativePos.Z * scale; // Z is forward/back, usually Y up/down on map
            
            // Clamp to map borders
            mapPX = MathHelper.Clamp(mapPX, mapX + 5, mapX + mapSize - 5);
            // The top clamp margin of 12 px, against 5 px on the other sides, leaves room for the
            // "N" label.
            mapPY = MathHelper.Clamp(mapPY, mapY + 12, mapY + mapSize - 5);
            
            // Icon based on body type
            int iconSize;
            // The icon radius in pixels depends on the body type, from 6 for stars down to 1 for
            // asteroids. Unknown types get 2.
            switch (body.BodyType)
            {
                case CelestialBodyType.Star:
                    iconSize = 6;
                    break;
                case CelestialBodyType.GasGiant:
                    iconSize = 4;
                    break;
                case CelestialBodyType.Planet:
                    iconSize = 3;
                    break;
                case CelestialBodyType.IceGiant:
                    iconSize = 4;
                    break;
                case CelestialBodyType.DwarfPlanet:
                    iconSize = 2;
                    break;
                case CelestialBodyType.Moon:
                    iconSize = 2;
                    break;
                case CelestialBodyType.Asteroid:
                    iconSize = 1;
                    break;
                default:
                    iconSize = 2;
                    break;
            }
            var color = body.BodyType switch
            {
                CelestialBodyType.Star => Color.Yellow,
                CelestialBodyType.GasGiant => new Color(200, 150, 100),
                CelestialBodyType.Planet => new Color(100, 180, 100),
                CelestialBodyType.IceGiant => new Color(150, 200, 255),
                CelestialBodyType.DwarfPlanet => new Color(150, 150, 150),
                CelestialBodyType.Moon => new Color(180, 180, 180),
                CelestialBodyType.Asteroid => new Color(120, 100, 80),
                _ => Color.White
            };
            
            DrawFilledCircle(new Vector2(mapPX, mapPY), iconSize, color);
        }

        // AI ships
        foreach (var aiShip in _aiShips)
        {
            var relativePos = aiShip.Ship.Position - _playerShip.Position;
            var dist = relativePos.Length();
            if (dist > mapRange * 1.2f) continue;

            var mapPX = centerX + relativePos.X * scale;
            var mapPY = centerY - relativePos.Z * scale;
            mapPX = MathHelper.Clamp(mapPX, mapX + 5, mapX + mapSize - 5);
            mapPY = MathHelper.Clamp(mapPY, mapY + 12, mapY + mapSize - 5);

            // Any faction other than Hostile is drawn green.
            var shipColor = aiShip.Faction == AIFaction.Hostile ? HudWarning : HudSuccess;
            DrawFilledCircle(new Vector2(mapPX, mapPY), 3, shipColor);
        }
        
        // Warp target indicator
        if (_game.Galaxy?.WarpTarget != null)
        {
            // This uses galaxy coordinates rather than the ship's local position, so only the
            // normalized direction is used, not the distance.
            var wtPos = _game.Galaxy.WarpTarget.GalaxyPosition - _game.Galaxy.PlayerGalaxyPosition;
            wtPos.Normalize();
            var angle2 = MathF.Atan2(wtPos.X, wtPos.Z);
            var edgeDist = mapSize / 2f - 8;
            // The indicator sits on a circle 67 px from the centre. It uses the same sin/cos
            // convention as the triangle, so it points outward along its own angle.
            var indX = centerX + MathF.Sin(angle2) * edgeDist;
            var indY = centerY - MathF.Cos(angle2) * edgeDist;
            DrawMinimapTriangle((int)indX, (int)indY, angle2, 5, HudAccent);
        }
        
        DrawGlitchedText("MAP", new Vector2(mapX + 4, mapY + mapSize - 12), HudDim, 910);
        var rangeKm = WorldConstants.WorldToMeters(mapRange) / 1000f;
        // Up to 1000 km the range shows in whole kilometres, otherwise in megametres, so 1500 km
        // reads "1.5Mm".
        var rt = rangeKm < 1000f ? $"{rangeKm:F0}km" : $"{rangeKm / 1000f:F1}Mm";
        DrawGlitchedText(rt, new Vector2(mapX + mapSize - 45, mapY + mapSize - 12), HudDim, 911);
    }

    private void DrawMinimapTriangle(int x, int y, float angle, int size, Color color)
    {
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        
        // The tip lies size pixels along the angle, and the two base corners lie half a size back
        // and half a size to each side. For example, angle 0 and size 6 give (x, y-6), (x-3, y+3)
        // and (x+3, y+3).
        var p1 = new Vector2(x + sin * size, y - cos * size);
        var p2 = new Vector2(x - sin * size * 0.5f - cos * size * 0.5f, y + cos * size * 0.5f - sin * size * 0.5f);
        var p3 = new Vector2(x - sin * size * 0.5f + cos * size * 0.5f, y + cos * size * 0.5f + sin * size * 0.5f);
        
        DrawMinimapLine(p1, p2, color);
        DrawMinimapLine(p2, p3, color);
        DrawMinimapLine(p3, p1, color);
    }
    
    private void DrawMinimapLine(Vector2 start, Vector2 end, Color color)
    {
        // Draw a line by stretching a 1x1 pixel texture
        var edge = end - start;
        // The 1x1 texture is rotated about its own origin, Vector2.Zero, so it starts exactly at
        // start. It is then stretched to length along X and stays 1 px thick.
        var angle = MathF.Atan2(edge.Y, edge.X);
        var length = edge.Length();
        
        _spriteBatch.Draw(_pixelTexture!, start, null, color, angle, Vector2.Zero, 
            new Vector2(length, 1), SpriteEffects.None, 0f);
    }

    /// <summary>
    /// Holds one chat line with the time it arrived. As a struct it is copied on each assignment.
    /// </summary>
    private struct ChatMessage
    {
        public string PlayerName;
        public string Message;
        public float TimeReceived;
    }
}
