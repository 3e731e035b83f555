/*
 * Draws the flight HUD overlays for interstellar warp and in-system navigation: a warp destination
 * marker or an edge arrow toward it, an alignment and charge panel, a full-screen charging screen,
 * and an in-warp screen with star streaks and a progress panel. A navigation marker shows either
 * as corner brackets around the target or as an edge arrow, with its distance formatted by
 * FormatNavDistance. All drawing goes through _spriteBatch, _font, _pixelTexture and line and
 * circle helpers, so these methods must run between the sprite batch's Begin and End. Pulses come
 * from sine waves of Time.TotalTime, _warpChargeTime or _warpTime. DrawNavigationTargetMarker also
 * changes state: it clears _navigationTarget on arrival or when N is pressed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;

namespace StarmadeRemake.GameStates;

/// <summary>
/// Flight mode - piloting a space ship
/// </summary>
public partial class FlightModeState : IGameState
{
    /// <summary>
    /// Draw a pulsing, animated target marker at the warp destination
    /// </summary>
    private void DrawWarpTargetMarker(Vector2 position, Color color, bool isAligned)
    {
        // Reaching alignment makes the marker jump in size, from a 30 px to a 40 px half-size, and
        // its lines thicken from 2 px to 3 px.
        int markerSize = isAligned ? 40 : 30;
        int thickness = isAligned ? 3 : 2;
        
        // Outer diamond marker
        var points = new Vector2[]
        {
            position + new Vector2(0, -markerSize),
            position + new Vector2(markerSize, 0),
            position + new Vector2(0, markerSize),
            position + new Vector2(-markerSize, 0)
        };
        
        // Draw diamond
        for (int i = 0; i < 4; i++)
        {
            // The (i + 1) % 4 index wraps the last corner back to the first, which closes the
            // diamond in the order top, right, bottom, left.
            DrawLine(points[i], points[(i + 1) % 4], color, thickness);
        }
        
        // The inner circle and the pulsing ring appear only once the ship is aligned, so the plain
        // diamond shows the not-yet-aligned state.
        if (isAligned)
        {
            // Inner pulsing circle when aligned
            DrawCircleOutline(position, markerSize / 2, color, 2);
            
            // Pulsing outer ring
            float pulse = (MathF.Sin(Time.TotalTime * 4f) + 1f) * 0.5f;
            // The pulse runs from 0 to 1 at 4 rad/s, a period of about 1.57 s. Multiplying a Color
            // by a float scales alpha as well, so the ring fades between 50% and 100%, and its
            // radius swings between 32 and 40 px for the 40 px aligned marker.
            Color pulseColor = color * (0.5f + pulse * 0.5f);
            DrawCircleOutline(position, (int)(markerSize * (0.8f + pulse * 0.2f)), pulseColor, 1);
        }
        
        // Target name below marker
        string targetName = _game.Galaxy.WarpTarget?.Name ?? "Unknown";
        // Text width is estimated at 7 px per character, and only X is used to centre the text.
        // For example, a 10-character name counts as 70 px wide and is shifted 35 px left.
        var textSize = new Vector2(targetName.Length * 7, 12);
        // The name sits markerSize + 20 above the centre, which is 60 px when aligned and 50 px
        // otherwise. The grey label goes 15 px higher still.
        _font.DrawText(_spriteBatch, targetName, position - new Vector2(textSize.X / 2f, markerSize + 20), color);
        
        // Subtle "WARP TARGET" text
        string label = "WARP TARGET";
        // Length * 3.5 is the same half-width estimate: the 11-character label shifts 38.5 px
        // left.
        _font.DrawText(_spriteBatch, label, position - new Vector2(label.Length * 3.5f, markerSize + 35), Color.Gray);
    }
    
    /// <summary>
    /// Draw off-screen indicator pointing toward the warp target
    /// </summary>
    private void DrawOffscreenWarpIndicator(Vector3 direction, Color color)
    {
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        Vector2 center = new(screenWidth / 2f, screenHeight / 2f);
        
        // Project direction to screen edge
        Vector4 clipPos = Vector4.Transform(new Vector4(direction * 100000f, 1f), _camera.ViewMatrix * _camera.ProjectionMatrix);
        
        // Handle behind-camera targets
        if (clipPos.W < 0)
        {
            clipPos.X = -clipPos.X;
            clipPos.Y = -clipPos.Y;
            clipPos.W = -clipPos.W;
        }
        
        // The direction was scaled by 100000 before projection so that it projects like a very
        // distant point. Dividing by W gives normalized device coordinates, and only X and Y are
        // used to get a screen direction.
        Vector3 ndc = new(clipPos.X, clipPos.Y, clipPos.Z);
        ndc /= clipPos.W;
        
        // Get direction on screen
        Vector2 screenDir = new(ndc.X, -ndc.Y);
        // NDC Y points up and screen Y points down, hence the negated Y above. A near-zero vector
        // falls back to straight up so Normalize never divides by zero.
        if (screenDir.LengthSquared() < 0.000001f)
        {
            screenDir = new Vector2(0, -1);
        }
        screenDir.Normalize();
        screenDir = -screenDir; // Flip for behind-camera targets
        
        // Find edge position
        int edgeMargin = 60;
        // These are the half-extents of the screen less a 60 px margin; on a 1920x1080 viewport
        // they are 900 and 480.
        float maxX = screenWidth / 2f - edgeMargin;
        float maxY = screenHeight / 2f - edgeMargin;
        
        float scaleX = MathF.Abs(screenDir.X) > 0.001f ? maxX / MathF.Abs(screenDir.X) : float.MaxValue;
        float scaleY = MathF.Abs(screenDir.Y) > 0.001f ? maxY / MathF.Abs(screenDir.Y) : float.MaxValue;
        // The smaller scale stops the arrow at whichever edge it meets first. For example, a
        // direction of (0.6, 0.8) gives 1500 against 600, so the scale is 600 and the arrow lands
        // at (1320, 1020). An axis near zero gets float.MaxValue so that the other axis always
        // wins.
        float scale = MathF.Min(scaleX, scaleY);
        
        Vector2 edgePos = center + screenDir * scale;
        
        // Draw pointing arrow
        int arrowSize = 20;
        float angle = MathF.Atan2(screenDir.Y, screenDir.X);
        
        Vector2 tip = edgePos;
        // The two wings sit 20 px back from the tip, at ±0.5 rad (about 29°) around the outward
        // direction, so the arrowhead points at the screen edge.
        Vector2 left = edgePos - new Vector2(MathF.Cos(angle - 0.5f), MathF.Sin(angle - 0.5f)) * arrowSize;
        Vector2 right = edgePos - new Vector2(MathF.Cos(angle + 0.5f), MathF.Sin(angle + 0.5f)) * arrowSize;
        
        DrawLine(tip, left, color, 3);
        DrawLine(tip, right, color, 3);
        DrawLine(left, right, color, 2);
        
        // "WARP" text
        Vector2 textPos = edgePos - screenDir * 30;
        // The text is placed 30 px back toward the centre. The (14, 6) offset centres the four
        // characters at 3.5 px each and half of a 12 px line.
        _font.DrawText(_spriteBatch, "WARP", textPos - new Vector2(14, 6), color);
    }
    
    /// <summary>
    /// Draw warp target info panel at bottom of screen
    /// </summary>
    private void DrawWarpTargetInfoPanel(StarData target, float distanceLY, float alignment, bool isAligned)
    {
        const int textTopPadding = 10;   // Used for text block offsets
        
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        
        int panelWidth = 320;
        // The panel is centred and anchored 20 px above the bottom. On a 1920x1080 viewport an
        // aligned panel gets px 800 and py 960, and an unaligned one gets py 980.
        int panelHeight = isAligned ? 100 : 80;
        int px = (screenWidth - panelWidth) / 2;
        int py = screenHeight - panelHeight - 20;
        
        // Panel background
        _spriteBatch.Draw(_pixelTexture, new Rectangle(px, py, panelWidth, panelHeight), HudPanel);
        
        // Border
        Color borderColor = isAligned ? Color.Cyan : HudDim;
        // The four 2 px strips are drawn over the background's own edges, so the border stays
        // inside the panel rectangle.
        _spriteBatch.Draw(_pixelTexture, new Rectangle(px, py, panelWidth, 2), borderColor);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(px, py + panelHeight - 2, panelWidth, 2), borderColor);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(px, py, 2, panelHeight), borderColor);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(px + panelWidth - 2, py, 2, panelHeight), borderColor);
        
        // Target name
        int yOffset = py + textTopPadding;
        int centerX = px + panelWidth / 2;
        
        string title = "WARP TARGET: " + target.Name;
        // Each line is centred with the 3.5 px-per-character half-width. Rows advance by 18 px,
        // then 16 px, then the bar height plus 8 px, so the status line always lands at py + 64,
        // inside even the 80 px panel.
        _font.DrawText(_spriteBatch, title, new Vector2(centerX - title.Length * 3.5f, yOffset), Color.White);
        yOffset += 18;
        
        // Distance
        string distText = $"Distance: {distanceLY:F2} light-years";
        _font.DrawText(_spriteBatch, distText, new Vector2(centerX - distText.Length * 3.5f, yOffset), HudDim);
        yOffset += 16;
        
        // Alignment status bar
        int barWidth = 200;
        int barHeight = 12;
        int barX = centerX - barWidth / 2;
        
        // Bar background
        _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, yOffset, barWidth, barHeight), new Color(20, 30, 40));
        
        // Alignment fill
        int fillWidth = (int)(barWidth * MathHelper.Clamp(alignment, 0f, 1f));
        // The fill was clamped above, so an alignment outside 0 to 1 can never draw a negative or
        // overflowing width. For example, 0.75 fills 150 of the 200 px.
        Color barColor = isAligned ? Color.Cyan : Color.Yellow;
        _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, yOffset, fillWidth, barHeight), barColor);
        
        // Threshold marker
        int thresholdX = barX + (int)(barWidth * WarpAlignmentThreshold);
        // The white tick is 2 px wide and 4 px taller than the bar, centred on barWidth *
        // WarpAlignmentThreshold, and marks how far the fill has to reach.
        _spriteBatch.Draw(_pixelTexture, new Rectangle(thresholdX - 1, yOffset - 2, 2, barHeight + 4), Color.White);
        
        yOffset += barHeight + 8;
        
        // Status message
        if (_isWarpCharging)
        {
            // Charging takes priority over the aligned prompt. Progress is elapsed time over
            // duration, clamped to 0 to 1, and the "0" format rounds it: 1.5 s of a 3 s charge
            // shows "50%".
            float chargeProgress = MathHelper.Clamp(_warpChargeTime / WarpChargeDuration, 0, 1);
            string chargeText = $"Charging warp drive... {chargeProgress * 100:0}%";
            Color chargeColor = Color.Lerp(Color.Yellow, Color.Cyan, chargeProgress);
            _font.DrawText(_spriteBatch, chargeText, new Vector2(centerX - chargeText.Length * 3.5f, yOffset), chargeColor);
        }
        else if (isAligned)
        {
            string readyText = ">>> PRESS ENTER TO ENGAGE WARP <<<";
            // This pulse is faster than the marker's, at 6 rad/s with a period of about 1.05 s,
            // and swings the prompt between yellow and cyan.
            float pulse = (MathF.Sin(Time.TotalTime * 6f) + 1f) * 0.5f;
            Color readyColor = Color.Lerp(Color.Yellow, Color.Cyan, pulse);
            _font.DrawText(_spriteBatch, readyText, new Vector2(centerX - readyText.Length * 3.5f, yOffset), readyColor);
        }
        else
        {
            string alignText = "Align ship with target marker";
            _font.DrawText(_spriteBatch, alignText, new Vector2(centerX - alignText.Length * 3.5f, yOffset), HudWarning);
        }
    }
    
    /// <summary>
    /// Draw the navigation target marker in flight mode
    /// </summary>
    private void DrawNavigationTargetMarker()
    {
        // With no navigation target nothing is drawn, and the N-key check below is skipped too.
        if (_navigationTarget == null) return;
        
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        Vector2 center = new(screenWidth / 2f, screenHeight / 2f);
        
        // Calculate target position relative to player
        Vector3 toTargetVec = _navigationTarget.WorldPosition.ToRelativeVector3(_playerShip.WorldPosition);
        // The distance is measured from the player's ship, not from the camera, and it drives both
        // the arrival test and the distance shown on the marker.
        float worldUnits = toTargetVec.Length();
        
        // Arrival: clear target when within 2 planet radii (visually "there")
        float arrivalThreshold = _navigationTarget.Radius * 2f;
        // Arrival is within twice the body's radius: for a radius of 500 the target clears under
        // 1000 units. The method returns before drawing, so the marker disappears on that same
        // frame.
        if (worldUnits < arrivalThreshold)
        {
            _navigationTarget = null;
            return;
        }
        
        // Get direction to target
        Vector3 toTarget = _navigationTarget.WorldPosition.ToRelativeVector3(_camera.WorldPosition);
        Vector3.Normalize(toTarget);
        
        // Project to screen space
        Vector4 clipPos = Vector4.Transform(new Vector4(toTarget, 1f), _camera.ViewMatrix * _camera.ProjectionMatrix);
        
        // A positive W means the point is in front of the camera. Points behind it skip projection
        // and go straight to the edge indicator.
        bool onScreen = clipPos.W > 0;
        Vector2 screenPos = center;
        
        if (onScreen && clipPos.W > 0)
        {
            Vector3 ndc = new(clipPos.X, clipPos.Y, clipPos.Z);
            ndc /= clipPos.W;
            
            // This maps NDC to pixels: X from -1..1 becomes 0..width, and Y is flipped. On a
            // 1920x1080 viewport, NDC (0.5, 0.5) becomes (1440, 270).
            screenPos = new Vector2(
                (ndc.X + 1f) * 0.5f * screenWidth,
                (1f - ndc.Y) * 0.5f * screenHeight
            );
            
            // Check bounds
            onScreen = screenPos.X >= 0 && screenPos.X <= screenWidth && 
                       screenPos.Y >= 0 && screenPos.Y <= screenHeight;
        }
        
        // Get color - use celestial body color
        Color markerColor = _navigationTarget.PrimaryColor;
        // Bodies whose colour is transparent or pure white get cyan, so that the later blend
        // toward white still shows a tint.
        if (markerColor == Color.Transparent || markerColor == Color.White)
            markerColor = Color.Cyan; // Default to cyan for unknown bodies
        
        // Blend toward white to indicate navigation target
        markerColor = Color.Lerp(markerColor, Color.White, 0.3f);
        
        // Pulsing effect for navigation target
        float pulse = (MathF.Sin(Time.TotalTime * 3f) + 1f) * 0.5f;
        // The marker colour is first blended 30% toward white, then scaled between 0.7 and 1.0
        // brightness at 3 rad/s. Because Color multiplication scales alpha as well, the marker
        // also pulses in opacity.
        float brightness = 0.7f + pulse * 0.3f;
        markerColor *= brightness;
        
        // Draw marker
        if (onScreen)
        {
            // The bracket marker is used only when the target is both in front of the camera and
            // inside the viewport. Any other case uses the edge arrow.
            DrawNavTargetMarkerOnScreen(screenPos, markerColor, _navigationTarget.Name, worldUnits);
        }
        else
        {
            DrawNavTargetOffscreenIndicator(toTarget, markerColor, _navigationTarget.Name, worldUnits);
        }
        
        // Clear navigation with N key
        if (InputManager.IsKeyPressed(Keys.N))
        {
            // The key is checked after the marker is drawn, so the marker still shows on the frame
            // N is pressed. Since this draw method owns both the arrival and the N handling,
            // skipping the call also stops the target from clearing.
            _navigationTarget = null;
        }
    }
    
    /// <summary>
    /// Draws four corner brackets at ±25 px, each made of two 10 px legs pointing inward, plus a
    /// 4x4 centre dot. Text is centred at 3.5 px per character: the name 43 px above, the NAV
    /// TARGET label 55 px above and the distance 33 px below.
    /// </summary>
    private void DrawNavTargetMarkerOnScreen(Vector2 position, Color color, string name, float distance)
    {
        const int markerSize = 25;
        const int lineThickness = 2;
        
        // Draw corner brackets (navigation style)
        int bracketLength = 10;
        
        // Top-left
        DrawLine(position + new Vector2(-markerSize, -markerSize), position + new Vector2(-markerSize + bracketLength, -markerSize), color, lineThickness);
        DrawLine(position + new Vector2(-markerSize, -markerSize), position + new Vector2(-markerSize, -markerSize + bracketLength), color, lineThickness);
        
        // Top-right
        DrawLine(position + new Vector2(markerSize, -markerSize), position + new Vector2(markerSize - bracketLength, -markerSize), color, lineThickness);
        DrawLine(position + new Vector2(markerSize, -markerSize), position + new Vector2(markerSize, -markerSize + bracketLength), color, lineThickness);
        
        // Bottom-left
        DrawLine(position + new Vector2(-markerSize, markerSize), position + new Vector2(-markerSize + bracketLength, markerSize), color, lineThickness);
        DrawLine(position + new Vector2(-markerSize, markerSize), position + new Vector2(-markerSize, markerSize - bracketLength), color, lineThickness);
        
        // Bottom-right
        DrawLine(position + new Vector2(markerSize, markerSize), position + new Vector2(markerSize - bracketLength, markerSize), color, lineThickness);
        DrawLine(position + new Vector2(markerSize, markerSize), position + new Vector2(markerSize, markerSize - bracketLength), color, lineThickness);
        
        // Center dot
        _spriteBatch.Draw(_pixelTexture, new Rectangle((int)position.X - 2, (int)position.Y - 2, 4, 4), color);
        
        // Target name
        _font.DrawTextWithShadow(_spriteBatch, name, position - new Vector2(name.Length * 3.5f, markerSize + 18), color, Color.Black * 0.5f);
        
        // Distance
        string distStr = FormatNavDistance(distance);
        // The distance line is dimmed to 80% so the name stands out above it.
        _font.DrawTextWithShadow(_spriteBatch, distStr, position + new Vector2(-distStr.Length * 3.5f, markerSize + 8), color * 0.8f, Color.Black * 0.5f);
        
        // "NAV TARGET" label
        string labelStr = "NAV TARGET";
        _font.DrawText(_spriteBatch, labelStr, position - new Vector2(labelStr.Length * 3.5f, markerSize + 30), color * 0.6f);
    }
    
    /// <summary>
    /// Draws an arrow at the screen edge pointing in the target's sideways direction, with a
    /// bracket box, the name, the distance and a label. It returns without drawing when the target
    /// lies almost exactly on the camera's forward axis.
    /// </summary>
    private void DrawNavTargetOffscreenIndicator(Vector3 toTarget, Color color, string name, float distance)
    {
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        
        // Project onto screen edge
        Vector3 right = _camera.Right;
        Vector3 up = _camera.Up;
        
        // Unlike a projection, these dot products are not mirrored for a target behind the
        // camera, so they already point the arrow toward it.
        float screenX = Vector3.Dot(toTarget, right);
        float screenY = Vector3.Dot(toTarget, up);
        
        // Normalize to screen edge
        float len = MathF.Sqrt(screenX * screenX + screenY * screenY);
        // When the target is nearly dead ahead or dead behind, its sideways offset has no usable
        // direction, so nothing is drawn.
        if (len < 0.001f) return;
        
        screenX /= len;
        screenY /= len;
        screenY = -screenY; // Flip Y for screen coords
        
        // Position on screen edge
        int centerX = screenWidth / 2;
        int centerY = screenHeight / 2;
        int edgeMarginX = 50;
        int edgeMarginY = 50;
        
        // A 50 px margin applies on each side, and the divisor is floored at 0.001 so an
        // axis-aligned direction cannot divide by zero. For example, on 1920x1080 the direction
        // (0.6, -0.8) gives 910/0.6 ≈ 1516.7 and 490/0.8 = 612.5, so the scale is 612.5.
        float scaleX = (screenWidth / 2 - edgeMarginX) / MathF.Max(MathF.Abs(screenX), 0.001f);
        float scaleY = (screenHeight / 2 - edgeMarginY) / MathF.Max(MathF.Abs(screenY), 0.001f);
        float scale = MathF.Min(scaleX, scaleY);
        
        // Continuing the example, the edge point is (960 + 367, 540 - 490) = (1327, 50).
        int edgeX = centerX + (int)(screenX * scale);
        int edgeY = centerY + (int)(screenY * scale);
        
        // Draw arrow indicator
        int arrowSize = 15;
        Vector2 arrowPos = new Vector2(edgeX, edgeY);
        Vector2 arrowDir = new Vector2(screenX, screenY);
        // arrowPerp is the direction rotated by 90°, used to spread the arrowhead and to offset
        // the text sideways.
        Vector2 arrowPerp = new Vector2(-screenY, screenX);
        
        // The tip pokes 5 px past the edge point. The base sits 15 px back, and its corners spread
        // ±7.5 px along the perpendicular.
        Vector2 tip = arrowPos + arrowDir * 5;
        Vector2 arrowLeft = arrowPos - arrowDir * arrowSize + arrowPerp * arrowSize * 0.5f;
        Vector2 arrowRight = arrowPos - arrowDir * arrowSize - arrowPerp * arrowSize * 0.5f;
        
        DrawLine(tip, arrowLeft, color, 3);
        DrawLine(tip, arrowRight, color, 3);
        DrawLine(arrowLeft, arrowRight, color, 2);
        
        // Small diamond behind arrow
        int diamondSize = 10;
        // The box is centred 5 px back toward the screen centre. Each corner of the 20 px square
        // has two 8 px legs, drawn at 70% brightness.
        Vector2 diamondPos = arrowPos - arrowDir * 5;
        DrawLine(diamondPos + new Vector2(-diamondSize, -diamondSize), diamondPos + new Vector2(-diamondSize + 8, -diamondSize), color * 0.7f, 2);
        DrawLine(diamondPos + new Vector2(-diamondSize, -diamondSize), diamondPos + new Vector2(-diamondSize, -diamondSize + 8), color * 0.7f, 2);
        DrawLine(diamondPos + new Vector2(diamondSize, -diamondSize), diamondPos + new Vector2(diamondSize - 8, -diamondSize), color * 0.7f, 2);
        DrawLine(diamondPos + new Vector2(diamondSize, -diamondSize), diamondPos + new Vector2(diamondSize, -diamondSize + 8), color * 0.7f, 2);
        DrawLine(diamondPos + new Vector2(-diamondSize, diamondSize), diamondPos + new Vector2(-diamondSize + 8, diamondSize), color * 0.7f, 2);
        DrawLine(diamondPos + new Vector2(-diamondSize, diamondSize), diamondPos + new Vector2(-diamondSize, diamondSize - 8), color * 0.7f, 2);
        DrawLine(diamondPos + new Vector2(diamondSize, diamondSize), diamondPos + new Vector2(diamondSize - 8, diamondSize), color * 0.7f, 2);
        DrawLine(diamondPos + new Vector2(diamondSize, diamondSize), diamondPos + new Vector2(diamondSize, diamondSize - 8), color * 0.7f, 2);
        
        // Name and distance near arrow
        Vector2 textOffset = arrowPerp * 35;
        // The text goes 35 px out along the perpendicular, and its sign is chosen so the Y offset
        // is never positive. This keeps the text above the arrow whichever way the arrow points.
        if (textOffset.Y > 0) textOffset = -textOffset; // Keep text above the arrow
        Vector2 textPos = diamondPos + textOffset;
        float nameWidth = name.Length * 7;
        // Using the 7 px-per-character estimate, X is clamped so the centred name stays 5 px
        // inside the screen. Y is clamped to 20..height-30 so that the three stacked lines fit.
        textPos.X = MathHelper.Clamp(textPos.X, nameWidth / 2f + 5, screenWidth - nameWidth / 2f - 5);
        textPos.Y = MathHelper.Clamp(textPos.Y, 20, screenHeight - 30);
        
        _font.DrawTextWithShadow(_spriteBatch, name, textPos - new Vector2(name.Length * 3.5f, 0), color, Color.Black * 0.6f);
        string distStr = FormatNavDistance(distance);
        // Subtracting a negative Y moves text down: the distance sits 14 px below the name and the
        // label 28 px below it. The 35 px X offset centres the 10-character label.
        _font.DrawTextWithShadow(_spriteBatch, distStr, textPos - new Vector2(distStr.Length * 3.5f, -14), color * 0.8f, Color.Black * 0.6f);
        
        // "NAV TARGET" label
        _font.DrawText(_spriteBatch, "NAV TARGET", textPos - new Vector2(35, -28), color * 0.5f);
    }
    
    /// <summary>
    /// Units step up at each thousandfold. For example, 2,500,000 m shows as "2.50 Mm" and 750 m
    /// shows as "750 m". N formatting uses the current culture's group separator.
    /// </summary>
    private string FormatNavDistance(float worldUnits)
    {
        // The thresholds are in metres, so world units are converted first. Values exactly at a
        // threshold move up a unit: 1e6 m shows as "1.00 Mm" and 1e9 m as "1.00 Gm".
        float meters = WorldConstants.WorldToMeters(worldUnits);
        
        if (meters < 1000)
            return $"{meters:N0} m";
        if (meters < 1000000)
            return $"{meters / 1000:N1} km";
        if (meters < 1e9)
            return $"{meters / 1e6:N2} Mm";
        return $"{meters / 1e9:N2} Gm";
    }
    
    /// <summary>
    /// Draw UI during warp charging sequence
    /// </summary>
    private void DrawWarpChargeUI(StarData target, float distanceLY, float alignment)
    {
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        Vector2 center = new Vector2(screenWidth / 2f, screenHeight / 2f);
        
        // Charge progress based on time
        float chargeProgress = MathHelper.Clamp(_warpChargeTime / WarpChargeDuration, 0, 1);
        
        // Draw warp distortion effect
        DrawScreenWarpDistortion(screenWidth, screenHeight, center, chargeProgress, new Color(100, 150, 255));
        
        // Draw animated transition effects (center glow, particles)
        DrawWarpTransitionEffects(screenWidth, screenHeight, center);
        
        // Main status text
        string statusText = "CHARGING WARP DRIVE";
        // The status text is centred 40 px above the screen centre, above the distortion and glow
        // effects drawn before it.
        Vector2 statusPos = center - new Vector2(statusText.Length * 3.5f, 40);
        
        // The pulse is driven by _warpChargeTime rather than Time.TotalTime, so its phase restarts
        // with each new charge.
        float pulse = (MathF.Sin(_warpChargeTime * 6f) + 1f) * 0.5f;
        Color statusColor = Color.Lerp(Color.Yellow, Color.Cyan, pulse);
        _font.DrawTextWithShadow(_spriteBatch, statusText, statusPos, statusColor, Color.Black * 0.6f);
        
        // Charge bar
        int barWidth = 400;
        int barHeight = 14;
        int barX = (screenWidth - barWidth) / 2;
        // The bar is 400x14 px and sits 160 px above the bottom. Its fill goes from orange to cyan
        // as the charge grows: at 50% it fills 200 px.
        int barY = screenHeight - 160;
        
        // Bar background
        _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, barY, barWidth, barHeight), new Color(10, 20, 30) * 0.8f);
        
        // Charge fill
        int fillWidth = (int)(barWidth * chargeProgress);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, barY, fillWidth, barHeight), 
            Color.Lerp(Color.Orange, Color.Cyan, chargeProgress));
        
        // Percentage
        string pctText = $"{chargeProgress * 100f:0}%";
        // The percentage sits 18 px above the bar. The target and distance lines sit at 40 px and
        // 24 px above it, all centred on the bar's midpoint.
        _font.DrawText(_spriteBatch, pctText, new Vector2(barX + barWidth / 2 - pctText.Length * 3.5f, barY - 18), Color.White);
        
        // Alignment indicator
        string alignText = alignment >= WarpAlignmentThreshold ? "Alignment locked" : "Hold alignment to complete charge";
        // Alignment is compared directly with WarpAlignmentThreshold using >=, so a value exactly
        // at the threshold already counts as locked.
        Color alignColor = alignment >= WarpAlignmentThreshold ? Color.Cyan : HudWarning;
        _font.DrawText(_spriteBatch, alignText, new Vector2(barX + barWidth / 2 - alignText.Length * 3.5f, barY + barHeight + 12), alignColor);
        
        // Target info
        string targetText = "Target: " + target.Name;
        string distText = $"Distance: {distanceLY:F2} ly";
        _font.DrawTextWithShadow(_spriteBatch, targetText, new Vector2(barX + barWidth / 2 - targetText.Length * 3.5f, barY - 40), HudDim, Color.Black * 0.6f);
        _font.DrawTextWithShadow(_spriteBatch, distText, new Vector2(barX + barWidth / 2 - distText.Length * 3.5f, barY - 24), HudDim, Color.Black * 0.6f);
    }
    
    /// <summary>
    /// Draw enhanced UI during interstellar warp
    /// </summary>
    private void DrawWarpProgressUI(StarData target, float distanceLY)
    {
        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        Vector2 center = new Vector2(screenWidth / 2f, screenHeight / 2f);
        
        // Draw the animated transition effects (center glow, particles, flash)
        DrawWarpTransitionEffects(screenWidth, screenHeight, center);
        
        // Enhanced star streaks with speed-based effects
        float speedFactor = MathHelper.Clamp(_interstellarWarpSpeedLY / WarpMaxSpeedLY, 0.1f, 1f);
        
        // Seeded random for consistent streak pattern (outside loop for efficiency)
        var random = new Random(42);
        
        // Many star streaks radiating from center with velocity
        int streakCount = 200;
        
        // Color shift towards blue at higher speeds
        Color baseStreakColor = Color.Lerp(Color.White, new Color(100, 150, 255), speedFactor * 0.7f);
        
        // The Random is recreated with seed 42 on every call, so streak i gets the same angle,
        // length, phase and brightness every frame, and only _warpTime moves it. Adding, removing
        // or reordering any NextDouble call in the loop reshuffles the whole pattern. speedFactor
        // is clamped to 0.1..1, so it is never zero in the divisions below.
        for (int i = 0; i < streakCount; i++)
        {
            // These draws give an angle from 0 to 2π, a length from 400 to 1200 and a phase from 0
            // to 1.
            float angle = (float)random.NextDouble() * MathHelper.TwoPi;
            float streakLength = 400f + (float)random.NextDouble() * 800f;
            float startOffset = (float)random.NextDouble();
            
            // Random per-streak brightness
            float brightness = 0.5f + (float)random.NextDouble() * 0.5f;
            
            // Calculate streak position with speed-based elongation
            float maxRadius = MathF.Max(screenWidth, screenHeight) * 1.2f;
            // This is the time for one outward sweep. On a 1920 px-wide screen maxRadius is 2304,
            // so a length of 800 at speedFactor 1 takes 2.88 s, and at speedFactor 0.1 it takes
            // 28.8 s.
            float travelTime = maxRadius / (streakLength * speedFactor);
            // The phase offset spreads the streaks along their paths, and % 1 wraps each one back
            // to the centre when its sweep ends.
            float progress = (_warpTime / travelTime + startOffset) % 1f;
            
            // Streak moves outward
            float startRadius = 10f + progress * maxRadius * 0.95f;
            // The head runs from 10 px out to 10 + 0.95 * maxRadius, and the tail adds 30 +
            // speedFactor * 200 * (0.3..1.0). For example, at progress 0.5 and speed 1 with
            // maxRadius 2304, the start is 1104.4 and the end is 1264.4.
            float endRadius = startRadius + 30f + speedFactor * 200f * (0.3f + progress * 0.7f);
            
            Vector2 start = center + new Vector2(MathF.Cos(angle) * startRadius, MathF.Sin(angle) * startRadius);
            Vector2 end = center + new Vector2(MathF.Cos(angle) * endRadius, MathF.Sin(angle) * endRadius);
            
            // Fade and brightness based on position
            float distFromCenter = Vector2.Distance(center, start) / (maxRadius * 0.5f);
            // Distance is measured against half of maxRadius, so alpha reaches zero at 1152 px in
            // that example. Streaks past that point are invisible.
            float alpha = (1f - MathHelper.Clamp(distFromCenter, 0f, 1f)) * speedFactor * brightness;
            
            // Soften the fade curve
            alpha = MathF.Pow(alpha, 0.7f);
            // The 0.7 power applied above lifts middle values, for example 0.25 becomes about
            // 0.38. The colour shifts up to 60% toward light blue as the streak moves outward.
            Color streakColor = Color.Lerp(
                baseStreakColor,
                new Color(50, 200, 255),
                progress * 0.6f
            ) * alpha;
            
            // Thicker streaks near the center
            int thickness = progress < 0.2f ? 3 : progress < 0.5f ? 2 : 1;
            
            // Draw with slight gradient for speed effect
            for (int j = 0; j < 3; j++)
            {
                // Three overlapping passes are drawn: at 0.4 strength and the base thickness, then
                // 0.27 at +1 px, then 0.13 at +2 px, so the wider layers are fainter. The base
                // thickness is 3 px for progress under 0.2, 2 px under 0.5, and 1 px otherwise.
                Color gradColor = streakColor * ((3 - j) / 3f * 0.4f);
                DrawLine(start, end, gradColor, thickness + j);
            }
        }
        
        // Central glow effect (increases with speed)
        if (speedFactor > 0.5f)
        {
            // The glow appears only above half speed. It pulses with _warpTime at 6 rad/s, and its
            // alpha peaks at 0.15 * speedFactor.
            float glowPulse = MathF.Sin(_warpTime * 6f) * 0.5f + 0.5f;
            float glowAlpha = glowPulse * speedFactor * 0.15f;
            Color glowColor = new Color(150, 200, 255, 255) * glowAlpha;
            DrawFilledCircle(center, 10, glowColor);
        }
        
        // Progress bar at bottom (enhanced)
        int barWidth = 380;
        int barHeight = 130;
        int barX = (screenWidth - barWidth) / 2;
        // The panel is 380x130 px, centred and 50 px above the bottom; on 1920x1080 it starts at
        // (770, 900). The background alpha of 220 leaves the streaks faintly visible through it.
        int barY = screenHeight - barHeight - 50;
        
        // Panel background
        _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, barY, barWidth, barHeight), 
            new Color(0, 10, 20, 220));
        
        // Border glow
        _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, barY, barWidth, 2), Color.Cyan * 0.5f);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, barY + barHeight - 2, barWidth, 2), Color.Cyan * 0.5f);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(barX, barY, 2, barHeight), Color.Cyan * 0.5f);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(barX + barWidth - 2, barY, 2, barHeight), Color.Cyan * 0.5f);
        
        int yOffset = barY + 12;
        
        // Warping text
        int centerX = barX + barWidth / 2;
        
        // Animated warp text
        float pulse = (MathF.Sin(Time.TotalTime * 3f) + 1f) * 0.5f;
        string warpText = ">>> WARPING TO " + target.Name.ToUpper() + " <<<";
        Color textColor = Color.Lerp(Color.Cyan, Color.White, pulse * 0.3f);
        _font.DrawTextWithShadow(_spriteBatch, warpText, new Vector2(centerX - warpText.Length * 3.5f, yOffset), textColor, Color.Black);
        // Rows run from the panel top: the title at +12, the bar at +34, then the speed and
        // distance row, the ETA and the hint.
        yOffset += 22;
        
        // Enhanced progress bar
        int progressBarWidth = 320;
        int progressBarHeight = 18;
        int progressBarX = centerX - progressBarWidth / 2;
        
        // Bar background
        _spriteBatch.Draw(_pixelTexture, new Rectangle(progressBarX, yOffset, progressBarWidth, progressBarHeight), 
            new Color(20, 30, 40));
        
        // Animated fill with shimmer
        int segments = 20;
        int segmentWidth = progressBarWidth / segments;
        // The bar has 20 segments of 16 px each, and the filled count truncates. For example,
        // progress 0.57 gives 11.4, so 11 segments are filled while the text reads 57%.
        int filledSegments = (int)(segments * _interstellarWarpProgress);
        
        for (int i = 0; i < filledSegments; i++)
        {
            float shimmer = (MathF.Sin(Time.TotalTime * 8f + i * 0.3f) + 1f) * 0.5f;
            Color segmentColor = Color.Lerp(Color.Cyan, Color.White, shimmer * 0.3f);
            // Each segment is inset 1 px on every side, leaving 14x16 blocks with 2 px gaps. The
            // shimmer phase advances 0.3 rad per segment, so a wave runs along the bar.
            _spriteBatch.Draw(_pixelTexture, new Rectangle(progressBarX + i * segmentWidth + 1, yOffset + 1, segmentWidth - 2, progressBarHeight - 2), segmentColor);
        }
        
        // Progress percentage
        string progressText = $"{(int)(_interstellarWarpProgress * 100)}%";
        _font.DrawTextWithShadow(_spriteBatch, progressText, 
            new Vector2(centerX - progressText.Length * 3.5f, yOffset + 2), 
            Color.White, Color.Black);
        
        yOffset += progressBarHeight + 10;
        
        // Speed and distance info in columns
        string speedText = $"Speed: {_interstellarWarpSpeedLY:F1} ly/s";
        string distText = $"Distance: {distanceLY:F2} ly";
        
        _font.DrawText(_spriteBatch, speedText, new Vector2(barX + 15, yOffset), Color.White);
        // Speed is left-aligned 15 px inside the panel. Distance starts 155 px before the right
        // edge.
        _font.DrawText(_spriteBatch, distText, new Vector2(barX + barWidth - 155, yOffset), Color.White);
        yOffset += 18;
        
        // ETA
        float eta = _interstellarWarpSpeedLY > 0.01f ? distanceLY / _interstellarWarpSpeedLY : 999f;
        // The ETA is light-years divided by light-years per second. Speeds of 0.01 or less fall
        // back to 999, which the minutes branch shows as "16m 39s".
        string etaText;
        Color etaColor;
        if (eta < 60)
        {
            etaText = $"ETA: {eta:F1}s";
            // Under a minute, the colour moves from yellow to lime as 1 - eta/30 rises. An ETA of
            // 15 s is halfway, 30 to 60 s stays plain yellow, and 0 s is full lime.
            etaColor = Color.Lerp(Color.Yellow, Color.Lime, MathHelper.Clamp(1 - eta / 30f, 0, 1));
        }
        else if (eta < 3600)
        {
            int mins = (int)(eta / 60);
            // For example, 125 s shows as "2m 5s"; seconds are not zero-padded.
            int secs = (int)(eta % 60);
            etaText = $"ETA: {mins}m {secs}s";
            etaColor = Color.Yellow;
        }
        else
        {
            // An ETA of an hour or more shows the grey placeholder text instead of a time.
            etaText = $"ETA: Calculating...";
            etaColor = Color.Gray;
        }
        
        // Pulsing ETA
        float etaPulse = (MathF.Sin(Time.TotalTime * 2f) + 1f) * 0.5f;
        // A white tint of up to 20% is blended in at 2 rad/s on top of whichever colour the ETA
        // branch chose.
        Color pulsingEtaColor = Color.Lerp(etaColor, Color.White, etaPulse * 0.2f);
        _font.DrawTextWithShadow(_spriteBatch, etaText, new Vector2(centerX - etaText.Length * 3.5f, yOffset), pulsingEtaColor, Color.Black);
        yOffset += 18;
        
        // Cancel hint
        _font.DrawText(_spriteBatch, "Press ESC to cancel", new Vector2(centerX - 60, yOffset), HudDim);
    }
}
