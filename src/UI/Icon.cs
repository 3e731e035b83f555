/*
 * Draws one texture, or the part of it chosen by SourceRectangle, stretched to fill the
 * component's bounds at its absolute position. It is tinted by Tint and dimmed toward the theme's
 * dim text colour when disabled.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.UI
{
    /// <summary>
    /// Icon UI component for displaying textures
    /// </summary>
    public class Icon : UIComponent
    {
        private Texture2D? _texture;
        private Color _tint;
        
        public Icon()
        {
            _tint = Color.White;
        }
        
        public Texture2D? Texture
        {
            get => _texture;
            set => _texture = value;
        }
        
        public Color Tint
        {
            get => _tint;
            set => _tint = value;
        }
        
        public Rectangle? SourceRectangle
        {
            get => _sourceRect;
            set => _sourceRect = value;
        }
        private Rectangle? _sourceRect;
        
        protected override void DrawInternal(SpriteBatch spriteBatch)
        {
            // Nothing is drawn until a texture is assigned; the base Draw still draws any
            // children.
            if (_texture == null) return;
            
            Vector2 absPos = GetAbsolutePosition();
            // The texture is scaled to Size, so its own dimensions do not affect the drawn size.
            Rectangle destRect = new Rectangle((int)absPos.X, (int)absPos.Y,
                (int)Size.X, (int)Size.Y);
            
            Color drawColor = _tint;
            if (!Enabled)
            {
                // A disabled icon uses the halfway blend between its tint and the dim colour.
                drawColor = UITheme.Lerp(_tint, UITheme.TextDim, 0.5f);
            }
            
            // A null source rectangle makes SpriteBatch draw the whole texture.
            spriteBatch.Draw(_texture, destRect, _sourceRect, drawColor);
        }
    }
}
