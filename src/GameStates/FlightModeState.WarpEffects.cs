using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using StarmadeRemake.World;

namespace StarmadeRemake.GameStates;

/// <summary>
/// Flight mode game state - active ship control with physics
/// </summary>
public partial class FlightModeState : IGameState
{
    /// <summary>
    /// Draw screen-shaking visual effect for hyperwarp charge
    /// </summary>
    private void DrawHyperwarpChargeEffects(int screenWidth, int screenHeight, Vector2 screenCenter, float charge)
    {
        // Draw screen distortion effect (warping edges)
        DrawScreenWarpDistortion(screenWidth, screenHeight, screenCenter, charge, new Color(255, 100, 50)); // Orange color

        // Draw edge chromatic distortion (like warping space)
        float edgeIntensity = charge * 0.4f;
        DrawVignetteOverlay(screenWidth, screenHeight, edgeIntensity, new Color(255, 100, 50));

        // Draw warping star streaks that grow over time (accelerating distortion)
        int streakCount = (int)(100 * charge);
        // The seed comes from the time in tenths of a second, so the streak pattern holds for
        // about 0.1 s and then jumps to a new set of positions. At TotalTime 12.34 the seed is
        // 123.
        Random rand = new Random((int)(Time.TotalTime * 10)); // Same seed for consistency

        for (int i = 0; i < streakCount; i++)
        {
            float angle = (float)(rand.NextDouble() * MathF.PI * 2);
            float distance = MathF.Max(screenWidth, screenHeight) * 0.6f; // Base distance from center
            float delay = (float)rand.NextDouble() * charge; // Stars appear at different times
            float radius = distance * (1f - delay * 0.3f); // Closer when delayed more

            // Pulsing effect
            float pulse = (Time.TotalTime * 0.5f + i * 0.1f);
            Vector2 starPos = screenCenter + new Vector2(
                MathF.Cos(angle + pulse) * radius,
                MathF.Sin(angle + pulse) * radius
            );

            if (starPos.X >= 0 && starPos.X <= screenWidth && starPos.Y >= 0 && starPos.Y <= screenHeight)
            {
                // Brightness increases with charge
                float brightness = 0.3f + (float)rand.NextDouble() * 0.4f * charge;
                Color starColor = Color.Lerp(Color.Orange, new Color(50, 200, 255), delay) * brightness;

                int starSize = 2 + (int)(rand.NextDouble() * 3);
                _spriteBatch.Draw(_pixelTexture, new Rectangle((int)starPos.X, (int)starPos.Y, starSize, starSize), starColor);
            }
        }

        // Draw pulsing ring outlines (warping space effect)
        if (charge > 0.5f)
        {
            float ringPulse = (charge - 0.5f) * 2f;
            int ringCount = 3;
            for (int i = 0; i < ringCount; i++)
            {
                float ringTime = (Time.TotalTime * 2f + i * 1.5f) % 3f / 3f;
                float ringRadius = ringTime * MathF.Max(screenWidth, screenHeight) * 0.4f;
                float ringAlpha = (1f - ringTime) * ringPulse * 0.3f;

                if (ringAlpha > 0.01f)
                {
                    DrawCircleOutline(screenCenter, (int)ringRadius, new Color(255, 150, 50) * ringAlpha, 2);
                }
            }
        }

        // Set screen shake intensity for FlightModeState to use
        _hyperwarpShakeIntensity = charge * 2f;
    }

