using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Core;
using StarmadeRemake.World;

namespace StarmadeRemake.Rendering;

/// <summary>
/// 3D-aware navigation HUD showing visible celestial bodies with labels.
/// Uses world-to-screen projection for proper 3D positioning.
/// </summary>
public class NavigationHUD
{
    private readonly GraphicsDevice _device;
    private readonly BitmapFont _font;
    private readonly Texture2D _pixelTexture;

    // HUD Colors
    private static readonly Color HudPanel = new Color(10, 20, 30, 180);
    private static readonly Color HudPrimary = new Color(80, 200, 255);
    private static readonly Color HudDim = new Color(100, 120, 140);
    private static readonly Color HudSuccess = new Color(80, 255, 120);

    // HUD settings
    private const float MaxMarkerDistance = 100f; // Max world distance to show markers
    private const float MinMarkerSize = 8f;
    private const float MaxMarkerSize = 24f;

    public NavigationHUD(GraphicsDevice device, BitmapFont font)
    {
        _device = device;
        _font = font;

        // Create pixel texture
        _pixelTexture = new Texture2D(device, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });
    }

    /// <summary>
    /// Draw the HUD elements overlay.
    /// </summary>
    public void Draw(SpriteBatch spriteBatch, SolarSystem system, Camera3D camera, Vector3 playerPosition)
    {
        var viewport = _device.Viewport;
        // Both matrices are row-vector MonoGame matrices, so view is applied first and projection
        // second; swapping the order would project wrong.
        var viewProjection = camera.ViewMatrix * camera.ProjectionMatrix;

        // Collect visible bodies with their screen positions
        var visibleBodies = new List<(CelestialBody Body, float Distance, Vector3 ScreenPos, bool OnScreen)>();

        // Distances and projection use this double-precision origin so far bodies keep precision;
        // positions become small float offsets from the player.
        var cameraDPos = new DVector3(playerPosition);
        foreach (var body in system.Bodies)
        {
            // The float cast keeps the list and sort cheap; stars are never skipped by distance,
            // so they can reach this with very large values.
            float distance = (float)DVector3.Distance(cameraDPos, body.WorldPosition);

            // Skip bodies that are too far (optimization)
            if (distance > MaxMarkerDistance && body.BodyType != CelestialBodyType.Star)
                continue;

            // Project world position to screen
            var relativePos = body.WorldPosition.ToRelativeVector3(cameraDPos);
            // The relative vector goes into the camera's view-projection, so the camera is assumed
            // to sit at the player position.
            var screenPos = ProjectToScreen(relativePos, viewProjection, viewport);
            // Behind-camera bodies come back with a non-positive Z and are always treated as
            // off-screen here.
            bool onScreen = IsOnScreen(screenPos, viewport);

            // Every body that passed the distance check is kept, including off-screen ones, so
            // off-screen targets still get an edge arrow.
            visibleBodies.Add((body, distance, screenPos, onScreen));
        }

        // Sort by distance (furthest first) for proper overlap
        visibleBodies.Sort((a, b) => b.Distance.CompareTo(a.Distance));

        // Draw markers for visible bodies
        foreach (var (body, distance, screenPos, onScreen) in visibleBodies)
        {
            // The list is sorted furthest first, so nearer markers are drawn later and overlap
            // farther ones.
            if (onScreen)
            {
                DrawOnScreenMarker(spriteBatch, body, distance, screenPos, viewport);
            }
            else
            {
                DrawOffScreenMarker(spriteBatch, body, distance, screenPos, viewport, camera, playerPosition);
            }
        }

        // Draw nearest body info at bottom (for landing)
        var nearest = system.GetNearestBody(playerPosition);
        // Drawn last so the panel sits on top of all markers.
        if (nearest != null)
        {
            DrawNearestBodyInfo(spriteBatch, nearest, playerPosition, viewport);
        }
    }

    /// <summary>
    /// Draw marker for body visible on screen.
    /// </summary>
    private void DrawOnScreenMarker(SpriteBatch spriteBatch, CelestialBody body, float distance,
        Vector3 screenPos, Viewport viewport)
    {
        // Truncation toward zero is fine here because on-screen positions are never negative.
        int x = (int)screenPos.X;
        int y = (int)screenPos.Y;

        // Size based on body radius and distance
        float sizeFactor = MathHelper.Clamp(body.Radius / distance * 100f, 0.5f, 2f);
        // The size factor is clamped to 0.5 to 2, so the size before the pixel clamp is 4 to 16
        // and the result is always 8 to 16. Example: radius 2 at distance 50 gives factor 4,
        // clamped to 2, so the size is 16.
        int markerSize = (int)MathHelper.Clamp(8f * sizeFactor, MinMarkerSize, MaxMarkerSize);

        // Get body color
        Color bodyColor = GetMarkerColor(body);
        // A semi-transparent black shadow keeps labels readable on bright skybox areas.
        Color bgColor = Color.Black * 0.6f;

        // Draw marker based on type
        switch (body.BodyType)
        {
            case CelestialBodyType.Star:
                DrawStarMarker(spriteBatch, x, y, markerSize, bodyColor);
                break;
            case CelestialBodyType.Station:
                DrawStationMarker(spriteBatch, x, y, markerSize, bodyColor);
                break;
            // Returning here skips the label as well, not only the marker.
            case CelestialBodyType.Asteroid:
                // Asteroids get neither marker nor label
                return;
            // Planets, moons, giants, dwarf planets and any other type all share the planet
            // marker.
            default:
                DrawPlanetMarker(spriteBatch, x, y, markerSize, bodyColor, body.HasRings);
                break;
        }

        // Draw label
        string name = body.Name;
        string distStr = FormatDistance(distance);

        // The label starts 5 px right of the marker's full size, so it clears the widest shape,
        // such as ring bars that reach size/2 + 4.
        int labelX = x + markerSize + 5;
        // These offsets center roughly a 12 px line height on the marker; the second line sits 12
        // px lower.
        int labelY = y - 6;

        _font.DrawTextWithShadow(spriteBatch, name, new Vector2(labelX, labelY), bodyColor, bgColor);
        _font.DrawTextWithShadow(spriteBatch, distStr, new Vector2(labelX, labelY + 12), Color.Gray, bgColor);
    }

    /// <summary>
    /// Draw edge-of-screen indicator for off-screen body.
    /// </summary>
    private void DrawOffScreenMarker(SpriteBatch spriteBatch, CelestialBody body, float distance,
        Vector3 screenPos, Viewport viewport, Camera3D camera, Vector3 playerPosition)
    {
        // Calculate direction to body in camera space
        var relativePos = body.WorldPosition.ToRelativeVector3(new DVector3(playerPosition));

        // Get screen direction (normalized)
        // Uses the camera's own axes rather than the projected position, because projection is
        // meaningless for points behind the camera.
        var right = camera.Right;
        var up = camera.Up;

        // Project onto screen plane
        float screenX = Vector3.Dot(relativePos, right);
        float screenY = Vector3.Dot(relativePos, up);
        // These dot products are not mirrored for a body behind the camera, unlike a projection,
        // so they already point the arrow toward it.

        // Normalize for arrow direction
        float len = MathF.Sqrt(screenX * screenX + screenY * screenY);
        // A body almost straight ahead or behind has no usable screen direction; no arrow is
        // drawn, which also avoids dividing by zero.
        if (len < 0.001f) return;

        screenX /= len;
        // Camera up is +Y, but screen Y grows downward.
        screenY = -screenY / len; // Flip Y for screen coords

        // Position on screen edge
        int centerX = viewport.Width / 2;
        int centerY = viewport.Height / 2;
        // The margin keeps the arrow and its label inside the screen edge.
        int margin = 40;

        // Calculate edge intersection
        float scaleX = (viewport.Width / 2 - margin) / Math.Abs(screenX);
        float scaleY = (viewport.Height / 2 - margin) / Math.Abs(screenY);
        float scale = Math.Min(scaleX, scaleY);

        int edgeX = centerX + (int)(screenX * scale);
        int edgeY = centerY + (int)(screenY * scale);

        // Get color
        Color bodyColor = GetMarkerColor(body);

        // Draw arrow
        DrawArrowMarker(spriteBatch, edgeX, edgeY, screenX, screenY, bodyColor * 0.8f);

        // Draw distance label
        string label = $"{body.Name} {FormatDistance(distance)}";
        int labelX = edgeX + 15;
        int labelY = edgeY - 6;

        // Keep label on screen
        var labelSize = _font.MeasureString(label);
        // If a label is wider than the screen, the upper bound falls below 5 and Clamp picks the
        // lower bound.
        labelX = (int)MathHelper.Clamp(labelX, 5, viewport.Width - labelSize.X - 5);
        labelY = (int)MathHelper.Clamp(labelY, 5, viewport.Height - labelSize.Y - 5);

        _font.DrawTextWithShadow(spriteBatch, label, new Vector2(labelX, labelY), bodyColor * 0.8f, Color.Black * 0.6f);
    }

    /// <summary>
    /// Draw star marker (filled circle with rays).
    /// </summary>
    private void DrawStarMarker(SpriteBatch spriteBatch, int x, int y, int size, Color color)
    {
        // Center glow
        int glowSize = size / 2;
        // For the minimum size of 8 this gives a radius of 2, so the core stays small relative to
        // the rays.
        DrawFilledCircle(spriteBatch, x, y, glowSize - 2, color);

        // Rays
        int rayLength = size / 2;
        for (int i = 0; i < 8; i++)
        {
            // Eight rays are spaced 45 degrees apart; each is a 2x2 dot at the ray tip, not a
            // line.
            float angle = i * MathHelper.PiOver4;
            int dx = (int)(MathF.Cos(angle) * rayLength);
            int dy = (int)(MathF.Sin(angle) * rayLength);
            // The 1 px offset centers the 2x2 dot on the computed point.
            spriteBatch.Draw(_pixelTexture, new Rectangle(x + dx - 1, y + dy - 1, 2, 2), color);
        }
    }

    /// <summary>
    /// Draw planet marker (circle with optional rings).
    /// </summary>
    private void DrawPlanetMarker(SpriteBatch spriteBatch, int x, int y, int size, Color color, bool hasRings)
    {
        int radius = size / 2;
        DrawFilledCircle(spriteBatch, x, y, radius, color);

        // Ring indicator
        if (hasRings)
        {
            // The ring is 4 px wider on each side than the planet disc, so it stays visible at
            // every marker size.
            int ringWidth = size + 8;
            int ringHeight = 4;
            spriteBatch.Draw(_pixelTexture,
                new Rectangle(x - ringWidth / 2, y - ringHeight / 2, ringWidth, ringHeight),
                color * 0.6f);
        }
    }

    /// <summary>
    /// Draw station marker (cross with corner brackets).
    /// </summary>
    private void DrawStationMarker(SpriteBatch spriteBatch, int x, int y, int size, Color color)
    {
        // With odd sizes, integer halving makes the cross 1 px off-center; markers are small
        // enough that this does not show.
        int half = size / 2;

        // Cross
        spriteBatch.Draw(_pixelTexture, new Rectangle(x - half, y - 1, size, 2), color);
        spriteBatch.Draw(_pixelTexture, new Rectangle(x - 1, y - half, 2, size), color);

        // Corner brackets
        int bracket = half / 2;
        // Each corner uses a horizontal and a vertical 2 px bar; the -2 offsets keep the bars
        // inside the marker box.
        spriteBatch.Draw(_pixelTexture, new Rectangle(x - half, y - half, bracket, 2), color);
        spriteBatch.Draw(_pixelTexture, new Rectangle(x - half, y - half, 2, bracket), color);
        spriteBatch.Draw(_pixelTexture, new Rectangle(x + half - bracket, y - half, bracket, 2), color);
        spriteBatch.Draw(_pixelTexture, new Rectangle(x + half - 2, y - half, 2, bracket), color);
        spriteBatch.Draw(_pixelTexture, new Rectangle(x - half, y + half - 2, bracket, 2), color);
        spriteBatch.Draw(_pixelTexture, new Rectangle(x - half, y + half - bracket, 2, bracket), color);
        spriteBatch.Draw(_pixelTexture, new Rectangle(x + half - bracket, y + half - 2, bracket, 2), color);
        spriteBatch.Draw(_pixelTexture, new Rectangle(x + half - 2, y + half - bracket, 2, bracket), color);
    }

    /// <summary>
    /// Draw arrow pointing toward off-screen target.
    /// </summary>
    private void DrawArrowMarker(SpriteBatch spriteBatch, int x, int y, float dirX, float dirY, Color color)
    {
        // Base square
        int size = 5;
        // The base is a 10x10 square at 60% of the passed color, which is already dimmed.
        spriteBatch.Draw(_pixelTexture, new Rectangle(x - size, y - size, size * 2, size * 2), color * 0.6f);

        // Tip toward the target
        int tipX = x + (int)(dirX * 10f);
        int tipY = y + (int)(dirY * 10f);
        spriteBatch.Draw(_pixelTexture, new Rectangle(tipX - 3, tipY - 3, 6, 6), color);
    }

    /// <summary>
    /// Draw filled circle.
    /// </summary>
    private void DrawFilledCircle(SpriteBatch spriteBatch, int centerX, int centerY, int radius, Color color)
    {
        // Simple scanline circle
        for (int iy = -radius; iy <= radius; iy++)
        {
            // For each row, the half-width follows x² + y² = r². Negative radii draw nothing
            // because the loop does not run. Example: with r = 4 and row 2, the half-width is
            // floor(sqrt(12)) = 3.
            int halfWidth = (int)MathF.Sqrt(radius * radius - iy * iy);
            // Each row is drawn as one 1 px-high rectangle, so the draw count grows with the
            // diameter, not the area.
            spriteBatch.Draw(_pixelTexture, new Rectangle(centerX - halfWidth, centerY + iy, halfWidth * 2, 1), color);
        }
    }

    /// <summary>
    /// Draw nearest body info at bottom of screen.
    /// </summary>
    private void DrawNearestBodyInfo(SpriteBatch spriteBatch, CelestialBody body, Vector3 playerPosition, Viewport viewport)
    {
        // This uses the surface distance, while markers use center distance, so the panel shows a
        // smaller number than the marker label.
        float surfaceDist = body.GetDistanceToSurface(playerPosition);

        int panelX = 10;
        // The panel is pinned 190 px above the bottom edge regardless of its height.
        int panelY = viewport.Height - 190;
        int panelWidth = 175;
        // The extra 13 px fits the LANDABLE line below four 14 px text rows.
        int panelHeight = body.CanLand ? 78 : 65;

        // Panel background
        spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, panelY, panelWidth, panelHeight), HudPanel);

        // Border
        Color borderColor = GetMarkerColor(body);
        // The bottom accent is 2 px high, drawn inside the panel at 60% strength; the left edge is
        // drawn at 30%.
        spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, panelY + panelHeight - 2, panelWidth, 2), borderColor * 0.6f);
        spriteBatch.Draw(_pixelTexture, new Rectangle(panelX, panelY, 2, panelHeight), borderColor * 0.3f);

        // Text rows advance 14 px; the value in the DIST row is indented 40 px past the label.
        int textX = panelX + 10;
        int textY = panelY + 8;

        // Title
        _font.DrawText(spriteBatch, "TARGET", new Vector2(textX, textY), HudDim);
        textY += 14;

        // Body name
        _font.DrawText(spriteBatch, body.Name.ToUpper(), new Vector2(textX, textY), borderColor);
        textY += 14;

        // Type
        string typeStr = body.BodyType.ToString().ToUpper();
        _font.DrawText(spriteBatch, typeStr, new Vector2(textX, textY), HudDim * 0.8f);
        textY += 14;

        // Distance
        _font.DrawText(spriteBatch, "DIST", new Vector2(textX, textY), HudDim);
        _font.DrawText(spriteBatch, FormatDistance(surfaceDist), new Vector2(textX + 40, textY), Color.White * 0.9f);
        textY += 14;

        // Landing status
        if (body.CanLand)
        {
            _font.DrawText(spriteBatch, "LANDABLE", new Vector2(textX, textY), HudSuccess * 0.9f);
        }
    }

    /// <summary>
    /// Project 3D world position to screen coordinates.
    /// </summary>
    private Vector3 ProjectToScreen(Vector3 worldPosition, Matrix viewProjection, Viewport viewport)
    {
        // Transform to clip space
        var clipPos = Vector4.Transform(new Vector4(worldPosition, 1f), viewProjection);

        // Check if behind camera
        if (clipPos.W <= 0)
        {
            // A point behind or on the camera plane would flip or divide by zero in the
            // perspective divide. Coordinates far outside the viewport are returned so it is
            // treated as off-screen, and Z keeps the W sign for IsOnScreen.
            return new Vector3(-1000, -1000, clipPos.W); // Off screen
        }

        // Perspective divide
        var ndc = new Vector3(clipPos.X, clipPos.Y, clipPos.Z) / clipPos.W;

        // Convert NDC to screen coordinates
        float screenX = (ndc.X + 1f) * 0.5f * viewport.Width;
        float screenY = (1f - ndc.Y) * 0.5f * viewport.Height;

        // Z carries the clip W, which is positive for points in front of the camera.
        return new Vector3(screenX, screenY, clipPos.W);
    }

    /// <summary>
    /// Check if screen position is within visible area.
    /// </summary>
    private bool IsOnScreen(Vector3 screenPos, Viewport viewport)
    {
        // Edges are inclusive, so a marker exactly on the border still counts as on-screen.
        return screenPos.Z > 0 &&
               screenPos.X >= 0 && screenPos.X <= viewport.Width &&
               screenPos.Y >= 0 && screenPos.Y <= viewport.Height;
    }

    /// <summary>
    /// Get color for celestial body type.
    /// </summary>
    private Color GetMarkerColor(CelestialBody body)
    {
        // Colors are shared by markers, labels, arrows and the panel accent, so one change updates
        // all of them.
        return body.BodyType switch
        {
            CelestialBodyType.Star => new Color(255, 220, 100),
            CelestialBodyType.Planet => new Color(80, 180, 255),
            CelestialBodyType.GasGiant => new Color(255, 180, 100),
            CelestialBodyType.IceGiant => new Color(100, 220, 255),
            CelestialBodyType.Moon => new Color(180, 190, 200),
            CelestialBodyType.Station => new Color(100, 255, 150),
            CelestialBodyType.Asteroid => new Color(180, 140, 100),
            CelestialBodyType.DwarfPlanet => new Color(200, 150, 255),
            _ => Color.White
        };
    }

    /// <summary>
    /// Format world distance as human-readable string.
    /// </summary>
    private string FormatDistance(float worldDistance)
    {
        // All thresholds compare meters, not world units, so the conversion must happen first.
        float meters = WorldConstants.WorldToMeters(worldDistance);

        if (meters < 1000)
            return $"{meters:F0} m";
        else if (meters < 1_000_000)
            return $"{meters / 1000f:F1} km";
        else if (meters < 1_000_000_000)
            return $"{meters / 1_000_000f:F2} Mm";
        else if (meters < 149_597_870_700)
            return $"{meters / 1_000_000_000f:F2} Gm";
        else
            return $"{meters / 149_597_870_700f:F3} AU";
    }

    public void Dispose()
    {
        // The texture is owned by this HUD, and the device and font are not disposed here.
        _pixelTexture?.Dispose();
    }
}
