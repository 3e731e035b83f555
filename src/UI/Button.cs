/*
 * Draws a clickable box, optionally self-sizing, with centered text and a shadow. Changing Text,
 * Font or AutoSize reruns the width calculation, but only once a font and non-empty text both
 * exist; until then the constructor's 100 by 32 size stays. Drawing layers three things: a fill
 * tinted by the base class's press and hover state, four border strips, and the centered label.
 * Nothing is drawn without a font or a UI system.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Rendering;

namespace StarmadeRemake.UI;

/// <summary>
/// Clickable button with text
/// </summary>
public class Button : UIComponent
{
    private string _text = "";
    private BitmapFont? _font;
    private Color _backgroundColor;
    private Color _textColor;
    private Color _borderColor;
    private int _borderThickness;
    private bool _autoSize;

    public Button()
    {
        _backgroundColor = UITheme.Background;
        _textColor = UITheme.Text;
        _borderColor = UITheme.Border;
        _borderThickness = 2;
        _autoSize = true; // Auto-size by default
        Size = new Vector2(100, 32);
    }

    public string Text
    {
        get => _text;
        set
        {
            // Null is stored as an empty string, so later IsNullOrEmpty checks and text measuring
            // always get a string.
            _text = value ?? "";
            if (_autoSize && _font != null)
            {
                UpdateAutoSize();
            }
        }
    }

    public BitmapFont? Font
    {
        get => _font;
        set
        {
            _font = value;
            if (_autoSize && !string.IsNullOrEmpty(_text))
            {
                UpdateAutoSize();
            }
        }
    }

    public Color BackgroundColor
    {
        get => _backgroundColor;
        set => _backgroundColor = value;
    }

    public Color TextColor
    {
        get => _textColor;
        set => _textColor = value;
    }

    public Color BorderColor
    {
        get => _borderColor;
        set => _borderColor = value;
    }

    public int BorderThickness
    {
        get => _borderThickness;
        set => _borderThickness = value;
    }

    public bool AutoSize
    {
        get => _autoSize;
        set
        {
            _autoSize = value;
            if (_autoSize && _font != null)
            {
                UpdateAutoSize();
            }
        }
    }

    /// <summary>
    /// Width is the measured text width plus 16, and height stays fixed at 32, so text 60 wide
    /// gives a 76 by 32 button. Any Size set earlier is overwritten.
    /// </summary>
    private void UpdateAutoSize()
    {
        if (_font == null || string.IsNullOrEmpty(_text)) return;

        var textSize = _font.MeasureString(_text);
        Size = new Vector2(textSize.X + 16, 32); // 8px padding on each side
    }

    protected override void DrawInternal(SpriteBatch spriteBatch)
    {
        if (_uiSystem == null || _font == null) return;

        var absolutePos = GetAbsolutePosition();
        var rect = new Rectangle((int)absolutePos.X, (int)absolutePos.Y, (int)Size.X, (int)Size.Y);

        // Draw background with hover/press states
        var bgColor = _backgroundColor;
        // Pressed takes precedence over hovered. The hover tint reaches only 30 percent of
        // PrimaryDark even at full hover alpha.
        if (IsPressed)
        {
            bgColor = UITheme.Lerp(_backgroundColor, UITheme.Pressed, _pressAlpha);
        }
        else if (IsHovered)
        {
            bgColor = UITheme.Lerp(_backgroundColor, UITheme.PrimaryDark, _hoverAlpha * 0.3f);
        }

        spriteBatch.Draw(_uiSystem.PixelTexture, rect, bgColor);

        // Draw border with hover state
        if (_borderThickness > 0)
        {
            // The strips lie inside the rectangle and overlap at the corners, so a thicker border
            // eats into the fill instead of growing the button.
            var borderCol = IsHovered ? UITheme.BorderBright : _borderColor;

            // Top
            spriteBatch.Draw(_uiSystem.PixelTexture,
                new Rectangle(rect.X, rect.Y, rect.Width, _borderThickness), borderCol);
            // Bottom
            spriteBatch.Draw(_uiSystem.PixelTexture,
                new Rectangle(rect.X, rect.Y + rect.Height - _borderThickness, rect.Width, _borderThickness), borderCol);
            // Left
            spriteBatch.Draw(_uiSystem.PixelTexture,
                new Rectangle(rect.X, rect.Y, _borderThickness, rect.Height), borderCol);
            // Right
            spriteBatch.Draw(_uiSystem.PixelTexture,
                new Rectangle(rect.X + rect.Width - _borderThickness, rect.Y, _borderThickness, rect.Height), borderCol);
        }

        // Draw text centered
        if (!string.IsNullOrEmpty(_text))
        {
            var textSize = _font.MeasureString(_text);
            // Centering example: a 100 by 32 button with 60 by 16 text places the text 20 right of
            // and 8 below its top-left corner.
            var textPos = new Vector2(
                absolutePos.X + (Size.X - textSize.X) / 2,
                absolutePos.Y + (Size.Y - textSize.Y) / 2
            );

            // Draw text with shadow
            _font.DrawTextWithShadow(spriteBatch, _text, textPos, _textColor, Color.Black);
        }
    }
}