    /// <summary>
    /// Draw screen warp distortion effect - simulates warping through space
    /// </summary>
    private void DrawScreenWarpDistortion(int screenWidth, int screenHeight, Vector2 screenCenter, float intensity, Color warpColor)
    {
        if (intensity < 0.01f) return;

        float time = Time.TotalTime;
        // With a fixed seed every frame replays the same random sequence, so stars keep their
        // place from frame to frame. Adding, removing or reordering NextDouble calls below
        // reshuffles every star.
        Random rand = new Random(42); // Fixed seed for persistent stars

        // Warp star streaks - stars warping through space as FTL engines spin up
        int starCount = (int)(150 * intensity);
        float maxRadius = MathF.Max(screenWidth, screenHeight) * 0.8f;

        // starCount scales with intensity, so this loop uses a different number of random values
        // each frame. The later diagonal lines, which draw from the same generator, therefore land
        // differently as intensity changes.
        for (int i = 0; i < starCount; i++)
        {
            float baseAngle = (float)rand.NextDouble() * MathF.PI * 2f;
            float radiusFactor = 0.3f + (float)rand.NextDouble() * 0.7f;

            // Multiple layers of warping motion for depth
            float warpSpeed = 0.5f + intensity * 1.5f;
            float warpPhase = (float)rand.NextDouble();
            // This wraps to 0..1, so each star repeats its inward pull. warpSpeed sets how many
            // cycles happen per second: 0.5 at zero intensity and 2 at full intensity.
            float warpCycle = (time * warpSpeed + warpPhase) % 1f;

            // Stars pulled toward center as they warp in
            float radius = radiusFactor * maxRadius;
            // The pull grows over the cycle. At intensity 1 and cycle 0.5 the tail sits at 0.8 of
            // the star's radius.
            float pulledRadius = radius * (1f - intensity * 0.4f * warpCycle);

            // Rotation angle changes based on warp cycle
            float rotationOffset = intensity * 0.3f * warpCycle;
            float angle = baseAngle;
            // The tail is rotated as well as pulled in, so the streak runs from the star toward
            // the center at a slant.
            float prevAngle = baseAngle + rotationOffset;

            Vector2 starPos = screenCenter + new Vector2(
                MathF.Cos(angle) * radius,
                MathF.Sin(angle) * radius
            );

            Vector2 prevPos = screenCenter + new Vector2(
                MathF.Cos(prevAngle) * pulledRadius,
                MathF.Sin(prevAngle) * pulledRadius
            );

            // The 50 px margin keeps streaks whose head is just off screen but whose tail still
            // reaches onto it.
            if (starPos.X >= -50 && starPos.X <= screenWidth + 50 &&
                starPos.Y >= -50 && starPos.Y <= screenHeight + 50)
            {
                // Star brightness based on warp cycle and distance
                float brightness = intensity * (0.2f + warpCycle * 0.3f) * (float)rand.NextDouble();
                Color starColor = Color.Lerp(warpColor, Color.White, warpCycle * 0.5f) * brightness;

                // Streak thickness based on intensity
                int thickness = 1 + (int)(intensity * 2f * (1f - radiusFactor));

                DrawLine(starPos, prevPos, starColor, thickness);
            }
        }

        // Distortion rings (warping space visualization)
        int ringCount = 8;
        for (int i = 0; i < ringCount; i++)
        {
            // Rings spread from 0.2 to 0.725 of maxRadius over i = 0..7. Inner rings get more
            // alpha because of the (1 - ringProgress) factor.
            float ringProgress = (float)i / ringCount;
            float baseRadius = maxRadius * (0.2f + ringProgress * 0.6f);

            // Rings pulse as they warp
            float pulse = MathF.Sin(time * 4f + i * 0.8f) * 0.5f + 0.5f;
            float influencedRadius = baseRadius * (1f - intensity * 0.15f * pulse);

            float ringAlpha = intensity * 0.15f * (1f - ringProgress) * (0.5f + pulse * 0.5f);

            if (ringAlpha > 0.01f)
            {
                Color ringColor = Color.Lerp(warpColor, Color.White, ringProgress * 0.3f) * ringAlpha;
                DrawCircleOutline(screenCenter, (int)influencedRadius, ringColor, 1 + (int)intensity);
            }
        }

        // Central warp vortex - gets more intense as charge increases
        float vortexIntensity = intensity * 0.6f;
        int vortexLayers = 15;
        for (int i = 0; i < vortexLayers; i++)
        {
            float layerProgress = (float)i / vortexLayers;
            float layerAlpha = vortexIntensity * layerProgress * layerProgress * 0.4f;

            Color vortexColor = Color.Black * layerAlpha;
            // Each layer adds a darker band on all four sides, and later layers are both wider and
            // more opaque. At intensity 1 the last layer (progress 14/15) covers about 0.47 of the
            // width from each side.
            int vortexSize = (int)(screenWidth * 0.5f * layerProgress * intensity);
            _spriteBatch.Draw(_pixelTexture,
                new Rectangle(0, 0, vortexSize, screenHeight), vortexColor);
            _spriteBatch.Draw(_pixelTexture,
                new Rectangle(screenWidth - vortexSize, 0, vortexSize, screenHeight), vortexColor);
            _spriteBatch.Draw(_pixelTexture,
                new Rectangle(0, 0, screenWidth, (int)(screenHeight * 0.5f * layerProgress * intensity)), vortexColor);
            _spriteBatch.Draw(_pixelTexture,
                new Rectangle(0, screenHeight - (int)(screenHeight * 0.5f * layerProgress * intensity), screenWidth, (int)(screenHeight * 0.5f * layerProgress * intensity)), vortexColor);
        }

        // Core warp portal glow
        float coreSize = intensity * intensity;
        float coreRadius = 50f + coreSize * 100f;
        // Layers are drawn from outer to inner so the smaller, whiter circles end on top. The
        // outermost layer (i = 5) has zero alpha. At intensity 1 coreRadius is 150.
        for (int i = 5; i >= 0; i--)
        {
            float layerProgress = (float)i / 5f;
            float layerRadius = coreRadius * (0.2f + layerProgress * 0.8f);
            float layerAlpha = coreSize * 0.3f * (1f - layerProgress);
            Color coreColor = Color.Lerp(Color.White, warpColor, layerProgress) * layerAlpha;
            DrawFilledCircle(screenCenter, (int)layerRadius, coreColor);
        }

        // Warping "tearing" lines near edges - simulates space breaking
        float tearIntensity = intensity * 0.5f;
        // At intensity 1 this gives 7 lines, so each edge band is 21 px wide. Below about 0.134
        // intensity it is 0 and the bands vanish.
        int tearLines = (int)(tearIntensity * 15);

        // Tear bands along the left and right edges
        _spriteBatch.Draw(_pixelTexture, new Rectangle(0, 0, tearLines * 3, screenHeight),
            new Color(255, 50, 50) * tearIntensity * 0.2f); // Left edge
        _spriteBatch.Draw(_pixelTexture, new Rectangle(screenWidth - tearLines * 3, 0, tearLines * 3, screenHeight),
            new Color(50, 100, 255) * tearIntensity * 0.2f); // Right edge

        // Diagonal shimmer lines showing space distortion (only when intense)
        if (intensity > 0.5f)
        {
            // This maps intensity 0.5..1 onto 0..1, giving up to 60 lines at full intensity.
            float diagonalAlpha = (intensity - 0.5f) * 2f;
            int diagonalCount = (int)(diagonalAlpha * 60);

            for (int i = 0; i < diagonalCount; i++)
            {
                float angle = (float)rand.NextDouble() * MathF.PI * 2;
                float warpCycle = (time * 3f + (float)rand.NextDouble()) % 1f;
                float startRadius = maxRadius * (0.8f - warpCycle * 0.3f);
                // The end lies inward of the start, and the line shrinks to zero length as
                // warpCycle nears 1.
                float endRadius = startRadius - 100f * diagonalAlpha * (1f - warpCycle);

                Vector2 lineStart = screenCenter + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * startRadius;
                Vector2 lineEnd = screenCenter + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * endRadius;

                float lineAlpha = diagonalAlpha * (1f - warpCycle) * 0.4f;
                Color lineColor = Color.White * lineAlpha;

                DrawLine(lineStart, lineEnd, lineColor, 2);
            }
        }
    }

