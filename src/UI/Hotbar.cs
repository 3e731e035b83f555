/*
 * Shows a horizontal row of square slots, each holding an arbitrary data object with an optional
 * icon and label, and tracks one selected slot. Slots are laid out left to right from the
 * component's absolute position with a fixed step of slot size plus spacing. Hit-testing, the
 * click handling in Update and drawing each recompute that same step, so all three agree. Adding
 * slots or changing the size or spacing resizes the component through UpdateLayout. A left press
 * inside a slot during Update selects it and raises the click event, and drawing then highlights
 * that slot and shows its label underneath.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Rendering;
using StarmadeRemake.Voxels;
using StarmadeRemake.Core;

namespace StarmadeRemake.UI
{
    /// <summary>
    /// Starmade-style hotbar with selectable slots
    /// </summary>
    public class Hotbar : UIComponent
    {
        /// <summary>
        /// Index of the highlighted slot. It starts at 0 and ClearSlots resets it to 0, so with no
        /// slots it points at nothing, which GetSelectedData guards against.
        /// </summary>
        private int _selectedIndex;
        /// <summary>
        /// Side length in pixels of each square slot; slot i starts at i * (size + spacing) from
        /// the bar's left edge.
        /// </summary>
        private int _slotSize = 50;
        private int _slotSpacing = 5;
        private List<HotbarSlot> _slots = new List<HotbarSlot>();
        private BitmapFont? _font;
        
        public Hotbar()
        {
            // Initial size before any slot exists; UpdateLayout replaces it once the first slot is
            // added.
            Size = new Vector2(500, 70);
        }
        
        public int SlotSize
        {
            get => _slotSize;
            set 
            {
                _slotSize = value;
                UpdateLayout();
            }
        }
        
        public int SlotSpacing
        {
            get => _slotSpacing;
            set
            {
                _slotSpacing = value;
                UpdateLayout();
            }
        }
        
        public BitmapFont? Font
        {
            get => _font;
            set => _font = value;
        }
        
        public int SelectedIndex
        {
            get => _selectedIndex;
            set
            {
                // Out-of-range values are ignored rather than clamped, so with no slots no index
                // is accepted and the previous value stays.
                if (value >= 0 && value < _slots.Count)
                {
                    _selectedIndex = value;
                }
            }
        }
        
        public int SlotCount => _slots.Count;
        
        /// <summary>
        /// Gets the slot index at the specified screen position
        /// </summary>
        public int GetSlotIndexAt(Point screenPosition)
        {
            // Slot i covers x from absX + i*(size+spacing) for size pixels. With size 50 and
            // spacing 5, slot 2 spans absX+110 to absX+160, and a point in the 5-pixel gap matches
            // no slot.
            Vector2 absPos = GetAbsolutePosition();
            
            for (int i = 0; i < _slots.Count; i++)
            {
                int slotX = (int)absPos.X + i * (_slotSize + _slotSpacing);
                int slotY = (int)absPos.Y;
                Rectangle slotBounds = new Rectangle(slotX, slotY, _slotSize, _slotSize);
                
                if (slotBounds.Contains(screenPosition))
                {
                    return i;
                }
            }
            
            return -1; // No slot at this position
        }
        
        /// <summary>
        /// Adds a slot to the hotbar
        /// </summary>
        public void AddSlot(object data, Texture2D? icon = null, string label = null)
        {
            // A null label is stored as an empty string, so drawing can test it with IsNullOrEmpty
            // alone.
            _slots.Add(new HotbarSlot
            {
                Data = data,
                Icon = icon,
                Label = label ?? ""
            });
            
            UpdateLayout();
        }
        
        /// <summary>
        /// Clears all slots
        /// </summary>
        public void ClearSlots()
        {
            _slots.Clear();
            // Size is left as it was; the next AddSlot recalculates it.
            _selectedIndex = 0;
        }
        
        /// <summary>
        /// Gets the selected slot data
        /// </summary>
        public object GetSelectedData()
        {
            if (_selectedIndex >= 0 && _selectedIndex < _slots.Count)
            {
                return _slots[_selectedIndex].Data;
            }
            return null;
        }
        
        private void UpdateLayout()
        {
            if (_slots.Count > 0)
            {
                // Width is n slots minus the trailing gap, so 10 slots of 50 with spacing 5 give
                // 10*55-5 = 545. Height adds 20 pixels below the slot row, where the selected
                // label is drawn 4 pixels under the slots. With no slots the size is left
                // unchanged.
                Size = new Vector2(_slots.Count * (_slotSize + _slotSpacing) - _slotSpacing, _slotSize + 20);
            }
        }
        
        public override void Update(float deltaTime)
        {
            // Runs the base hover, press-animation and child updates first; slot selection is
            // handled separately below, because the base class only tracks the bar as a whole.
            base.Update(deltaTime);
            
            // Handle slot selection
            Point mousePos = _uiSystem?.GetMousePosition() ?? Point.Zero;
            Vector2 absPos = GetAbsolutePosition();
            
            for (int i = 0; i < _slots.Count; i++)
            {
                int slotX = (int)absPos.X + i * (_slotSize + _slotSpacing);
                int slotY = (int)absPos.Y;
                Rectangle slotBounds = new Rectangle(slotX, slotY, _slotSize, _slotSize);
                
                if (slotBounds.Contains(mousePos))
                {
                    // Check if mouse is pressed (not just down)
                    if (_uiSystem != null && InputManager.IsLeftMousePressed())
                    {
                        // The index comes from the loop, so it is always in range. Listeners
                        // receive the hotbar itself, not the slot, and read the choice through
                        // SelectedIndex or GetSelectedData.
                        _selectedIndex = i;
                        InvokeClick();
                    }
                }
            }
        }
        
        protected override void DrawInternal(SpriteBatch spriteBatch)
        {
            // Slots are drawn with the shared one-pixel texture, so nothing is drawn until
            // Initialize has supplied the UI system.
            if (_uiSystem == null) return;
            
            Vector2 absPos = GetAbsolutePosition();
            
            // Draw slots
            for (int i = 0; i < _slots.Count; i++)
            {
                var slot = _slots[i];
                bool isSelected = i == _selectedIndex;
                
                int slotX = (int)absPos.X + i * (_slotSize + _slotSpacing);
                int slotY = (int)absPos.Y;
                
                // Slot background
                Color slotBack = isSelected ? UITheme.PrimaryDark : UITheme.Background;
                // The selected slot ends up with a 30% blend from the normal background toward the
                // dark primary colour, which overrides the colour chosen on the line above.
                if (isSelected)
                {
                    slotBack = UITheme.Lerp(UITheme.Background, UITheme.PrimaryDark, 0.3f);
                }
                
                Rectangle slotRect = new Rectangle(slotX, slotY, _slotSize, _slotSize);
                spriteBatch.Draw(_uiSystem.PixelTexture, slotRect, slotBack);
                
                // Border
                Color borderCol = isSelected ? UITheme.Primary : UITheme.Border;
                // Borders are drawn inside the slot rectangle, so the thicker selected border eats
                // into the slot rather than making it larger.
                int borderW = isSelected ? 3 : 2;
                
                // Top
                spriteBatch.Draw(_uiSystem.PixelTexture, 
                    new Rectangle(slotRect.X, slotRect.Y, slotRect.Width, borderW), 
                    borderCol);
                // Bottom
                spriteBatch.Draw(_uiSystem.PixelTexture, 
                    new Rectangle(slotRect.X, slotRect.Y + slotRect.Height - borderW, slotRect.Width, borderW), 
                    borderCol);
                // Left
                spriteBatch.Draw(_uiSystem.PixelTexture, 
                    new Rectangle(slotRect.X, slotRect.Y, borderW, slotRect.Height), 
                    borderCol);
                // Right
                spriteBatch.Draw(_uiSystem.PixelTexture, 
                    new Rectangle(slotRect.X + slotRect.Width - borderW, slotRect.Y, borderW, slotRect.Height), 
                    borderCol);
                
                // Slot icon
                int iconPadding = 8;
                // The icon area is inset 8 pixels on every side, so a 50-pixel slot gives a 34x34
                // icon whose corner sits 8 pixels in from the slot's corner.
                Rectangle iconRect = new Rectangle(
                    slotRect.X + iconPadding,
                    slotRect.Y + iconPadding,
                    slotRect.Width - iconPadding * 2,
                    slotRect.Height - iconPadding * 2);
                
                // A supplied icon wins; otherwise a block id stored as a ushort is previewed as a
                // flat square of the block's tint.
                if (slot.Icon != null)
                {
                    spriteBatch.Draw(slot.Icon, iconRect, Color.White);
                }
                else if (slot.Data is ushort blockId)
                {
                    // Draw block preview
                    BlockType blockType = BlockDatabase.GetBlockType(blockId);
                    if (blockType != null)
                    {
                        Color blockColor = blockType.Tint;
                        // Block types with no visible tint fall back to the theme's primary
                        // colour, so the square is not invisible.
                        if (blockColor == Color.Transparent || blockColor.A == 0)
                            blockColor = UITheme.Primary;
                        
                        spriteBatch.Draw(_uiSystem.PixelTexture, iconRect, blockColor);
                    }
                }
                
                // Slot number
                if (_font != null)
                {
                    // Slots are numbered from 1 for display, while indices start at 0.
                    string num = (i + 1).ToString();
                    Vector2 numSize = _font.MeasureString(num);
                    _font.DrawTextWithShadow(spriteBatch, num,
                        new Vector2(slotRect.X + 3, slotRect.Y + 3),
                        UITheme.Text, Color.Black);
                }
                
                // Slot label (tooltip-like)
                if (isSelected && !string.IsNullOrEmpty(slot.Label) && _font != null)
                {
                    Vector2 labelSize = _font.MeasureString(slot.Label);
                    // Centres the label under the slot. A label wider than the slot gets a
                    // negative offset and overhangs both sides: 80 pixels of text under a 50-pixel
                    // slot starts 15 pixels left of it.
                    Vector2 labelPos = new Vector2(
                        slotX + (_slotSize - labelSize.X) / 2,
                        slotY + _slotSize + 4);
                    
                    _font.DrawTextWithShadow(spriteBatch, slot.Label, labelPos,
                        UITheme.Primary, Color.Black);
                }
            }
        }
        
        /// <summary>
        /// Holds one slot's payload; GetSelectedData hands Data back unchanged.
        /// </summary>
        private class HotbarSlot
        {
            public object Data;
            public Texture2D Icon;
            public string Label = "";
        }
    }
}
