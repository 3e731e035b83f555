/*
 * Builds a modal dialog on top of Panel: a full-viewport dark backdrop plus a bordered panel with
 * a centred title. Both are faded by an open alpha that Update moves toward 1 while open and
 * toward 0 while closed. Drawing temporarily swaps the panel colours for faded copies and passes
 * them to Panel's drawing. Menu items are tracked apart from other children, so they can be
 * cleared as a group.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Rendering;
using StarmadeRemake.Core;

namespace StarmadeRemake.UI
{
    /// <summary>
    /// Modal menu with centered dialog and backdrop
    /// </summary>
    public class Menu : Panel
    {
        /// <summary>
        /// Requested open state; _openAlpha follows it over time.
        /// </summary>
        private bool _isOpen;
        private float _openAlpha;
        private float _backdropAlpha;
        private string _title = "";
        private BitmapFont? _titleFont;
        private List<UIComponent> _menuItems = new List<UIComponent>();
        
        public Menu()
        {
            BackgroundColor = UITheme.BackgroundLight;
            BorderColor = UITheme.BorderBright;
            BorderThickness = 2;
            ShowBorder = true;
        }
        
        public bool IsOpen
        {
            get => _isOpen;
            set
            {
                _isOpen = value;
                Visible = value;
            }
        }
        
        public BitmapFont? TitleFont
        {
            get => _titleFont;
            set => _titleFont = value;
        }
        
        public string Title
        {
            get => _title;
            set => _title = value ?? "";
        }
        
        public override void Update(float deltaTime)
        {
            // Smooth open/close animation
            if (!_isOpen)
            {
                // Alpha moves 5 units per second, so a full fade takes 0.2 s; at deltaTime 0.05 it
                // changes by 0.25 per frame.
                _openAlpha = MathHelper.Clamp(_openAlpha - deltaTime * 5f, 0f, 1f);
                _backdropAlpha = _openAlpha;
                
                if (_openAlpha <= 0.01f)
                {
                    // Hidden once nearly transparent, which stops Draw and the base Update.
                    Visible = false;
                }
            }
            else
            {
                _openAlpha = MathHelper.Clamp(_openAlpha + deltaTime * 5f, 0f, 1f);
                // While the menu is open the backdrop tops out at 60%, so the game behind stays
                // faintly visible.
                _backdropAlpha = _openAlpha * 0.6f;
            }
            
            base.Update(deltaTime);
        }
        
        protected override void DrawInternal(SpriteBatch spriteBatch)
        {
            if (_uiSystem == null) return;
            
            Viewport viewport = _uiSystem.GetViewport();
            
            // Draw backdrop (darken game behind)
            if (_backdropAlpha > 0.01f)
            {
                // The backdrop covers the whole viewport from the origin, wherever the dialog
                // sits.
                Rectangle backdropRect = new Rectangle(0, 0, viewport.Width, viewport.Height);
                spriteBatch.Draw(_uiSystem.PixelTexture, backdropRect, 
                    UITheme.BackgroundDark * _backdropAlpha);
            }
            
            // Draw panel with current alpha
            if (_openAlpha > 0.01f)
            {
                // Temporarily adjust colors with alpha
                Color origBg = BackgroundColor;
                Color origBorder = BorderColor;
                // Faded copies are built from the saved originals each frame. Restoring the
                // originals right after drawing keeps the fade from compounding across frames.
                BackgroundColor = UITheme.WithAlpha(origBg, _openAlpha);
                BorderColor = UITheme.WithAlpha(origBorder, _openAlpha);
                
                base.DrawInternal(spriteBatch);
                
                BackgroundColor = origBg;
                BorderColor = origBorder;
                
                // Draw title
                if (!string.IsNullOrEmpty(_title) && _titleFont != null)
                {
                    Vector2 absPos = GetAbsolutePosition();
                    Vector2 titleSize = _titleFont.MeasureString(_title);
                    // The title is centred horizontally on the dialog, 8 pixels below its top
                    // edge.
                    Vector2 titlePos = new Vector2(
                        absPos.X + (Size.X - titleSize.X) / 2,
                        absPos.Y + 8);
                    
                    _titleFont.DrawTextWithShadow(spriteBatch, _title, titlePos, 
                        UITheme.Primary * _openAlpha, Color.Black * _openAlpha);
                }
            }
        }
        
        public void AddMenuItem(UIComponent item)
        {
            _menuItems.Add(item);
            AddChild(item);
        }
        
        public void ClearMenuItems()
        {
            // Only items added through AddMenuItem are removed; other children stay.
            foreach (var item in _menuItems)
            {
                RemoveChild(item);
            }
            _menuItems.Clear();
        }
    }
}
