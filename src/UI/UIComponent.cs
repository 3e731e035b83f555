/*
 * Defines the base of the UI tree. Each component has a position relative to its parent, a size,
 * visibility and enabled flags, hover and press state with eased animation values, and a list of
 * children. Initialize hands the shared UI system down the tree, and Update and Draw recurse from
 * parent to children. HandleClick searches the children before the component itself. Subclasses
 * must supply DrawInternal and may override the rest.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.UI
{
    /// <summary>
    /// Base class for all UI components
    /// </summary>
    public abstract class UIComponent
    {
        /// <summary>
        /// Relative to Parent; GetAbsolutePosition turns it into screen coordinates.
        /// </summary>
        public Vector2 Position { get; set; }
        public Vector2 Size { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        
        /// <summary>
        /// Screen-space rectangle used for hover and click tests, with position and size truncated
        /// to whole pixels.
        /// </summary>
        public Rectangle Bounds
        {
            get
            {
                Vector2 absPos = GetAbsolutePosition();
                return new Rectangle((int)absPos.X, (int)absPos.Y, (int)Size.X, (int)Size.Y);
            }
        }
        
        public bool IsHovered { get; protected set; }
        public bool IsPressed { get; protected set; }
        
        public UIComponent Parent { get; set; }
        protected List<UIComponent> _children = new List<UIComponent>();
        /// <summary>
        /// Null until Initialize runs; drawing subclasses return early while it is null.
        /// </summary>
        protected UISystem _uiSystem;
        
        public event Action<UIComponent> OnClick;
        public event Action<UIComponent> OnHoverEnter;
        public event Action<UIComponent> OnHoverExit;
        
        protected float _animationTime;
        protected float _hoverAlpha;
        protected float _pressAlpha;
        
        protected void InvokeClick() => OnClick?.Invoke(this);
        
        protected UIComponent()
        {
        }
        
        public virtual void Initialize(UISystem uiSystem)
        {
            _uiSystem = uiSystem;
            
            // Pass the UI system on to children added before this component was initialised
            foreach (var child in _children)
            {
                // Skips children that already hold this system.
                if (child._uiSystem != uiSystem)
                    child.Initialize(uiSystem);
            }
        }
        
        public virtual void Update(float deltaTime)
        {
            // Invisible or disabled components update nothing, and their children are not updated
            // either.
            if (!Visible || !Enabled) return;
            
            _animationTime += deltaTime;
            
            // Update hover state
            Point mousePos = _uiSystem?.GetMousePosition() ?? Point.Zero;
            bool wasHovered = IsHovered;
            // Hover is tested against Bounds alone, so overlapping components can all be hovered
            // at once.
            IsHovered = Bounds.Contains(mousePos);
            
            if (IsHovered && !wasHovered)
                OnHoverEnter?.Invoke(this);
            else if (!IsHovered && wasHovered)
                OnHoverExit?.Invoke(this);
            
            // Update press state
            bool isMouseDown = _uiSystem?.IsMouseDown() ?? false;
            IsPressed = IsHovered && isMouseDown;
            
            // Lerp animations
            float targetHover = IsHovered ? 1f : 0f;
            float targetPress = IsPressed ? 1f : 0f;
            // Eases toward the target by a fraction deltaTime*8 of the remaining distance. At 1/60
            // s that is about 0.13 per frame, so the hover alpha goes 0, 0.13, 0.25 and so on.
            _hoverAlpha = MathHelper.Lerp(_hoverAlpha, targetHover, deltaTime * 8f);
            _pressAlpha = MathHelper.Lerp(_pressAlpha, targetPress, deltaTime * 8f);
            
            // Update children
            foreach (var child in _children)
            {
                child.Update(deltaTime);
            }
        }
        
        public virtual void Draw(SpriteBatch spriteBatch)
        {
            if (!Visible) return;
            
            // The component draws before its children, so children appear on top.
            DrawInternal(spriteBatch);
            
            // Draw children
            foreach (var child in _children)
            {
                child.Draw(spriteBatch);
            }
        }
        
        protected abstract void DrawInternal(SpriteBatch spriteBatch);
        
        public virtual bool HandleClick(Point mousePos)
        {
            if (!Visible || !Enabled) return false;
            
            // Check children first (front to back)
            for (int i = _children.Count - 1; i >= 0; i--)
            {
                if (_children[i].HandleClick(mousePos))
                    return true;
            }
            
            // Only reached when no child claimed the click; a click inside the bounds is consumed
            // even when no OnClick handler is attached.
            if (Bounds.Contains(mousePos))
            {
                OnClick?.Invoke(this);
                return true;
            }
            
            return false;
        }
        
        /// <summary>
        /// When this component has not yet been initialised, the child receives a null UI system
        /// until this component is initialised, which then initialises its children.
        /// </summary>
        public void AddChild(UIComponent child)
        {
            child.Parent = this;
            _children.Add(child);
            child.Initialize(_uiSystem);
        }
        
        public void RemoveChild(UIComponent child)
        {
            // The child keeps its UI system reference; only the parent link is cleared.
            _children.Remove(child);
            child.Parent = null;
        }
        
        public Vector2 GetAbsolutePosition()
        {
            if (Parent == null)
                return Position;
            
            // Sums positions up the parent chain: a child at (8,8) under a parent at (100,50) that
            // has no parent of its own ends at (108,58).
            return Position + Parent.GetAbsolutePosition();
        }
    }
}
