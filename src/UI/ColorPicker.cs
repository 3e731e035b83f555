/*
 * Shows a grid of color swatches under an optional title and hint, and reports the swatch a user
 * clicks. DrawInternal and HandleClick each compute the same layout, so an offset changed in one
 * must be changed in the other. _selectedIndex is the shared state: clicks and SetSelectedColor
 * write it, while SelectedColor and the highlight border read it. A null swatch stands for the
 * block's own default color.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Rendering;

namespace StarmadeRemake.UI;

/// <summary>
/// Simple swatch-based color picker for cosmetic tinting.
/// </summary>
public class ColorPicker : UIComponent
{
    public BitmapFont? Font { get; set; }
    public string Title { get; set; } = "COLOR PICKER";
    public int Columns { get; set; } = 6;
    public int SwatchSize { get; set; } = 28;
    public int SwatchPadding { get; set; } = 8;

    /// <summary>
    /// Index 0 is the null default entry. The 22 starting entries fill four rows at the default six
    /// columns.
    /// </summary>
    public List<Color?> Swatches { get; } = new()
    {
        null, // Use block default
        Color.White,
        Color.Black,
        Color.DarkGray,
        Color.LightGray,
        Color.Red,
        new Color(255, 128, 0),
        Color.Orange,
        Color.Yellow,
        new Color(180, 255, 120),
        Color.LimeGreen,
        Color.Cyan,
        new Color(120, 160, 255),
        Color.Blue,
        Color.MediumPurple,
        Color.Magenta,
        new Color(255, 105, 180),
        new Color(140, 200, 120),
        new Color(200, 200, 160),
        new Color(200, 160, 120),
        new Color(130, 200, 220),
        new Color(200, 140, 200)
    };

    public Color? SelectedColor
    {
        get
        {
            // An out-of-range index, for example after entries are removed from Swatches, yields
            // null, the same value the default swatch gives.
            if (_selectedIndex < 0 || _selectedIndex >= Swatches.Count) return null;
            return Swatches[_selectedIndex];
        }
    }

    public event Action<Color?>? OnColorSelected;

    /// <summary>
    /// Starts at 0, so the default swatch is selected until something else is chosen.
    /// </summary>
    private int _selectedIndex;

    public void SetSelectedColor(Color? color)
    {
        // The first matching entry wins. A color not in the list leaves the current selection
        // unchanged, and null matches only the null entry.
        for (int i = 0; i < Swatches.Count; i++)
        {
            var swatch = Swatches[i];
            if ((!swatch.HasValue && !color.HasValue) ||
                (swatch.HasValue && color.HasValue && swatch.Value == color.Value))
            {
                _selectedIndex = i;
                return;
            }
        }
    }

    protected override void DrawInternal(SpriteBatch spriteBatch)
    {
        if (_uiSystem == null) return;

        var absolutePos = GetAbsolutePosition();
        var rect = new Rectangle((int)absolutePos.X, (int)absolutePos.Y, (int)Size.X, (int)Size.Y);

        spriteBatch.Draw(_uiSystem.PixelTexture, rect, UITheme.BackgroundLight);
        spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(rect.X, rect.Y, rect.Width, 2), UITheme.Border);
        spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(rect.X, rect.Bottom - 2, rect.Width, 2), UITheme.Border);
        spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(rect.X, rect.Y, 2, rect.Height), UITheme.Border);
        spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(rect.Right - 2, rect.Y, 2, rect.Height), UITheme.Border);

        // The header moves down 24 after the title and 20 after the hint, but only when a font
        // exists; without one, the swatches start 8 below the top.
        int headerY = (int)absolutePos.Y + 8;
        if (Font != null)
        {
            Font.DrawTextWithShadow(spriteBatch, Title, 
                new Vector2(absolutePos.X + 8, headerY), 
                UITheme.TextBright, Color.Black * 0.6f);
            headerY += 24;

            Font.DrawTextWithShadow(spriteBatch, "Pick a tint or use block default", 
                new Vector2(absolutePos.X + 8, headerY), 
                UITheme.TextDim, Color.Black * 0.6f);
            headerY += 20;
        }

        int startX = (int)absolutePos.X + 8;
        int startY = headerY;

        for (int i = 0; i < Swatches.Count; i++)
        {
            // Row-major layout: with six columns, size 28 and padding 8, index 7 lands at row 1,
            // column 1, which is 36 pixels right of and 36 below the grid origin. Columns must be
            // positive for this division.
            int row = i / Columns;
            int col = i % Columns;
            var swatchRect = new Rectangle(
                startX + col * (SwatchSize + SwatchPadding),
                startY + row * (SwatchSize + SwatchPadding),
                SwatchSize, SwatchSize);

            // The null entry has no color of its own, so it is drawn as a dark fill with a DEF
            // label.
            Color swatchColor = Swatches[i] ?? UITheme.BackgroundDark;
            spriteBatch.Draw(_uiSystem.PixelTexture, swatchRect, swatchColor);

            // Default swatch indicator
            if (Swatches[i] == null && Font != null)
            {
                Font.DrawTextWithShadow(spriteBatch, "DEF", 
                    new Vector2(swatchRect.X + 4, swatchRect.Y + 6), 
                    UITheme.Text, Color.Black * 0.6f);
            }

            // Border for selected
            Color border = UITheme.Border;
            if (i == _selectedIndex)
            {
                border = UITheme.Primary;
                spriteBatch.Draw(_uiSystem.PixelTexture, swatchRect, Color.Transparent);
            }

            // Every swatch gets a one-pixel outline; the selected one uses the primary color
            // instead of the normal border.
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(swatchRect.X, swatchRect.Y, swatchRect.Width, 1), border);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(swatchRect.X, swatchRect.Bottom - 1, swatchRect.Width, 1), border);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(swatchRect.X, swatchRect.Y, 1, swatchRect.Height), border);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(swatchRect.Right - 1, swatchRect.Y, 1, swatchRect.Height), border);
        }
    }

    public override bool HandleClick(Point mousePos)
    {
        if (!Visible || !Enabled) return false;
        if (!Bounds.Contains(mousePos)) return false;

        var absolutePos = GetAbsolutePosition();
        int startX = (int)absolutePos.X + 8;
        // These offsets repeat DrawInternal's 8, 24 and 20 so the click rectangles line up with
        // the drawn swatches.
        int startY = (int)absolutePos.Y + 8;

        if (Font != null)
        {
            // Offset for title + helper text
            startY += 24;
            startY += 20;
        }

        for (int i = 0; i < Swatches.Count; i++)
        {
            int row = i / Columns;
            int col = i % Columns;
            var swatchRect = new Rectangle(
                startX + col * (SwatchSize + SwatchPadding),
                startY + row * (SwatchSize + SwatchPadding),
                SwatchSize, SwatchSize);

            if (swatchRect.Contains(mousePos))
            {
                // The selection changes before the event fires, so handlers that read
                // SelectedColor see the new value.
                _selectedIndex = i;
                OnColorSelected?.Invoke(Swatches[i]);
                return true;
            }
        }

        // A click inside the picker but between swatches goes to the base handling and leaves the
        // selection unchanged.
        return base.HandleClick(mousePos);
    }
}
