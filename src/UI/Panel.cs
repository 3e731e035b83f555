/*
 * Panel draws a filled rectangle with an optional inner border and a hover tint, and exposes its
 * padded content area. ScrollPanel builds on it: it stacks items vertically at a fixed height,
 * scrolls them with the mouse wheel and draws a scrollbar. ScrollPanel keeps its own item list
 * alongside the base children and positions the items relative to itself from the scroll offset on
 * every update. It clips drawing with a scissor rectangle and skips children outside its bounds.
 * Layout depends on GetContentBounds, so padding and size set both the item width and the scroll
 * range.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Rendering;
using StarmadeRemake.Core;

namespace StarmadeRemake.UI
{
    /// <summary>
    /// Panel UI component with background and border
    /// </summary>
    public class Panel : UIComponent
    {
        private Color _backgroundColor;
        private Color _borderColor;
        private int _borderThickness;
        private int _padding;
        private bool _showBorder;
        /// <summary>
        /// On by default; the overlay strength comes from the base class's eased hover alpha.
        /// </summary>
        private bool _enableHoverOverlay = true;
        
        public Panel()
        {
            // Defaults
            _backgroundColor = UITheme.BackgroundLight;
            _borderColor = UITheme.Border;
            _borderThickness = 2;
            _padding = 8;
            _showBorder = true;
        }
        
        public Color BackgroundColor
        {
            get => _backgroundColor;
            set => _backgroundColor = value;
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
        
        public int Padding
        {
            get => _padding;
            set => _padding = value;
        }
        
        public bool ShowBorder
        {
            get => _showBorder;
            set => _showBorder = value;
        }
        
        public bool EnableHoverOverlay
        {
            get => _enableHoverOverlay;
            set => _enableHoverOverlay = value;
        }
        
        protected override void DrawInternal(SpriteBatch spriteBatch)
        {
            if (_uiSystem == null) return;
            
            Vector2 absPos = GetAbsolutePosition();
            // Absolute bounds, with Size truncated to whole pixels.
            Rectangle rect = new Rectangle((int)absPos.X, (int)absPos.Y, 
                (int)Size.X, (int)Size.Y);
            
            // Background
            spriteBatch.Draw(_uiSystem.PixelTexture, rect, _backgroundColor);
            
            // Border
            if (_showBorder && _borderThickness > 0)
            {
                // Top
                spriteBatch.Draw(_uiSystem.PixelTexture, 
                    new Rectangle(rect.X, rect.Y, rect.Width, _borderThickness), 
                    _borderColor);
                // Bottom
                spriteBatch.Draw(_uiSystem.PixelTexture, 
                    new Rectangle(rect.X, rect.Y + rect.Height - _borderThickness, 
                        rect.Width, _borderThickness), 
                    _borderColor);
                // Left
                spriteBatch.Draw(_uiSystem.PixelTexture, 
                    new Rectangle(rect.X, rect.Y, _borderThickness, rect.Height), 
                    _borderColor);
                // Right
                spriteBatch.Draw(_uiSystem.PixelTexture, 
                    new Rectangle(rect.X + rect.Width - _borderThickness, 
                        rect.Y, _borderThickness, rect.Height), 
                    _borderColor);
            }
            
            // Hover overlay
            if (_enableHoverOverlay && IsHovered && _hoverAlpha > 0.01f)
            {
                // Tints the whole panel with the theme hover colour scaled by the eased alpha, so
                // the overlay fades in and out over several frames instead of switching at once.
                spriteBatch.Draw(_uiSystem.PixelTexture, rect, 
                    UITheme.Hover * _hoverAlpha);
            }
        }
        
        /// <summary>
        /// Gets the content area inside padding
        /// </summary>
        public Rectangle GetContentBounds()
        {
            // Shrinks the absolute bounds by the padding on each side: a 200x100 panel at (40,20)
            // with padding 8 yields a 184x84 area at (48,28). Padding larger than half the size
            // gives a negative width or height.
            Vector2 absPos = GetAbsolutePosition();
            return new Rectangle(
                (int)absPos.X + _padding,
                (int)absPos.Y + _padding,
                (int)Size.X - _padding * 2,
                (int)Size.Y - _padding * 2);
        }
        
        /// <summary>
        /// Removes all child components
        /// </summary>
        public void RemoveAllChildren()
        {
            // Parents are cleared before the list is emptied, so removed components stop taking
            // their positions from this panel.
            foreach (var child in _children)
            {
                child.Parent = null;
            }
            _children.Clear();
        }
    }
    
    /// <summary>
    /// Scrollable panel with support for list items
    /// </summary>
    public class ScrollPanel : Panel
    {
        /// <summary>
        /// Pixels scrolled from the top, kept between 0 and _maxScroll.
        /// </summary>
        private float _scrollOffset;
        /// <summary>
        /// Largest valid offset: the total item height minus the visible content height, never
        /// below 0.
        /// </summary>
        private float _maxScroll;
        private List<UIComponent> _items = new List<UIComponent>();
        private int _itemHeight = 30;
        private int _itemSpacing = 4;
        private bool _showScrollbar = true;
        
        public ScrollPanel()
        {
            Padding = 8;
        }
        
        public int ItemHeight
        {
            get => _itemHeight;
            set
            {
                _itemHeight = value;
                // Recomputes the scroll range and item positions right away, so a height change
                // takes effect before the next update.
                UpdateLayout();
            }
        }
        
        public int ItemSpacing
        {
            get => _itemSpacing;
            set
            {
                _itemSpacing = value;
                UpdateLayout();
            }
        }
        
        public bool ShowScrollbar
        {
            get => _showScrollbar;
            set => _showScrollbar = value;
        }
        
        /// <summary>
        /// Adds an item to the scroll panel
        /// </summary>
        public void AddItem(UIComponent item)
        {
            _items.Add(item);
            // The item goes both into the list used for layout and into the base children used for
            // drawing, updating and clicks.
            AddChild(item);
            UpdateLayout();
        }
        
        /// <summary>
        /// Clears all items
        /// </summary>
        public void ClearItems()
        {
            foreach (var item in _items)
            {
                RemoveChild(item);
            }
            _items.Clear();
            // The offset returns to the top; UpdateLayout then finds a zero range for the empty
            // list.
            _scrollOffset = 0;
            UpdateLayout();
        }
        
        public override void Update(float deltaTime)
        {
            // Handle scroll input
            if (IsHovered)
            {
                // Only a hovered panel takes the wheel, so neighbouring panels don't scroll
                // together. Each wheel unit moves 20 pixels, and the sign flip makes a positive
                // delta scroll toward the top.
                int scroll = InputManager.ScrollWheelDelta;
                if (scroll != 0)
                {
                    Scroll(-scroll * 20);
                }
            }
            
            // Positions are refreshed before the base update, so the items' hover tests use this
            // frame's scroll offset.
            UpdateItemPositions();
            base.Update(deltaTime);
        }
        
        private void UpdateLayout()
        {
            Rectangle contentBounds = GetContentBounds();
            // For example, 5 items of height 30 with spacing 4 total 5*34-4 = 166, which inside 84
            // pixels of content gives a range of 82. With no items the total is -4 and the range
            // is 0.
            float totalHeight = _items.Count * (_itemHeight + _itemSpacing) - _itemSpacing;
            _maxScroll = MathHelper.Max(0, totalHeight - contentBounds.Height);
            _scrollOffset = MathHelper.Clamp(_scrollOffset, 0, _maxScroll);
            
            UpdateItemPositions();
        }
        
        private void UpdateItemPositions()
        {
            Rectangle contentBounds = GetContentBounds();
            // Item positions are relative to the panel, so they start at the padding and move up
            // as the offset grows; items scrolled past the top get a y below the padding.
            float y = Padding - _scrollOffset;
            
            foreach (var item in _items)
            {
                item.Position = new Vector2(Padding, y);
                // Every item is forced to the content width and the configured height, overriding
                // any size it was given.
                item.Size = new Vector2(contentBounds.Width, _itemHeight);
                y += _itemHeight + _itemSpacing;
            }
        }
        
        public void Scroll(float delta)
        {
            // Clamped to the 0.._maxScroll range, so scrolling past either end stops there.
            _scrollOffset = MathHelper.Clamp(_scrollOffset + delta, 0, _maxScroll);
            UpdateItemPositions();
        }
        
        public float GetScrollOffset() => _scrollOffset;
        
        public void SetScrollOffset(float offset)
        {
            _scrollOffset = MathHelper.Clamp(offset, 0, _maxScroll);
            UpdateItemPositions();
        }
        
        protected override void DrawInternal(SpriteBatch spriteBatch)
        {
            if (_uiSystem == null) return;
            
            Vector2 absPos = GetAbsolutePosition();
            Rectangle contentBounds = GetContentBounds();
            
            // Draw panel background
            base.DrawInternal(spriteBatch);
            
            // Draw scrollbar
            if (_showScrollbar && _maxScroll > 0.01f)
            {
                int scrollbarWidth = 8;
                // The scrollbar sits 2 pixels in from the right edge, over the padding area, and
                // spans the content height.
                int scrollbarX = (int)(absPos.X + Size.X - scrollbarWidth - 2);
                int scrollbarY = (int)(absPos.Y + Padding);
                int scrollbarHeight = contentBounds.Height;
                
                // Scrollbar track
                spriteBatch.Draw(_uiSystem.PixelTexture,
                    new Rectangle(scrollbarX, scrollbarY, scrollbarWidth, scrollbarHeight),
                    UITheme.BackgroundDark);
                
                // Scrollbar thumb
                float totalHeight = _items.Count * (_itemHeight + _itemSpacing) - _itemSpacing;
                // The thumb shows the visible fraction of the content: 84 visible out of 166 total
                // gives about 0.51, so an 84-pixel track gets a 42-pixel thumb. The 20-pixel floor
                // keeps the thumb visible with long lists.
                float thumbRatio = (float)Math.Min(1.0f, contentBounds.Height / Math.Max(1, totalHeight));
                float thumbHeight = (float)Math.Max(20, scrollbarHeight * thumbRatio);
                float scrollRatio = _maxScroll > 0.01f ? _scrollOffset / _maxScroll : 0.0f;
                // The thumb travels over the track length minus its own height, so at offset 41 of
                // 82 it sits halfway, about 21 pixels down.
                float thumbY = scrollbarY + scrollRatio * (scrollbarHeight - thumbHeight);
                
                spriteBatch.Draw(_uiSystem.PixelTexture,
                    new Rectangle(scrollbarX, (int)thumbY, scrollbarWidth, (int)thumbHeight),
                    UITheme.Primary);
            }
        }
        
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visible) return;
            
            // Scissor test for content clipping
            Vector2 absPos = GetAbsolutePosition();
            Rectangle viewportBounds = new Rectangle((int)absPos.X, (int)absPos.Y, (int)Size.X, (int)Size.Y);
            
            // The previous scissor and rasterizer states are saved so they can be restored after
            // this panel and its children are drawn.
            Rectangle oldScissor = spriteBatch.GraphicsDevice.ScissorRectangle;
            spriteBatch.GraphicsDevice.ScissorRectangle = viewportBounds;
            
            RasterizerState oldRasterizer = spriteBatch.GraphicsDevice.RasterizerState;
            // Scissor testing is enabled with culling off, so that only pixels inside the panel's
            // bounds are kept.
            spriteBatch.GraphicsDevice.RasterizerState = new RasterizerState() 
            { 
                ScissorTestEnable = true,
                CullMode = CullMode.None
            };
            
            // Draw this (which draws background and scrollbar)
            DrawInternal(spriteBatch);
            
            // Draw children (clipped)
            foreach (var child in _children)
            {
                Vector2 childAbsPos = child.GetAbsolutePosition();
                // Children entirely above or below the panel are skipped; partly visible ones are
                // drawn and rely on the scissor to trim them.
                if (childAbsPos.Y + child.Size.Y >= absPos.Y && childAbsPos.Y <= absPos.Y + Size.Y)
                {
                    child.Draw(spriteBatch);
                }
            }
            
            // Restore
            spriteBatch.GraphicsDevice.ScissorRectangle = oldScissor;
            // Restoring both states keeps the clip from applying to whatever is drawn after this
            // panel.
            spriteBatch.GraphicsDevice.RasterizerState = oldRasterizer;
        }
    }
}
