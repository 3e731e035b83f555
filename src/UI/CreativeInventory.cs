/*
 * A creative-mode block picker drawn as a menu panel: it keeps a name-sorted list of block types,
 * filters it by a sidebar category and a typed search string, and shows the result as a scrollable
 * grid with a detail panel and a hover tooltip. While the panel is open, each Update handles typed
 * text, then arrow, Enter and wheel navigation, then the mouse, and finally points the preview at
 * the selected block. FilterBlocks is the single place that rebuilds the filtered list and pulls
 * selection and scroll back into range. GetGridArea both returns the grid rectangle and resets the
 * column and row counts from the panel size, and navigation, hit-testing and drawing all share
 * those counts. A press and release on a cell fires OnBlockSelected, while moving more than a few
 * pixels with the button held turns it into a drag that fires OnBlockDropped on release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.UI
{
    public class CreativeInventory : Menu
    {
        /// <summary>
        /// Master list, sorted by name in SetBlocks; every filter pass reads from it and never
        /// changes it.
        /// </summary>
        private List<BlockType> _allBlocks = new();
        /// <summary>
        /// Current view of the master list; selection, hover and scroll indices all refer to
        /// positions in this list, so they must be re-clamped whenever it is rebuilt.
        /// </summary>
        private List<BlockType> _filteredBlocks = new();

        private string _searchText = "";
        private string _selectedCategory = "All";
        /// <summary>
        /// Index into _filteredBlocks; FilterBlocks resets it to 0 when the list is empty, so it
        /// can point past the end, which GetSelectedBlock handles by returning null.
        /// </summary>
        private int _selectedIndex = 0;
        /// <summary>
        /// Measured in grid rows, not pixels; it ranges from 0 to total rows minus visible rows.
        /// </summary>
        private int _scrollOffset = 0;
        /// <summary>
        /// Set to -1 when the mouse is over no valid cell; the tooltip fades out while it is
        /// negative.
        /// </summary>
        private int _hoveredIndex = -1;

        private const int SidebarWidth = 160;
        private const int PreviewPanelHeight = 140;
        private const int SearchBarHeight = 40;
        private const int GridItemSize = 64;
        private const int GridItemSpacing = 8;
        private const int CategoryButtonHeight = 36;
        private const int CategoryButtonSpacing = 4;

        /// <summary>
        /// Starting values only: GetGridArea overwrites both from the panel size, so keyboard
        /// navigation in a frame uses the counts left by the previous frame's hit-test or draw.
        /// </summary>
        private int _maxVisibleRows = 5;
        private int _gridColumns = 6;

        private BitmapFont _font = null!;
        private float _animTime = 0f;
        private float _previewRotation = 0f;
        private BlockType _previewBlock = null!;
        private float _tooltipAlpha = 0f;
        private BlockType _tooltipBlock = null!;
        private Point _tooltipPosition;

        /// <summary>
        /// Drag state machine: _dragBlock is set on press, _isDragging turns true once the cursor
        /// moves past DragThreshold, and _wasMouseDown lets release be detected as a down-to-up
        /// edge between frames.
        /// </summary>
        private bool _isDragging = false;
        private BlockType _dragBlock = null!;
        private bool _wasMouseDown = false;
        private Point _dragStartPos;
        /// <summary>
        /// Compared with the Manhattan distance in pixels from the press point, so the cursor must
        /// move 6 or more pixels in total.
        /// </summary>
        private const int DragThreshold = 5;

        /// <summary>
        /// Optional textures keyed by block id; when a block has no entry, or the map is unset,
        /// drawing falls back to a tinted square.
        /// </summary>
        private Dictionary<ushort, Texture2D>? _blockPreviews;

        private static readonly Color SciFiBackground = new Color(10, 15, 24, 230);
        private static readonly Color SciFiBackgroundDark = new Color(6, 10, 18, 245);
        private static readonly Color SciFiPrimary = new Color(0, 212, 255);
        private static readonly Color SciFiPrimaryDim = new Color(0, 140, 180);
        private static readonly Color SciFiSecondary = new Color(139, 92, 246);
        private static readonly Color SciFiBorder = new Color(0, 180, 220, 150);
        private static readonly Color SciFiBorderGlow = new Color(0, 220, 255, 200);
        private static readonly Color SciFiText = new Color(220, 235, 255);
        private static readonly Color SciFiTextDim = new Color(140, 160, 180);
        private static readonly Color SciFiHover = new Color(0, 212, 255, 40);
        private static readonly Color SciFiSelected = new Color(0, 212, 255, 80);

        /// <summary>
        /// The order here sets both the sidebar's top-to-bottom layout and the hit-test index; the
        /// names must match the strings GetBlockCategory returns, and "All" bypasses category
        /// matching.
        /// </summary>
        private static readonly (string Name, string Icon)[] Categories = new[]
        {
            ("All", "◈"),
            ("Structure", "▣"),
            ("Power", "⚡"),
            ("Propulsion", "▶"),
            ("Weapons", "✦"),
            ("Systems", "⚙"),
            ("Decorative", "✿"),
        };

        /// <summary>
        /// Raised by Enter on the keyboard selection, or by a mouse press and release that never
        /// became a drag.
        /// </summary>
        public event Action<BlockType>? OnBlockSelected;
        /// <summary>
        /// Receives the dragged block and the screen-space cursor position at release.
        /// </summary>
        public event Action<BlockType, Point>? OnBlockDropped;

        /// <summary>
        /// Sets the base menu's frame and padding to zero and turns off its own title and hover
        /// overlay, because DrawInternal paints its own background, border and title.
        /// </summary>
        public CreativeInventory()
        {
            Title = "";
            BackgroundColor = SciFiBackground;
            BorderColor = SciFiBorder;
            BorderThickness = 2;
            EnableHoverOverlay = false;
            Padding = 0;
        }

        public BitmapFont Font
        {
            get => _font;
            set
            {
                _font = value;
                // Keeps the base menu's title font the same as the font used for the panel text.
                TitleFont = value;
            }
        }

        public void SetBlockPreviews(Dictionary<ushort, Texture2D> previews)
        {
            _blockPreviews = previews;
        }

        /// <summary>
        /// Sorting happens once here, so filtering keeps alphabetical order without sorting again;
        /// the preview starts on the first match so the detail panel is not empty before any
        /// selection.
        /// </summary>
        public void SetBlocks(List<BlockType> blocks)
        {
            _allBlocks = blocks.OrderBy(b => b.Name).ToList();
            FilterBlocks();

            if (_filteredBlocks.Count > 0)
            {
                _previewBlock = _filteredBlocks[0];
            }
        }

        /// <summary>
        /// Returns null when the filtered list is empty, because the selected index then stays at 0
        /// with nothing behind it.
        /// </summary>
        public BlockType? GetSelectedBlock()
        {
            if (_selectedIndex >= 0 && _selectedIndex < _filteredBlocks.Count)
            {
                return _filteredBlocks[_selectedIndex];
            }
            return null;
        }

        public bool IsDragging => _isDragging;
        public BlockType? DragBlock => _dragBlock;

        /// <summary>
        /// Nothing is processed while closed, except clearing drag and tooltip state so that
        /// reopening never resumes a stale drag or flashes an old tooltip.
        /// </summary>
        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);

            if (!IsOpen)
            {
                _isDragging = false;
                _dragBlock = null!;
                _tooltipAlpha = 0f;
                return;
            }

            // _animTime drives the border pulse, the cursor blink and the preview-grid shimmer.
            _animTime += deltaTime;
            _previewRotation += deltaTime * 0.8f;

            // Typing runs before navigation so any refilter this frame clamps the selection before
            // the arrow keys move it.
            HandleSearchInput();
            HandleNavigation();
            HandleMouseInteraction();
            UpdateTooltip(deltaTime);

            // Run last, so the preview reflects a selection changed by keys or mouse in this same
            // frame.
            if (_selectedIndex >= 0 && _selectedIndex < _filteredBlocks.Count)
            {
                _previewBlock = _filteredBlocks[_selectedIndex];
            }
        }

        /// <summary>
        /// Builds the search string from key presses: only keys for which IsKeyPressed also holds
        /// are taken, and only Backspace, Space, letters and digits count, so punctuation and
        /// arrows are ignored.
        /// </summary>
        private void HandleSearchInput()
        {
            if (!IsOpen) return;

            var pressedKeys = InputManager.GetPressedKeys();
            bool textChanged = false;

            foreach (var key in pressedKeys)
            {
                if (InputManager.IsKeyPressed(key))
                {
                    if (key == Keys.Back)
                    {
                        if (_searchText.Length > 0)
                        {
                            // Range syntax drops the final character; the length check keeps an
                            // empty string from throwing.
                            _searchText = _searchText[..^1];
                            textChanged = true;
                        }
                    }
                    else if (key == Keys.Space)
                    {
                        _searchText += " ";
                        textChanged = true;
                    }
                    else if (key >= Keys.A && key <= Keys.Z)
                    {
                        // Letters are laid out consecutively in Keys, so the offset from A picks
                        // the letter, for example Keys.C gives offset 2 and the character 'c';
                        // lowercase is enough because the filter ignores case.
                        char c = (char)('a' + (key - Keys.A));
                        _searchText += c;
                        textChanged = true;
                    }
                    else if (key >= Keys.D0 && key <= Keys.D9)
                    {
                        // Same offset trick for the top-row digit keys: Keys.D7 minus Keys.D0 is
                        // 7, giving '7'.
                        char c = (char)('0' + (key - Keys.D0));
                        _searchText += c;
                        textChanged = true;
                    }
                }
            }

            // Refilters once after all of this frame's keys rather than once per character.
            if (textChanged)
            {
                FilterBlocks();
            }
        }

        /// <summary>
        /// Arrow keys move by one cell horizontally and by a full row vertically, clamped to the
        /// list ends rather than wrapping, and each move scrolls the grid so the selection stays
        /// visible.
        /// </summary>
        private void HandleNavigation()
        {
            if (_filteredBlocks.Count == 0) return;

            if (InputManager.IsKeyPressed(Keys.Left))
            {
                _selectedIndex = Math.Max(0, _selectedIndex - 1);
                EnsureSelectedVisible();
            }
            if (InputManager.IsKeyPressed(Keys.Right))
            {
                _selectedIndex = Math.Min(_filteredBlocks.Count - 1, _selectedIndex + 1);
                EnsureSelectedVisible();
            }
            if (InputManager.IsKeyPressed(Keys.Up))
            {
                // With 6 columns, Up from index 8 goes to index 2, and from index 3 it clamps to
                // 0.
                _selectedIndex = Math.Max(0, _selectedIndex - _gridColumns);
                EnsureSelectedVisible();
            }
            if (InputManager.IsKeyPressed(Keys.Down))
            {
                _selectedIndex = Math.Min(_filteredBlocks.Count - 1, _selectedIndex + _gridColumns);
                EnsureSelectedVisible();
            }

            if (InputManager.IsKeyPressed(Keys.Enter))
            {
                if (_selectedIndex >= 0 && _selectedIndex < _filteredBlocks.Count)
                {
                    OnBlockSelected?.Invoke(_filteredBlocks[_selectedIndex]);
                }
            }

            // Wheel delta is divided by 120 to get whole rows, so a delta of -240 scrolls down two
            // rows and any delta under 120 rounds to no movement; a positive delta scrolls up.
            int scroll = InputManager.ScrollWheelDelta;
            if (scroll != 0)
            {
                // Ceiling division: 13 blocks in 6 columns gives (13 + 5) / 6 = 3 rows.
                int totalRows = (_filteredBlocks.Count + _gridColumns - 1) / _gridColumns;
                int maxScroll = Math.Max(0, totalRows - _maxVisibleRows);
                _scrollOffset = Math.Clamp(_scrollOffset - scroll / 120, 0, maxScroll);
            }
        }

        /// <summary>
        /// Hit-tests category buttons and grid cells against the cursor, then runs the press, drag
        /// and release logic, using _wasMouseDown from the previous frame to detect release edges.
        /// </summary>
        private void HandleMouseInteraction()
        {
            var mousePos = InputManager.MousePosition;
            bool isMouseDown = InputManager.IsLeftMouseDown();

            var absPos = GetAbsolutePosition();

            for (int i = 0; i < Categories.Length; i++)
            {
                // These hit rectangles are computed separately from the ones DrawSidebar draws, so
                // layout changes there must be matched here.
                var catRect = new Rectangle(
                    (int)absPos.X + 10,
                    (int)absPos.Y + 60 + i * (CategoryButtonHeight + CategoryButtonSpacing),
                    140,
                    CategoryButtonHeight
                );

                if (catRect.Contains(mousePos) && InputManager.IsLeftMousePressed())
                {
                    _selectedCategory = Categories[i].Name;
                    // Changing the category resets selection and scroll to the top before
                    // refiltering.
                    _selectedIndex = 0;
                    _scrollOffset = 0;
                    FilterBlocks();
                }
            }

            // GetGridArea is called here partly for its side effect of refreshing the column and
            // row counts used below.
            var gridArea = GetGridArea();
            if (gridArea.Contains(mousePos))
            {
                int localX = mousePos.X - gridArea.X;
                int localY = mousePos.Y - gridArea.Y;

                // Each cell takes 72 pixels (64 plus 8 spacing), and the spacing gap counts as
                // part of the cell to its left or above; for example, a local x of 150 gives
                // column 2, and the scroll offset turns the visible row into an absolute row.
                int col = localX / (GridItemSize + GridItemSpacing);
                int row = localY / (GridItemSize + GridItemSpacing) + _scrollOffset;

                if (col >= 0 && col < _gridColumns)
                {
                    int newIndex = row * _gridColumns + col;
                    if (newIndex >= 0 && newIndex < _filteredBlocks.Count)
                    {
                        _hoveredIndex = newIndex;
                        _tooltipBlock = _filteredBlocks[newIndex];
                        _tooltipPosition = new Point(mousePos.X + 20, mousePos.Y);

                        // A press only arms a possible drag; whether it ends as a click or a drop
                        // is decided on later frames by movement and release.
                        if (InputManager.IsLeftMousePressed())
                        {
                            _selectedIndex = newIndex;
                            _dragBlock = _filteredBlocks[newIndex];
                            _dragStartPos = mousePos;
                            _isDragging = false;
                        }
                    }
                    else
                    {
                        _hoveredIndex = -1;
                    }
                }
                else
                {
                    _hoveredIndex = -1;
                }
            }
            else
            {
                // Outside the grid the tooltip block is kept during a drag, but hover is cleared,
                // so the tooltip still fades out.
                _hoveredIndex = -1;
                if (!_isDragging)
                {
                    _tooltipBlock = null!;
                }
            }

            // Example: moving 3 pixels right and 3 down gives a distance of 6, which exceeds the
            // threshold of 5 and starts the drag.
            if (_dragBlock != null && isMouseDown && !_isDragging)
            {
                int dist = Math.Abs(mousePos.X - _dragStartPos.X) + Math.Abs(mousePos.Y - _dragStartPos.Y);
                if (dist > DragThreshold)
                {
                    _isDragging = true;
                }
            }

            if (_isDragging && _dragBlock != null)
            {
                // Release is detected as the button being up now but down on the previous frame,
                // so the drop fires exactly once.
                if (!isMouseDown && _wasMouseDown)
                {
                    OnBlockDropped?.Invoke(_dragBlock, mousePos);
                    _isDragging = false;
                    _dragBlock = null!;
                }
            }
            else if (!isMouseDown && _wasMouseDown && _dragBlock != null && !_isDragging)
            {
                // Release without enough movement counts as a click; it fires wherever the cursor
                // is released, even outside the cell.
                OnBlockSelected?.Invoke(_dragBlock);
                _dragBlock = null!;
            }

            // Must run last so that the next frame's release check compares against this frame's
            // button state.
            _wasMouseDown = isMouseDown;
        }

        /// <summary>
        /// Fades the tooltip in at 6 per second, taking about 0.17 seconds to reach full, and out
        /// faster at 10 per second, taking 0.1 seconds, clamped to the range 0 to 1.
        /// </summary>
        private void UpdateTooltip(float deltaTime)
        {
            if (_tooltipBlock != null && _hoveredIndex >= 0)
            {
                _tooltipAlpha = MathHelper.Clamp(_tooltipAlpha + deltaTime * 6f, 0f, 1f);
            }
            else
            {
                _tooltipAlpha = MathHelper.Clamp(_tooltipAlpha - deltaTime * 10f, 0f, 1f);
            }
        }

        /// <summary>
        /// Scrolls the least amount needed: with 6 columns, 5 visible rows and offset 0, index 35
        /// is in row 5, so the offset becomes 5 - 5 + 1 = 1.
        /// </summary>
        private void EnsureSelectedVisible()
        {
            int selectedRow = _selectedIndex / _gridColumns;
            if (selectedRow < _scrollOffset)
            {
                _scrollOffset = selectedRow;
            }
            else if (selectedRow >= _scrollOffset + _maxVisibleRows)
            {
                _scrollOffset = selectedRow - _maxVisibleRows + 1;
            }
        }

        /// <summary>
        /// A block is kept when it passes both the category test and a case-insensitive substring
        /// match on its name; an empty search matches every name.
        /// </summary>
        private void FilterBlocks()
        {
            _filteredBlocks = _allBlocks.Where(block =>
            {
                bool matchesCategory = _selectedCategory == "All" || GetBlockCategory(block) == _selectedCategory;
                bool matchesSearch = string.IsNullOrEmpty(_searchText) ||
                    block.Name.Contains(_searchText, StringComparison.OrdinalIgnoreCase);
                return matchesCategory && matchesSearch;
            }).ToList();

            // If the old selection is now past the end, it moves to the last match, or to 0 when
            // nothing matches.
            if (_selectedIndex >= _filteredBlocks.Count)
            {
                _selectedIndex = Math.Max(0, _filteredBlocks.Count - 1);
            }

            // The scroll is clamped so a shorter list never leaves the grid scrolled past its
            // final row.
            int totalRows = (_filteredBlocks.Count + _gridColumns - 1) / _gridColumns;
            _scrollOffset = Math.Clamp(_scrollOffset, 0, Math.Max(0, totalRows - _maxVisibleRows));
        }

        /// <summary>
        /// The first matching rule wins, so a block with both thrust and power generation counts as
        /// Propulsion; power use alone without "Laser" in the name does not make a weapon and falls
        /// through to the later checks, ending at Structure.
        /// </summary>
        private string GetBlockCategory(BlockType block)
        {
            if (block.ThrustPower > 0) return "Propulsion";
            if (block.PowerGeneration > 0 || block.PowerStorage > 0) return "Power";
            if (block.PowerConsumption > 0 && block.Name.Contains("Laser", StringComparison.OrdinalIgnoreCase)) return "Weapons";
            if (block.ShieldStrength > 0 || block.CargoCapacity > 0) return "Systems";
            if (block.Name.Contains("Light", StringComparison.OrdinalIgnoreCase) ||
                block.Name.Contains("Glass", StringComparison.OrdinalIgnoreCase)) return "Decorative";
            return "Structure";
        }

        /// <summary>
        /// The grid lies right of the sidebar and below the title and search bar; for example, a
        /// panel 800 by 600 gives width 610, which holds 8 columns of 72 pixels, and height 340,
        /// which holds 4 rows.
        /// </summary>
        private Rectangle GetGridArea()
        {
            var absPos = GetAbsolutePosition();
            int x = (int)absPos.X + SidebarWidth + 15;
            int y = (int)absPos.Y + SearchBarHeight + 60;
            int width = (int)Size.X - SidebarWidth - 30;
            int height = (int)Size.Y - SearchBarHeight - PreviewPanelHeight - 80;

            // Both counts are at least 1, so the divisions and modulo in navigation and drawing
            // never divide by zero, even when the panel is tiny.
            _gridColumns = Math.Max(1, width / (GridItemSize + GridItemSpacing));
            _maxVisibleRows = Math.Max(1, height / (GridItemSize + GridItemSpacing));

            return new Rectangle(x, y, width, height);
        }

        protected override void DrawInternal(SpriteBatch spriteBatch)
        {
            if (_uiSystem == null || _font == null) return;

            var absPos = GetAbsolutePosition();
            var bounds = new Rectangle((int)absPos.X, (int)absPos.Y, (int)Size.X, (int)Size.Y);

            var viewport = _uiSystem.GetViewport();
            // Everything except the bottom 80 pixels of the screen is darkened, so that bottom
            // strip stays fully visible while the panel is open.
            int hotbarHeight = 80;

            spriteBatch.Draw(
                _uiSystem.PixelTexture,
                new Rectangle(0, 0, viewport.Width, viewport.Height - hotbarHeight),
                new Color(0, 0, 0, 150)
            );

            spriteBatch.Draw(_uiSystem.PixelTexture, bounds, SciFiBackground);
            DrawGlowingBorder(spriteBatch, bounds, SciFiBorderGlow);

            DrawTitle(spriteBatch, absPos);
            DrawSidebar(spriteBatch, absPos);
            DrawSearchBar(spriteBatch, absPos);
            DrawBlockGrid(spriteBatch, absPos);
            DrawPreviewPanel(spriteBatch, absPos);

            // The tooltip and drag image are drawn after the panels so they appear on top of them.
            if (_tooltipAlpha > 0.01f && _tooltipBlock != null)
            {
                DrawTooltip(spriteBatch, _tooltipBlock, _tooltipPosition);
            }

            if (_isDragging && _dragBlock != null)
            {
                DrawDragIndicator(spriteBatch);
            }
        }

        private void DrawGlowingBorder(SpriteBatch spriteBatch, Rectangle bounds, Color color)
        {
            if (_uiSystem == null) return;

            // The sine wave gives a brightness factor between 0.4 and 1.0 with a period of about
            // 3.1 seconds; multiplying a Color scales alpha too, so the edge fades as well as
            // dims.
            float pulse = 0.7f + 0.3f * MathF.Sin(_animTime * 2f);
            Color glowColor = color * pulse;
            int thickness = 2;

            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.X, bounds.Y, bounds.Width, thickness), glowColor);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.X, bounds.Bottom - thickness, bounds.Width, thickness), glowColor);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.X, bounds.Y, thickness, bounds.Height), glowColor);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.Right - thickness, bounds.Y, thickness, bounds.Height), glowColor);

            // Each corner gets an L-shaped bracket, 12 pixels long and 3 pixels thick, in full
            // primary colour over the pulsing edge.
            int cornerSize = 12;
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.X, bounds.Y, cornerSize, 3), SciFiPrimary);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.X, bounds.Y, 3, cornerSize), SciFiPrimary);

            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.Right - cornerSize, bounds.Y, cornerSize, 3), SciFiPrimary);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.Right - 3, bounds.Y, 3, cornerSize), SciFiPrimary);

            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.X, bounds.Bottom - 3, cornerSize, 3), SciFiPrimary);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.X, bounds.Bottom - cornerSize, 3, cornerSize), SciFiPrimary);

            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.Right - cornerSize, bounds.Bottom - 3, cornerSize, 3), SciFiPrimary);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(bounds.Right - 3, bounds.Bottom - cornerSize, 3, cornerSize), SciFiPrimary);
        }

        private void DrawTitle(SpriteBatch spriteBatch, Vector2 absPos)
        {
            if (_font == null) return;

            string title = "◇ CREATIVE INVENTORY ◇";
            var titleSize = _font.MeasureString(title);
            var titlePos = new Vector2(absPos.X + (Size.X - titleSize.X) / 2, absPos.Y + 12);

            // A copy one pixel lower at 30 percent strength acts as a soft shadow under the
            // centred title.
            _font.DrawText(spriteBatch, title, titlePos + new Vector2(0, 1), SciFiPrimary * 0.3f);
            _font.DrawText(spriteBatch, title, titlePos, SciFiPrimary);
        }

        private void DrawSidebar(SpriteBatch spriteBatch, Vector2 absPos)
        {
            if (_uiSystem == null || _font == null) return;

            int x = (int)absPos.X + 5;
            int y = (int)absPos.Y + 50;
            int width = SidebarWidth - 5;
            int height = (int)Size.Y - PreviewPanelHeight - 60;

            var sidebarBg = new Rectangle(x, y, width, height);
            spriteBatch.Draw(_uiSystem.PixelTexture, sidebarBg, SciFiBackgroundDark);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(sidebarBg.Right, sidebarBg.Y, 1, sidebarBg.Height), SciFiBorder);

            var mousePos = InputManager.MousePosition;
            int catY = sidebarBg.Y + 10;

            for (int i = 0; i < Categories.Length; i++)
            {
                var (catName, icon) = Categories[i];
                bool isSelected = catName == _selectedCategory;
                var catRect = new Rectangle(sidebarBg.X + 8, catY, 134, CategoryButtonHeight);
                // The hover state is read straight from the mouse at draw time, independent of the
                // update-pass hit test.
                bool isHovered = catRect.Contains(mousePos);

                Color catBg = isSelected ? new Color(0, 40, 50, 200) : (isHovered ? SciFiHover : Color.Transparent);
                spriteBatch.Draw(_uiSystem.PixelTexture, catRect, catBg);

                if (isSelected)
                {
                    spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(catRect.X, catRect.Y, 3, catRect.Height), SciFiPrimary);
                }

                string label = $"{icon}  {catName}";
                Color textColor = isSelected ? Color.White : (isHovered ? SciFiText : SciFiTextDim);
                var labelPos = new Vector2(catRect.X + 12, catRect.Y + (CategoryButtonHeight - _font.LineHeight) / 2);
                _font.DrawText(spriteBatch, label, labelPos, textColor);

                catY += CategoryButtonHeight + CategoryButtonSpacing;
            }
        }

        private void DrawSearchBar(SpriteBatch spriteBatch, Vector2 absPos)
        {
            if (_uiSystem == null || _font == null) return;

            int x = (int)absPos.X + SidebarWidth + 10;
            int y = (int)absPos.Y + 50;
            int width = (int)Size.X - SidebarWidth - 25;
            int height = 30;

            var searchBg = new Rectangle(x, y, width, height);
            spriteBatch.Draw(_uiSystem.PixelTexture, searchBg, SciFiBackgroundDark);
            DrawThinBorder(spriteBatch, searchBg, SciFiBorder);

            // The cursor toggles every half second: (int)(t * 2) alternates between even and odd.
            string cursor = (int)(_animTime * 2) % 2 == 0 ? "_" : "";
            string displayText = "⌕ " + _searchText + cursor;
            var textPos = new Vector2(x + 10, y + (height - _font.LineHeight) / 2);
            _font.DrawText(spriteBatch, displayText, textPos, SciFiText);

            // The count shows how many blocks pass the current filters out of the full list,
            // right-aligned inside the bar.
            string countText = $"{_filteredBlocks.Count}/{_allBlocks.Count} blocks";
            var countSize = _font.MeasureString(countText);
            var countPos = new Vector2(x + width - countSize.X - 10, textPos.Y);
            _font.DrawText(spriteBatch, countText, countPos, SciFiTextDim);
        }

        private void DrawBlockGrid(SpriteBatch spriteBatch, Vector2 absPos)
        {
            if (_uiSystem == null || _font == null) return;

            var gridArea = GetGridArea();
            spriteBatch.Draw(_uiSystem.PixelTexture, gridArea, SciFiBackgroundDark * 0.5f);

            int startRow = _scrollOffset;

            // Only visible rows are drawn: with offset 2, 6 columns and 5 rows, indices 12 up to
            // but not including 42 are drawn, capped at the list length.
            int startIndex = startRow * _gridColumns;
            int endIndex = Math.Min(startIndex + _maxVisibleRows * _gridColumns, _filteredBlocks.Count);

            for (int i = startIndex; i < endIndex; i++)
            {
                int localIndex = i - startIndex;
                int col = localIndex % _gridColumns;
                int row = localIndex / _gridColumns;

                int x = gridArea.X + col * (GridItemSize + GridItemSpacing);
                int y = gridArea.Y + row * (GridItemSize + GridItemSpacing);

                DrawGridItem(spriteBatch, _filteredBlocks[i], x, y, i == _selectedIndex, i == _hoveredIndex);
            }

            // The scrollbar appears only when there are more rows than fit; its maximum is the
            // same as the scroll clamp used by navigation.
            int totalRows = (_filteredBlocks.Count + _gridColumns - 1) / _gridColumns;
            if (totalRows > _maxVisibleRows)
            {
                DrawScrollIndicator(spriteBatch, gridArea, _scrollOffset, totalRows - _maxVisibleRows);
            }
        }

        private void DrawGridItem(SpriteBatch spriteBatch, BlockType block, int x, int y, bool isSelected, bool isHovered)
        {
            if (_uiSystem == null || _font == null) return;

            var itemRect = new Rectangle(x, y, GridItemSize, GridItemSize);
            Color bgColor = isSelected ? SciFiSelected : (isHovered ? SciFiHover : SciFiBackgroundDark);

            spriteBatch.Draw(_uiSystem.PixelTexture, itemRect, bgColor);

            Color borderColor = isSelected ? SciFiPrimary : (isHovered ? SciFiBorderGlow : SciFiBorder * 0.5f);
            int borderThickness = isSelected ? 2 : 1;

            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(x, y, itemRect.Width, borderThickness), borderColor);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(x, y + itemRect.Height - borderThickness, itemRect.Width, borderThickness), borderColor);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(x, y, borderThickness, itemRect.Height), borderColor);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(x + itemRect.Width - borderThickness, y, borderThickness, itemRect.Height), borderColor);

            // The preview area is 52 by 38 pixels, leaving a 14-pixel strip at the bottom of the
            // 64-pixel cell for the name.
            var previewRect = new Rectangle(x + 6, y + 6, GridItemSize - 12, GridItemSize - 12 - 14);

            if (_blockPreviews != null && _blockPreviews.TryGetValue(block.Id, out var previewTex) && previewTex != null)
            {
                spriteBatch.Draw(previewTex, previewRect, Color.White);
            }
            else
            {
                // A tint with zero alpha counts as unset and uses the secondary colour; faint
                // lines every 8 pixels mark it as a placeholder image.
                Color previewColor = block.Tint.A > 0 ? block.Tint : SciFiSecondary;
                spriteBatch.Draw(_uiSystem.PixelTexture, previewRect, previewColor);
                for (int i = 0; i < previewRect.Width; i += 8)
                {
                    spriteBatch.Draw(_uiSystem.PixelTexture,
                        new Rectangle(previewRect.X + i, previewRect.Y, 1, previewRect.Height),
                        SciFiPrimary * 0.1f);
                }
                for (int i = 0; i < previewRect.Height; i += 8)
                {
                    spriteBatch.Draw(_uiSystem.PixelTexture,
                        new Rectangle(previewRect.X, previewRect.Y + i, previewRect.Width, 1),
                        SciFiPrimary * 0.1f);
                }
            }

            // Names longer than 8 characters keep 7 and get "..", so "ABCDEFGHIJ" becomes
            // "ABCDEFG.." and fits the cell width.
            string shortName = block.Name.Length > 8 ? block.Name.Substring(0, 7) + ".." : block.Name;
            var nameSize = _font.MeasureString(shortName);
            var namePos = new Vector2(x + (GridItemSize - nameSize.X) / 2, y + GridItemSize - 12);
            _font.DrawText(spriteBatch, shortName, namePos, isSelected ? SciFiPrimary : SciFiTextDim);
        }

        private void DrawScrollIndicator(SpriteBatch spriteBatch, Rectangle gridArea, int offset, int maxOffset)
        {
            if (_uiSystem == null) return;

            int indicatorHeight = gridArea.Height - 20;
            int indicatorX = gridArea.Right + 5;
            int indicatorY = gridArea.Y + 10;

            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(indicatorX, indicatorY, 4, indicatorHeight), SciFiBorder * 0.3f);

            // Thumb size is visible rows over total rows: 5 visible and 5 hidden give 0.5, so a
            // 320-pixel track gets a 160-pixel thumb, and the thumb is never shorter than 20
            // pixels.
            float thumbRatio = (float)_maxVisibleRows / (maxOffset + _maxVisibleRows);
            int thumbHeight = Math.Max(20, (int)(indicatorHeight * thumbRatio));
            // Offset 2 of 5 gives 0.4, placing the thumb 64 pixels into the 160 pixels of free
            // track.
            float offsetRatio = maxOffset > 0 ? (float)offset / maxOffset : 0;
            int thumbY = indicatorY + (int)((indicatorHeight - thumbHeight) * offsetRatio);

            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(indicatorX, thumbY, 4, thumbHeight), SciFiPrimary);
        }

        private void DrawPreviewPanel(SpriteBatch spriteBatch, Vector2 absPos)
        {
            if (_uiSystem == null || _font == null) return;

            int y = (int)absPos.Y + (int)Size.Y - PreviewPanelHeight - 10;
            int x = (int)absPos.X + 10;
            int width = (int)Size.X - 20;

            var previewBg = new Rectangle(x, y, width, PreviewPanelHeight);
            spriteBatch.Draw(_uiSystem.PixelTexture, previewBg, SciFiBackgroundDark);
            DrawThinBorder(spriteBatch, previewBg, SciFiBorder);

            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(previewBg.X, previewBg.Y, previewBg.Width, 1), SciFiPrimary * 0.5f);

            // Without a preview block, only the empty frame is drawn, which happens before
            // SetBlocks finds any block.
            if (_previewBlock == null) return;

            int showcaseSize = 120;
            var showcaseRect = new Rectangle(previewBg.X + 10, previewBg.Y + 10, showcaseSize, showcaseSize);

            spriteBatch.Draw(_uiSystem.PixelTexture, showcaseRect, SciFiBackgroundDark);

            for (int i = 0; i < showcaseSize; i += 10)
            {
                // Each line's alpha moves between 0.10 and 0.20, and its phase depends on position
                // so the shimmer travels across the grid.
                float lineAlpha = 0.15f + 0.05f * MathF.Sin(_animTime * 3f + i * 0.1f);
                spriteBatch.Draw(_uiSystem.PixelTexture,
                    new Rectangle(showcaseRect.X + i, showcaseRect.Y, 1, showcaseSize),
                    SciFiPrimary * lineAlpha);
            }
            for (int i = 0; i < showcaseSize; i += 10)
            {
                float lineAlpha = 0.15f + 0.05f * MathF.Sin(_animTime * 3f + i * 0.1f);
                spriteBatch.Draw(_uiSystem.PixelTexture,
                    new Rectangle(showcaseRect.X, showcaseRect.Y + i, showcaseSize, 1),
                    SciFiPrimary * lineAlpha);
            }

            if (_blockPreviews != null && _blockPreviews.TryGetValue(_previewBlock.Id, out var previewTex) && previewTex != null)
            {
                spriteBatch.Draw(previewTex, showcaseRect, Color.White);
            }
            else
            {
                Color colorToUse = _previewBlock.Tint.A > 0 ? _previewBlock.Tint : SciFiSecondary;
                // The fallback square is 90 pixels, inset 15 pixels on every side of the 120-pixel
                // showcase.
                int blockSize = showcaseSize - 30;
                var blockRect = new Rectangle(showcaseRect.X + 15, showcaseRect.Y + 15, blockSize, blockSize);
                spriteBatch.Draw(_uiSystem.PixelTexture, blockRect, colorToUse);
            }

            DrawThinBorder(spriteBatch, showcaseRect, SciFiBorderGlow);

            int infoX = showcaseRect.Right + 20;
            int infoY = previewBg.Y + 15;
            int infoWidth = previewBg.Right - infoX - 10;

            _font.DrawText(spriteBatch, _previewBlock.Name, new Vector2(infoX, infoY), SciFiPrimary);
            infoY += 18;

            string category = GetBlockCategory(_previewBlock);
            _font.DrawText(spriteBatch, "Category: " + category, new Vector2(infoX, infoY), SciFiTextDim);
            infoY += 16;

            DrawBlockStats(spriteBatch, _previewBlock, infoX, infoY, infoWidth);
        }

        /// <summary>
        /// Mass and HP are always listed; other stats appear only when positive, and they flow left
        /// to right in three equal columns, starting a new 14-pixel row after every third.
        /// </summary>
        private void DrawBlockStats(SpriteBatch spriteBatch, BlockType block, int x, int y, int width)
        {
            if (_font == null) return;

            var stats = new List<(string Label, string Value)>();
            stats.Add(("Mass", $"{block.Mass:F1} kg"));
            stats.Add(("HP", $"{block.MaxHealth}"));
            if (block.PowerGeneration > 0) stats.Add(("Power Gen", $"+{block.PowerGeneration}"));
            if (block.PowerStorage > 0) stats.Add(("Power Cap", $"{block.PowerStorage}"));
            if (block.PowerConsumption > 0) stats.Add(("Power Use", $"-{block.PowerConsumption}"));
            if (block.ThrustPower > 0) stats.Add(("Thrust", $"{block.ThrustPower}"));
            if (block.ShieldStrength > 0) stats.Add(("Shield", $"{block.ShieldStrength}"));
            if (block.CargoCapacity > 0) stats.Add(("Cargo", $"{block.CargoCapacity}"));

            int col = 0;
            int row = 0;
            int colWidth = width / 3;

            foreach (var (label, value) in stats)
            {
                int statX = x + col * colWidth;
                int statY = y + row * 14;

                _font.DrawText(spriteBatch, label + ": ", new Vector2(statX, statY), SciFiTextDim);
                var labelSize = _font.MeasureString(label + ": ");
                _font.DrawText(spriteBatch, value, new Vector2(statX + labelSize.X, statY), SciFiText);

                col++;
                // Five stats, for example, fill row 0 completely and the first two columns of row
                // 1.
                if (col >= 3) { col = 0; row++; }
            }
        }

        /// <summary>
        /// The box is sized to the widest line plus 20 pixels and to 14 pixels per line plus 16,
        /// then moved left or up as needed to keep a 10-pixel gap from the right and bottom screen
        /// edges.
        /// </summary>
        private void DrawTooltip(SpriteBatch spriteBatch, BlockType block, Point position)
        {
            if (_uiSystem == null || _font == null) return;

            var lines = new List<string>
            {
                block.Name,
                "Category: " + GetBlockCategory(block),
                $"Mass: {block.Mass:F1} kg  HP: {block.MaxHealth}"
            };

            if (block.PowerGeneration > 0) lines.Add($"Power Generation: +{block.PowerGeneration}");
            if (block.ThrustPower > 0) lines.Add($"Thrust: {block.ThrustPower}");
            if (block.ShieldStrength > 0) lines.Add($"Shield: {block.ShieldStrength}");

            float maxWidth = 0;
            foreach (var line in lines)
            {
                var size = _font.MeasureString(line);
                maxWidth = Math.Max(maxWidth, size.X);
            }

            int width = (int)maxWidth + 20;
            int height = lines.Count * 14 + 16;

            var viewport = _uiSystem.GetViewport();
            int tooltipX = Math.Min(position.X, viewport.Width - width - 10);
            int tooltipY = Math.Min(position.Y, viewport.Height - height - 10);

            var tooltipRect = new Rectangle(tooltipX, tooltipY, width, height);

            // Every colour is multiplied by _tooltipAlpha so the whole box fades in and out
            // together.
            spriteBatch.Draw(_uiSystem.PixelTexture, tooltipRect, SciFiBackgroundDark * _tooltipAlpha);
            DrawThinBorder(spriteBatch, tooltipRect, SciFiPrimary * _tooltipAlpha);

            int textY = tooltipY + 8;
            for (int i = 0; i < lines.Count; i++)
            {
                Color lineColor = i == 0 ? SciFiPrimary : SciFiText;
                _font.DrawText(spriteBatch, lines[i], new Vector2(tooltipX + 10, textY), lineColor * _tooltipAlpha);
                textY += 14;
            }
        }

        private void DrawDragIndicator(SpriteBatch spriteBatch)
        {
            if (_uiSystem == null || _dragBlock == null) return;

            var mousePos = InputManager.MousePosition;
            int size = 50;
            // A 50-pixel image centred on the cursor, slightly transparent so whatever lies under
            // the drop point shows through.
            var dragRect = new Rectangle(mousePos.X - size / 2, mousePos.Y - size / 2, size, size);

            Color colorToUse = _dragBlock.Tint.A > 0 ? _dragBlock.Tint : SciFiSecondary;
            if (_blockPreviews != null && _blockPreviews.TryGetValue(_dragBlock.Id, out var previewTex) && previewTex != null)
            {
                spriteBatch.Draw(previewTex, dragRect, Color.White * 0.9f);
            }
            else
            {
                spriteBatch.Draw(_uiSystem.PixelTexture, dragRect, colorToUse * 0.8f);
            }

            DrawThinBorder(spriteBatch, dragRect, SciFiPrimary);
        }

        /// <summary>
        /// One-pixel outline drawn as four strips lying inside the rectangle, so it adds nothing to
        /// the outer size.
        /// </summary>
        private void DrawThinBorder(SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            if (_uiSystem == null) return;

            int thickness = 1;
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(rect.X, rect.Y, rect.Width, thickness), color);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(rect.X, rect.Bottom - thickness, rect.Width, thickness), color);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(rect.X, rect.Y, thickness, rect.Height), color);
            spriteBatch.Draw(_uiSystem.PixelTexture, new Rectangle(rect.Right - thickness, rect.Y, thickness, rect.Height), color);
        }

        /// <summary>
        /// The value is in grid rows, returned as a float.
        /// </summary>
        public float GetScrollOffset() => _scrollOffset;

        /// <summary>
        /// The text is taken as given, bypassing the keyboard filtering, and the list is rebuilt
        /// immediately; selection and scroll are only clamped, not reset.
        /// </summary>
        public void SetSearchText(string text)
        {
            _searchText = text;
            FilterBlocks();
        }
    }
}
