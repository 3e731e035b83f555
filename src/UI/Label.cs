/*
 * Draws a single string with a bitmap font at the component's absolute top-left corner, with a
 * drop shadow that is on by default. MeasureText reports the string's measured size so callers can
 * size or place the label. Size plays no part in drawing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Rendering;

namespace StarmadeRemake.UI
{
    /// <summary>
    /// Label UI component for displaying text
    /// </summary>
    public class Label : UIComponent
    {
        private string _text = "";
        private BitmapFont? _font;
        private Color _textColor;
        private bool _shadow;
        private Color _shadowColor;
        
        public Label()
        {
            _textColor = UITheme.Text;
            _shadow = true;
            _shadowColor = Color.Black;
        }
        
        public string Text
        {
            get => _text;
            // Null is stored as empty, so the text is never null and the empty check in drawing
            // and measuring covers both cases.
            set => _text = value ?? "";
        }
        
        public BitmapFont? Font
        {
            get => _font;
            set => _font = value;
        }
        
        public Color TextColor
        {
            get => _textColor;
            set => _textColor = value;
        }
        
        public bool Shadow
        {
            get => _shadow;
            set => _shadow = value;
        }
        
        public Color ShadowColor
        {
            get => _shadowColor;
            set => _shadowColor = value;
        }
        
        protected override void DrawInternal(SpriteBatch spriteBatch)
        {
            // Without a font or text nothing is drawn, which matches MeasureText returning zero in
            // the same cases.
            if (_font == null || string.IsNullOrEmpty(_text)) return;
            
            Vector2 absPos = GetAbsolutePosition();
            // The text is placed at the top-left corner; Size neither clips nor aligns it.
            Vector2 textPos = new Vector2(absPos.X, absPos.Y);
            
            if (_shadow)
            {
                _font.DrawTextWithShadow(spriteBatch, _text, textPos, _textColor, _shadowColor);
            }
            else
            {
                _font.DrawText(spriteBatch, _text, textPos, _textColor);
            }
        }
        
        /// <summary>
        /// Measures the size of the text
        /// </summary>
        public Vector2 MeasureText()
        {
            // Returns zero rather than measuring when nothing would be drawn, so layouts based on
            // it leave no space for an empty label.
            if (_font == null || string.IsNullOrEmpty(_text))
                return Vector2.Zero;
            
            return _font.MeasureString(_text);
        }
    }
}