    /// <summary>
    /// Draw vignette overlay with optional color tint
    /// </summary>
    private void DrawVignetteOverlay(int screenWidth, int screenHeight, float strength, Color tintColor)
    {
        if (strength < 0.01f) return;

        int layers = 20;
        for (int i = 0; i < layers; i++)
        {
            float layerProgress = (float)i / layers;
            // Quadratic falloff: layer 0 gets the full strength, and by layer 10 it is down to a
            // quarter.
            float alpha = strength * (1f - layerProgress) * (1f - layerProgress);
            Color borderColor = tintColor * alpha * 0.3f;

            // Thickness is based on the shorter screen side. At 720 px, layer 0 is 108 px deep.
            int thickness = (int)(MathF.Min(screenWidth, screenHeight) * 0.15f * (1f - layerProgress));

            // Each layer draws a strip thickness/layers tall, one step further in. The +1 covers
            // gaps left by integer division (108/20 gives 5, drawn as 6).
            _spriteBatch.Draw(_pixelTexture, new Rectangle(0, i * thickness / layers, screenWidth, thickness / layers + 1), borderColor);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(0, screenHeight - (i + 1) * thickness / layers, screenWidth, thickness / layers + 1), borderColor);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(i * thickness / layers, 0, thickness / layers + 1, screenHeight), borderColor);
            _spriteBatch.Draw(_pixelTexture, new Rectangle(screenWidth - (i + 1) * thickness / layers, 0, thickness / layers + 1, screenHeight), borderColor);
        }
    }

    /// <summary>
    /// Draw a circle outline
    /// </summary>
    private void DrawCircleOutline(Vector2 center, int radius, Color color, int thickness)
    {
        // Uses at least 16 segments, then one per 4 px of radius; a radius of 400 gives 100. A
        // radius of 0 collapses every point onto the center.
        int segments = Math.Max(16, radius / 4);
        float angleStep = MathHelper.TwoPi / segments;

        Vector2 prevPoint = center + new Vector2(radius, 0);
        for (int i = 1; i <= segments; i++)
        {
            float angle = i * angleStep;
            Vector2 point = center + new Vector2(MathF.Cos(angle) * radius, MathF.Sin(angle) * radius);
            DrawLine(prevPoint, point, color, thickness);
            prevPoint = point;
        }
    }

    /// <summary>
    /// Draw hyperwarp transition visualization with multi-layered effects
    /// </summary>
    private void DrawHyperwarpTransition(int screenWidth, int screenHeight)
    {
        Vector2 screenCenter = new Vector2(screenWidth / 2f, screenHeight / 2f);
        float progress = _game.Universe?.HyperwarpProgress ?? 0f;
        var target = _game.Universe?.HyperwarpTarget;

        // Phase detection for VFX scaling
        bool isStarting = progress < 0.1f;
        bool isEnding = progress > 0.9f;

        // Speed ramping: 0 at start, 1 at peak (50%), back to 0 at end
        float speedRamp = MathHelper.Clamp((progress - 0.1f) / 0.8f, 0f, 1f);
        float warpIntensity = MathF.Sin(speedRamp * MathF.PI); // Peaks at mid-transit
        float effectIntensity = 0.3f + warpIntensity * 0.7f;

        // === PHASE INDICATOR ===
        if (isStarting)
        {
            // Charging phase - increasing intensity
            float chargePhase = progress / 0.1f; // 0 to 1
            // This is a white flash that is opaque at progress 0 and fully faded by 0.1.
            float alpha = 1f - chargePhase; // Fade out as we transition
            _spriteBatch.Draw(_pixelTexture, new Rectangle(0, 0, screenWidth, screenHeight), Color.White * alpha);
            DrawChromaticAberrationOverlay(screenWidth, screenHeight, alpha * 0.5f);
        }

        // Radial space distortion rings, largest first
        for (int i = 20; i >= 0; i--)
        {
            float ringProgress = i / 20f;
            // Rings run from the largest (i = 20) down to a radius of 0, so each smaller, bluer
            // circle is painted over the larger one.
            float radius = MathF.Max(screenWidth, screenHeight) * ringProgress * 0.8f;

            Color ringColor = Color.Lerp(
                new Color(5, 10, 30), // Deep blue center
                new Color(0, 0, 5),    // Black edges
                ringProgress
            );

            DrawFilledCircle(screenCenter, (int)radius, ringColor);
        }

        // Multi-layer star streaks with depth - intensity based on speed
        DrawStarStreakLayer(screenCenter, screenWidth, screenHeight, 200, 0.3f + warpIntensity * 0.4f, 0.4f, new Color(100, 120, 180), 1);
        // The layers differ in count, speed, brightness and thickness. Thickness also picks each
        // layer's random seed, so the three layers never share positions.
        DrawStarStreakLayer(screenCenter, screenWidth, screenHeight, 150, 0.5f + warpIntensity * 0.8f, 0.6f, new Color(180, 200, 255), 2);
        DrawStarStreakLayer(screenCenter, screenWidth, screenHeight, 100, 0.8f + warpIntensity * 1.2f, 0.8f, Color.White, 3);

        // Nebula swirls - lifecycle matches speed ramp
        DrawNebulaSwirls(screenCenter, screenWidth, screenHeight, speedRamp, effectIntensity);

        // Think of progress as mapping to movement through the galaxy
        DrawPassingGalaxies(screenCenter, screenWidth, screenHeight, speedRamp, target?.Type ?? GalaxyType.Spiral);

        // Energy rings
        DrawEnergyRings(screenCenter, screenWidth, screenHeight, speedRamp, effectIntensity);

        // Central warp vortex final form
        DrawCentralVortex(screenCenter, speedRamp, effectIntensity, target);

        // Chromatic aberration overlay - stronger at peak speed
        float aberrationIntensity = effectIntensity * 0.3f;
        DrawChromaticAberrationOverlay(screenWidth, screenHeight, aberrationIntensity);

        // Screen vignette distortion - more intense at high speed
        float vignetteStrength = 0.4f + effectIntensity * 0.3f;
        DrawVignetteOverlay(screenWidth, screenHeight, vignetteStrength, new Color(50, 100, 255));

        // === END PHASE ===
        if (isEnding)
        {
            // Arrival phase - settling to new galaxy
            float arrivalPhase = (progress - 0.9f) / 0.1f; // 0 to 1

            // Fade in new galaxy colors
            Color arrivalOverlay = Color.Lerp(Color.White, target?.PrimaryColor ?? Color.Cyan, arrivalPhase);
            _spriteBatch.Draw(_pixelTexture,
                new Rectangle(0, 0, screenWidth, screenHeight),
                arrivalOverlay * (1f - arrivalPhase) * 0.5f);

            // Expanding ring showing destination reveal
            float revealRadius = arrivalPhase * MathF.Max(screenWidth, screenHeight) * 0.6f;
            DrawCircleOutline(screenCenter, (int)revealRadius, Color.White * (1f - arrivalPhase), 3);
        }

        // === HUD ELEMENTS ===
        DrawHyperwarpHUD(screenWidth, screenHeight, progress, speedRamp, target);
    }

    /// <summary>
    /// Draw star streak layer
    /// </summary>
    private void DrawStarStreakLayer(Vector2 center, int screenWidth, int screenHeight,
        int count, float speed, float brightness, Color color, int thickness)
    {
        // The seeds are 142, 242 and 342 for thickness 1, 2 and 3. Two layers with the same
        // thickness would draw identical angles.
        Random rand = new Random(42 + thickness * 100);
        float time = Time.TotalTime * speed;

        float maxRadius = MathF.Max(screenWidth, screenHeight) * 0.7f;

        for (int i = 0; i < count; i++)
        {
            float baseAngle = (float)rand.NextDouble() * MathF.PI * 2;
            // All streaks in a layer rotate together at a rate of speed × 0.1 rad/s.
            float angleOffset = time * 0.1f % MathHelper.TwoPi;
            float angle = baseAngle + angleOffset;

            // Streaks move from center outward
            float baseRadius = ((float)rand.NextDouble() + time * 0.5f) % 1f;
            // Streaks start between 30 px and 30 + 0.21 × maxRadius from the center, leaving a
            // clear hole in the middle.
            float streakStart = baseRadius * maxRadius * 0.3f + 30f; // Start just outside the center
            float streakLength = 50f + speed * 150f + (float)rand.NextDouble() * 100f;
            float streakEnd = streakStart + streakLength;

            Vector2 startPos = center + new Vector2(
                MathF.Cos(angle) * streakStart,
                MathF.Sin(angle) * streakStart
            );
            Vector2 endPos = center + new Vector2(
                MathF.Cos(angle) * streakEnd,
                MathF.Sin(angle) * streakEnd
            );

            // Fade based on distance from center
            float alpha = 1f - baseRadius * 0.5f;
            float finalBrightness = brightness * alpha * (0.5f + (float)rand.NextDouble() * 0.5f);

            DrawLine(startPos, endPos, color * finalBrightness, thickness);
        }
    }

    /// <summary>
    /// Draw nebula swirl effects
    /// </summary>
    private void DrawNebulaSwirls(Vector2 center, int screenWidth, int screenHeight,
        float progress, float intensity)
    {
        // The fixed seed keeps each swirl's radius, size and blobs the same every frame. Only the
        // orbit angle moves.
        Random rand = new Random(123);
        int swirlCount = 8;

        float time = Time.TotalTime;
        for (int i = 0; i < swirlCount; i++)
        {
            float baseAngle = (float)i / swirlCount * MathF.PI * 2;
            float rotationSpeed = time * 0.3f + progress * 2f;
            float angle = baseAngle + rotationSpeed;

            // Swirl position orbits around
            float radius = MathF.Max(screenWidth, screenHeight) * (0.25f + (float)rand.NextDouble() * 0.2f);
            Vector2 swirlCenter = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;

            // Nebula colors vary
            Color[] colors = new[] {
                new Color(80, 50, 150),   // Purple
                new Color(50, 80, 180),   // Blue
                new Color(50, 150, 200),  // Cyan
            };
            Color baseColor = colors[i % colors.Length];

            // Draw swirl as multiple layered circles
            float swirlSize = 80f + (float)rand.NextDouble() * 60f;
            float intensityFactor = intensity * 0.15f;

            for (int j = 0; j < 5; j++)
            {
                float offsetAngle = (float)rand.NextDouble() * MathF.PI * 2;
                float offsetDist = (float)rand.NextDouble() * swirlSize * 0.5f;
                Vector2 offset = new Vector2(MathF.Cos(offsetAngle), MathF.Sin(offsetAngle)) * offsetDist;

                int circleSize = (int)(swirlSize * (0.3f + (float)rand.NextDouble() * 0.4f));
                DrawFilledCircle(swirlCenter + offset, circleSize, baseColor * intensityFactor);
            }
        }
    }

    /// <summary>
    /// Draw passing galaxy silhouettes
    /// </summary>
    private void DrawPassingGalaxies(Vector2 center, int screenWidth, int screenHeight,
        float progress, GalaxyType destinationType)
    {
        int galaxyCount = 5; // Number of galaxies to pass
        float time = Time.TotalTime;

        // Draw galaxies appearing in sequence as progress increases
        for (int i = 0; i < galaxyCount; i++)
        {
            // Each galaxy appears at different progress points
            float galaxyProgress = i * 0.18f;
            // Galaxy i is visible while progress is between 0.18·i and 0.18·i + 1/3. Galaxy 4
            // appears at 0.72 and is still at galaxyTime 0.84 when progress reaches 1.
            float galaxyTime = (progress - galaxyProgress) * 3f;

            if (galaxyTime < 0 || galaxyTime > 1) continue;

            // Galaxy grows as it passes
            float size = galaxyTime * 150f + 10f;
            float alpha = MathF.Sin(galaxyTime * MathF.PI) * 0.4f;

            // Position varies slightly for each galaxy
            float angleOffset = (float)i * 1.3f + time * 0.2f;
            float distance = galaxyTime * MathF.Max(screenWidth, screenHeight) * 0.4f;
            Vector2 galaxyPos = center + new Vector2(
                MathF.Cos(angleOffset) * distance,
                MathF.Sin(angleOffset) * distance
            );

            // Galaxy type varies
            GalaxyType type = (GalaxyType)((i + (int)destinationType) % 5);

            // Draw galaxy silhouette
            DrawGalaxySilhouette(galaxyPos, size, type, alpha);

            // Track last galaxy shown
            if (galaxyTime > 0.5f && i + 1 > _hyperwarpPassingGalaxyIndex)
            {
                _hyperwarpPassingGalaxyIndex = i + 1;
            }
        }
    }

    /// <summary>
    /// Draw galaxy silhouette based on type
    /// </summary>
    private void DrawGalaxySilhouette(Vector2 center, float size, GalaxyType type, float alpha)
    {
        Color galaxyColor = Color.White * alpha;

        switch (type)
        {
            case GalaxyType.Spiral:
            case GalaxyType.BarredSpiral:
                // Spiral pattern
                int arms = type == GalaxyType.BarredSpiral ? 2 : 4;
                for (int arm = 0; arm < arms; arm++)
                {
                    float baseAngle = arm * MathF.PI * 2 / arms;
                    for (int point = 0; point < 20; point++)
                    {
                        float t = point / 20f;
                        float angle = baseAngle + t * 2;
                        float radius = t * size * 0.8f;

                        Vector2 pos = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                        int pixelSize = (int)(3 * (1 - t * 0.5f));
                        _spriteBatch.Draw(_pixelTexture, new Rectangle((int)pos.X, (int)pos.Y, pixelSize, pixelSize), galaxyColor * (1 - t * 0.5f));
                    }
                }
                // Bright core
                DrawFilledCircle(center, (int)(size * 0.15f), galaxyColor);
                break;

            case GalaxyType.Elliptical:
                // Oval shape
                DrawFilledCircle(center, (int)(size * 0.3f), galaxyColor * 0.7f);
                DrawFilledCircle(center, (int)(size * 0.2f), galaxyColor);
                break;

            case GalaxyType.Irregular:
                // Blob shape
                Random rand = new Random((int)(center.X + center.Y));
                for (int i = 0; i < 8; i++)
                {
                    float angle = (float)rand.NextDouble() * MathF.PI * 2;
                    float radius = (float)rand.NextDouble() * size * 0.4f;
                    Vector2 pos = center + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                    int circleSize = (int)(size * 0.1f * (0.5f + (float)rand.NextDouble()));
                    DrawFilledCircle(pos, circleSize, galaxyColor);
                }
                break;

            case GalaxyType.Dwarf:
                // Small point
                DrawFilledCircle(center, (int)(size * 0.15f), galaxyColor);
                break;
        }
    }

    /// <summary>
    /// Draw energy ring effects during warp
    /// </summary>
    private void DrawEnergyRings(Vector2 center, int screenWidth, int screenHeight,
        float progress, float intensity)
    {
        int ringCount = 6;
        float time = Time.TotalTime;
        float maxRingRadius = MathF.Max(screenWidth, screenHeight) * 0.5f;

        for (int i = 0; i < ringCount; i++)
        {
            float ringOffset = i * 0.5f;
            // ringTime cycles over 0..2, so the radius grows to twice maxRingRadius, which is the
            // full larger screen side.
            float ringTime = (time * 1.5f + ringOffset) % 2f; // Repeating cycle

            float radius = ringTime * maxRingRadius;
            // Alpha falls linearly from full at the start of the cycle to 0 at ringTime 2.
            float alpha = (1f - ringTime / 2f) * intensity * 0.4f;

            if (alpha > 0.01f)
            {
                Color ringColor = Color.Lerp(
                    new Color(255, 150, 50), // Orange
                    new Color(50, 200, 255), // Cyan
                    ringTime / 2f
                );
                DrawCircleOutline(center, (int)radius, ringColor * alpha, 2);
            }
        }
    }

    /// <summary>
    /// Draw central warp vortex with target galaxy silhouette
    /// </summary>
    private void DrawCentralVortex(Vector2 center, float progress, float intensity, GalaxyData? target)
    {
        Color targetColor = target?.PrimaryColor ?? new Color(50, 200, 255);

        // Central glow
        float vortexSize = 20f + intensity * 30f;
        for (int i = 5; i >= 0; i--)
        {
            float layerSize = vortexSize * (1f + i * 0.5f);
            // The outer layers (larger i) are drawn first and fainter. Layer 5 sits at 3.5 ×
            // vortexSize.
            float alpha = (1f - i / 6f) * intensity * 0.3f;
            DrawFilledCircle(center, (int)layerSize, targetColor * alpha);
        }

        // Core bright point
        DrawFilledCircle(center, (int)(vortexSize * 0.3f), Color.White * intensity);

        // Target galaxy shape revealed at end
        if (progress > 0.7f)
        {
            // The silhouette starts growing at progress 0.7 and reaches 80 px at 1. Only a
            // non-null target draws it.
            float revealProgress = (progress - 0.7f) / 0.3f; // 0 to 1
            float silhouetteSize = revealProgress * 80f;
            float silhouetteAlpha = revealProgress * 0.5f;

            if (target != null)
            {
                DrawGalaxySilhouette(center, silhouetteSize, target.Type, silhouetteAlpha);
            }
        }
    }

    /// <summary>
    /// Draw chromatic aberration effect (color fringing)
    /// </summary>
    private void DrawChromaticAberrationOverlay(int screenWidth, int screenHeight, float intensity)
    {
        if (intensity < 0.01f) return;

        // Red fringe on the left edge
        int redShift = (int)(intensity * 10);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(0, 0, redShift * 2, screenHeight),
            new Color(255, 0, 0) * intensity * 0.3f);

        // Blue fringe on the right edge
        _spriteBatch.Draw(_pixelTexture, new Rectangle(screenWidth - redShift * 2, 0, redShift * 2, screenHeight),
            new Color(0, 100, 255) * intensity * 0.3f);

        // Edge blur/distortion
        _spriteBatch.Draw(_pixelTexture, new Rectangle(0, 0, screenWidth, redShift),
            new Color(150, 50, 200) * intensity * 0.2f);
        _spriteBatch.Draw(_pixelTexture, new Rectangle(0, screenHeight - redShift, screenWidth, redShift),
            new Color(50, 200, 255) * intensity * 0.2f);
    }

    /// <summary>
    /// Draw hyperwarp HUD elements
    /// </summary>
    private void DrawHyperwarpHUD(int screenWidth, int screenHeight, float progress, float transitProgress,
        GalaxyData? target)
    {
        int centerX = screenWidth / 2;

        // Speed indicator at top center - shows current speed based on ramp
        float currentSpeed = 0.3f + MathF.Sin(transitProgress * MathF.PI) * 1.2f;
        string speedText = $"SPEED: {currentSpeed:F1}x LIGHTSPEED";
        float speedPulse = (MathF.Sin(Time.TotalTime * 10f) + 1) * 0.5f;
        Color speedColor = Color.Lerp(new Color(50, 200, 255), Color.White, speedPulse * currentSpeed / 1.5f);
        _font.DrawTextWithShadow(_spriteBatch, speedText,
            new Vector2(centerX - speedText.Length * 3.5f, 60),
            speedColor, Color.Black);

        // Status text
        string statusText = ">>> HYPERWARP TRANSIT <<<";
        float statusPulse = (MathF.Sin(Time.TotalTime * 4f) + 1) * 0.5f;
        Color statusColor = Color.Lerp(new Color(255, 150, 50), Color.White, statusPulse);
        _font.DrawTextWithShadow(_spriteBatch, statusText,
            new Vector2(centerX - statusText.Length * 3.5f, 90),
            statusColor, Color.Black);

        // Progress bar
        int barWidth = 500;
        int barHeight = 24;
        int barX = centerX - barWidth / 2;
        int barY = 125;

        // Bar background glow
        _spriteBatch.Draw(_pixelTexture,
            new Rectangle(barX - 2, barY - 2, barWidth + 4, barHeight + 4),
            new Color(100, 150, 200) * 0.3f);
        _spriteBatch.Draw(_pixelTexture,
            new Rectangle(barX, barY, barWidth, barHeight),
            new Color(10, 20, 40, 220));

        // Progress segments
        int segments = 25;
        int segmentWidth = barWidth / segments;
        // Whole segments are filled only. With 25 segments of 20 px, progress 0.5 lights 12 of
        // them.
        for (int i = 0; i < (int)(segments * progress); i++)
        {
            // Gradient from orange to cyan
            float t = (float)i / segments;
            Color segColor = Color.Lerp(new Color(255, 100, 50), new Color(50, 200, 255), t);
            // Pulse effect
            float pulse = (MathF.Sin(Time.TotalTime * 12f + i * 0.3f) + 1) * 0.5f;
            segColor = Color.Lerp(segColor, Color.White, pulse * 0.3f);

            _spriteBatch.Draw(_pixelTexture,
                new Rectangle(barX + i * segmentWidth + 1, barY + 2, segmentWidth - 2, barHeight - 4),
                segColor);
        }

        // Progress text
        string percentText = $"{(int)(progress * 100)}%";
        _font.DrawTextWithShadow(_spriteBatch, percentText,
            new Vector2(centerX - percentText.Length * 3.5f, barY + 5),
            Color.White, Color.Black);

        // Galaxies passed counter
        string galaxyText = $"Galaxies Passed: {_hyperwarpPassingGalaxyIndex}/5";
        _font.DrawText(_spriteBatch, galaxyText,
            new Vector2(centerX - galaxyText.Length * 3.5f, barY + barHeight + 12),
            Color.LightGray);

        // Target info
        if (target != null)
        {
            string destText = $"Destination: {target.Name} ({target.Type})";
            _font.DrawText(_spriteBatch, destText,
                new Vector2(centerX - destText.Length * 3.5f, barY + barHeight + 30),
                target.PrimaryColor);

            // ETA
            float remaining = (1f - progress) * 4f;
            string etaText = $"ETA: {remaining:F1}s";
            _font.DrawText(_spriteBatch, etaText,
                new Vector2(centerX - etaText.Length * 3.5f, barY + barHeight + 48),
                Color.Gray);
        }
    }

    #region Warp Target UI

    /// <summary>
    /// Draw warp target UI - distance above, direction line, and chat messages
    /// </summary>
    private void DrawWarpTargetUI()
    {
        var target = _game.Galaxy.WarpTarget;
        if (target == null) return;

        int screenWidth = _graphicsDevice.Viewport.Width;
        int screenHeight = _graphicsDevice.Viewport.Height;
        var screenCenter = new Vector2(screenWidth / 2f, screenHeight / 2f);

        var targetPos = target.GalaxyPosition;
        var playerPos = _game.Galaxy.PlayerGalaxyPosition;
        var direction = Vector3.Normalize(targetPos - playerPos);
        float distance = Vector3.Distance(targetPos, playerPos);

        // Project target direction to screen
        var targetClipPos = Vector4.Transform(new Vector4(direction * 100000, 1), _camera.ViewMatrix * _camera.ProjectionMatrix);
        bool isInFront = targetClipPos.W > 0;

        // Default position if behind
        Vector2 targetScreenPos = screenCenter;

        if (isInFront && targetClipPos.W > 0)
        {
            var ndc = new Vector3(targetClipPos.X, targetClipPos.Y, targetClipPos.Z) / targetClipPos.W;
            // Maps NDC −1..1 to pixels, with Y flipped because screen Y grows downward.
            targetScreenPos = new Vector2(
                (ndc.X + 1) * 0.5f * screenWidth,
                (1 - ndc.Y) * 0.5f * screenHeight
            );
        }

        // Calculate alignment factor
        float alignment = GetWarpAlignment();
        // The alignment drives both the color and the isAligned flag passed to the marker and info
        // panel.
        bool isAligned = alignment >= WarpAlignmentThreshold;

        // Colors
        Color lineColor = isAligned ? Color.Cyan : Color.Yellow;

        // Warp states replace the normal UI
        if (_isInterstellarWarping || _warpExiting || _isWarpCharging)
        {
            // Skip normal UI when warping
            if (_isInterstellarWarping)
            {
                // Checks run in priority order: warping, then charging, then exiting. Only one of
                // the three is drawn.
                DrawWarpProgressUI(target, distance);
            }
            else if (_isWarpCharging)
            {
                DrawWarpChargeUI(target, distance, alignment);
            }
            else if (_warpExiting)
            {
                DrawWarpTransitionEffects(screenWidth, screenHeight, screenCenter);
            }
        }
        else
        {
            // Normal UI when not warping
            // Draw target marker and direction line only if target is in front
            if (isInFront)
            {
                // When the target is in front, the marker is drawn at the projected point.
                // Otherwise an edge indicator uses the raw direction.
                DrawWarpTargetMarker(targetScreenPos, lineColor, isAligned);
            }
            else
            {
                // Target is behind - draw direction indicator at screen edge
                DrawOffscreenWarpIndicator(direction, lineColor);
            }

            // Draw info panel with distance and alignment
            DrawWarpTargetInfoPanel(target, distance, alignment, isAligned);
        }
    }

    #endregion
}
