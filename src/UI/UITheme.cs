/*
 * Shared constants for spacing, borders, font and line sizes, control sizes, animation timing and
 * colors, plus two helpers for alpha and color blending.
 */
using Microsoft.Xna.Framework;

namespace StarmadeRemake.UI
{
    /// <summary>
    /// UI Theme constants for consistent styling.
    /// </summary>
    public static class UITheme
    {
        // Spacing constants
        public const int PaddingSmall = 4;
        public const int PaddingMedium = 8;
        public const int PaddingLarge = 16;
        public const int PaddingXLarge = 24;
        
        // Margin constants
        public const int MarginSmall = 4;
        public const int MarginMedium = 8;
        public const int MarginLarge = 16;
        
        // Border constants
        public const int BorderThickness = 2;
        public const int BorderThicknessThin = 1;
        public const int BorderThicknessThick = 3;
        
        // Font sizes
        public const int FontSizeSmall = 8;
        public const int FontSizeMedium = 10;
        public const int FontSizeLarge = 12;
        public const int FontSizeXLarge = 16;
        
        // Line heights
        public const int LineHeightSmall = 12;
        public const int LineHeightMedium = 16;
        public const int LineHeightLarge = 20;
        
        // Button sizes
        public const int ButtonHeight = 32;
        public const int ButtonHeightSmall = 24;
        public const int ButtonHeightLarge = 40;
        
        // Panel sizes
        public const int PanelMinWidth = 200;
        public const int PanelMinHeight = 100;
        
        // Animations
        public const float AnimationSpeed = 8f;
        public const float TooltipDelay = 0.5f;
        public const float FadeSpeed = 5f;
        
        // Shadow constants
        public const int ShadowOffset = 2;

        /// <summary>
        /// Utility method to create a color with specific alpha
        /// </summary>
        public static Color WithAlpha(Color color, float alpha)
        {
            // Alpha runs from 0 to 1 and is truncated to a byte, so 0.5 gives 127.
            return new Color(color.R, color.G, color.B, (byte)(alpha * 255f));
        }
        
        /// <summary>
        /// Linear interpolation between two colors
        /// </summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            // Each channel is blended and truncated on its own; for example, red going from 80 to
            // 120 at t = 0.5 gives 100.
            return new Color(
                (byte)MathHelper.Lerp(a.R, b.R, t),
                (byte)MathHelper.Lerp(a.G, b.G, t),
                (byte)MathHelper.Lerp(a.B, b.B, t),
                (byte)MathHelper.Lerp(a.A, b.A, t)
            );
        }
        
        // Color palette
        public static readonly Color Background = new(10, 15, 25, 220);
        public static readonly Color BackgroundLight = new(20, 25, 35, 240);
        public static readonly Color BackgroundDark = new(5, 8, 12, 180);
        
        /// <summary>
        /// Colors built without an alpha argument are fully opaque.
        /// </summary>
        public static readonly Color Primary = new(80, 200, 255);
        public static readonly Color PrimaryDark = new(60, 150, 200);
        public static readonly Color PrimaryLight = new(120, 220, 255);
        
        public static readonly Color Secondary = new(100, 120, 140);
        public static readonly Color Accent = new(150, 220, 255);
        
        public static readonly Color Text = new(240, 245, 250);
        public static readonly Color TextDim = new(160, 170, 180);
        public static readonly Color TextBright = Color.White;
        
        public static readonly Color Success = new(80, 255, 120);
        public static readonly Color Warning = new(255, 200, 80);
        public static readonly Color Error = new(255, 100, 100);
        
        public static readonly Color Border = new(60, 100, 140, 200);
        public static readonly Color BorderBright = new(100, 150, 200, 255);
        
        /// <summary>
        /// Hover and Pressed are faint white with alpha 30 and 50, so drawing them over a control
        /// lightens it slightly.
        /// </summary>
        public static readonly Color Hover = new(255, 255, 255, 30);
        public static readonly Color Pressed = new(255, 255, 255, 50);
        
        public static readonly Color ShadowColor = new(0, 0, 0, 100);
    }
}
