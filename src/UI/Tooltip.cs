/*
 * Shows a text box near a target component once the target has been hovered for half a second,
 * fading in while the hover lasts and fading out after it ends. Update reads the target's hover
 * state, places the box centred below the target and sizes it to the measured text. Drawing scales
 * every colour by the current alpha. Update does nothing unless both a target and a font are set.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Rendering;

namespace StarmadeRemake.UI
{
    /// <summary>
    /// Tooltip that appears on hover with fade-in
    /// </summary>
    public class Tooltip : UIComponent
    {
        private string _text = "";
        private BitmapFont? _font;
        private UIComponent? _target;
        private float _hoverTime;
        private float _alpha;
        /// <summary>
        /// Caps only the box width; the text itself is measured and drawn unchanged.
        /// </summary>
        private int _maxWidth = 300;
        
        public Tooltip()
        {
            // Starts hidden; Update shows it once the hover delay has passed.
            Visible = false;
        }
        
        public string Text
        {
            get => _text;
            set => _text = value ?? "";
        }
        
        public BitmapFont? Font
        {
            get => _font;
            set => _font = value;
        }
        
        public UIComponent? Target
        {
            get => _target;
            set => _target = value;
        }
        
        public int MaxWidth
        {
            get => _maxWidth;
            set => _maxWidth = value;
        }
        
        public override void Update(float deltaTime)
        {
            // base.Update is not called, so the tooltip's own hover and press fields and any
            // children are left untouched.
            if (_target == null || _font == null) return;
            
            // Check if target is hovered
            if (_target.IsHovered)
            {
                _hoverTime += deltaTime;
                
                if (_hoverTime >= 0.5f) // Show after 0.5s hover
                {
                    Visible = true;
                    // Fades in at 5 per second, reaching full opacity 0.2 s after the delay ends.
                    _alpha = MathHelper.Clamp(_alpha + deltaTime * 5f, 0f, 1f);
                    
                    // Position above target
                    Vector2 targetPos = _target.GetAbsolutePosition();
                    Vector2 targetSize = _target.Size;
                    
                    // First places the point 8 pixels below the target's bottom edge at its
                    // horizontal centre; the next steps size the box and shift it left by half its
                    // width.
                    Position = new Vector2(
                        targetPos.X + targetSize.X / 2,
                        targetPos.Y + targetSize.Y + 8);
                    
                    // Update size based on text
                    Vector2 textSize = _font.MeasureString(_text);
                    // The box is the text plus 8 pixels on each side, with its width capped at
                    // MaxWidth. For example, a target at (100,200) sized 80x30 with 120x14 text
                    // gives a 136x30 box at (72,238).
                    Size = new Vector2(
                        Math.Min((int)textSize.X + 16, _maxWidth),
                        (int)textSize.Y + 16);
                    
                    // Center horizontally
                    Position = new Vector2(
                        Position.X - Size.X / 2,
                        Position.Y);
                }
            }
            else
            {
                // Leaving the target resets the delay, so the next hover waits the full 0.5 s
                // again.
                _hoverTime = 0f;
                _alpha = MathHelper.Clamp(_alpha - deltaTime * 5f, 0f, 1f);
                
                if (_alpha <= 0.01f)
                {
                    Visible = false;
                }
            }
        }
        
        protected override void DrawInternal(SpriteBatch spriteBatch)
        {
            if (_uiSystem == null || _font == null || string.IsNullOrEmpty(_text)) return;
            
            Vector2 absPos = GetAbsolutePosition();
            Rectangle rect = new Rectangle((int)absPos.X, (int)absPos.Y, 
                (int)Size.X, (int)Size.Y);
            
            // Background
            Color bgColor = UITheme.BackgroundDark * _alpha;
            spriteBatch.Draw(_uiSystem.PixelTexture, rect, bgColor);
            
            // Border
            Color borderColor = UITheme.Border * _alpha;
            int bt = 1;
            spriteBatch.Draw(_uiSystem.PixelTexture, 
                new Rectangle(rect.X, rect.Y, rect.Width, bt), borderColor);
            spriteBatch.Draw(_uiSystem.PixelTexture, 
                new Rectangle(rect.X, rect.Y + rect.Height - bt, rect.Width, bt), borderColor);
            spriteBatch.Draw(_uiSystem.PixelTexture, 
                new Rectangle(rect.X, rect.Y, bt, rect.Height), borderColor);
            spriteBatch.Draw(_uiSystem.PixelTexture, 
                new Rectangle(rect.X + rect.Width - bt, rect.Y, bt, rect.Height), borderColor);
            
            // Text
            Vector2 textPos = new Vector2(
                absPos.X + 8,
                absPos.Y + 8);
            
            Color textColor = UITheme.Text * _alpha;
            _font.DrawTextWithShadow(spriteBatch, _text, textPos, 
                textColor, Color.Black * _alpha);
        }
    }
}
