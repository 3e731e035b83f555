/*
 * Runs the title screen. It builds a fixed list of menu entries, eases their vertical positions
 * each frame, reads keyboard and mouse input to pick one, and draws a gradient, title, entries and
 * footer through a sprite batch. Enter creates the pixel texture and fonts that Exit disposes, so
 * the drawing and hit-testing helpers depend on Enter having run. CONTINUE either starts flight
 * mode, loads the only save, or opens a scrollable save picker with its own selection and scroll
 * fields. While the picker is open, all input and the middle of the screen go to it instead of the
 * menu.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Rendering;

namespace StarmadeRemake.GameStates;

public class MainMenuState : IGameState
{
    /// <summary>
    /// Shared palette. Multiplying a Color by a float scales all four channels, which is how the
    /// dimmed and pulsing variants below are made.
    /// </summary>
    private static readonly Color HudPanel = new(10, 20, 30, 200);
    private static readonly Color HudPrimary = new(80, 200, 255);
    private static readonly Color HudAccent = new(120, 180, 255);
    private static readonly Color HudDim = new(100, 120, 140);
    private static readonly Color HudHighlight = new(150, 220, 255);
    
    private readonly Game1 _game;
    private Texture2D? _pixelTexture;
    private BitmapFont? _font;
    private BitmapFont? _titleFont;
    
    /// <summary>
    /// Index into _menuItems. Keys move it with wraparound, and mouse hover sets it directly.
    /// </summary>
    private int _selectedIndex = 0;
    private float _menuAnimationTime = 0f;
    
    // Save list for loading
    private bool _showingSaveList = false;
    /// <summary>
    /// Absolute index into _availableSaves, clamped to the list rather than wrapped.
    /// </summary>
    private int _saveListIndex = 0;
    /// <summary>
    /// Index of the first visible row. Navigation keeps _saveListIndex within the MaxVisibleSaves
    /// rows starting here.
    /// </summary>
    private int _saveListScroll = 0;
    private const int MaxVisibleSaves = 6;
    /// <summary>
    /// Filled by OnContinue from SaveManager.ListSaves and shown in the order that call returns.
    /// </summary>
    private List<(string Name, DateTime Time, string Path)> _availableSaves = new();
    
    /// <summary>
    /// This is a value type, so every change is made as copy, modify, then write back into the
    /// list. Changing only the copy has no effect.
    /// </summary>
    private struct MenuItem
    {
        public string Text;
        public Action Action;
        /// <summary>
        /// YPosition is the centre line used for drawing and hit-testing. TargetY is the resting
        /// line it eases toward. AnimationOffset is the phase, in radians, of the item's bounce.
        /// </summary>
        public float YPosition;
        public float TargetY;
        public float AnimationOffset;
        
        public MenuItem(string text, Action action)
        {
            Text = text;
            Action = action;
            YPosition = 0;
            TargetY = 0;
            AnimationOffset = 0;
        }
    }
    
    private readonly List<MenuItem> _menuItems = new();

    public MainMenuState(Game1 game)
    {
        _game = game;
        InitializeMenuItems();
    }
    
    private void InitializeMenuItems()
    {
        _menuItems.Clear();
        
        _menuItems.Add(new MenuItem("NEW GAME", OnNewGame));
        _menuItems.Add(new MenuItem("CONTINUE", OnContinue));
        _menuItems.Add(new MenuItem("MULTIPLAYER", OnMultiplayer));
        _menuItems.Add(new MenuItem("SETTINGS", OnSettings));
        _menuItems.Add(new MenuItem("QUIT", OnQuit));
        
        // Example: the five entries rest at 300, 370, 440, 510 and 580, with bounce phases 0, 0.2,
        // 0.4, 0.6 and 0.8.
        float startY = 300f;
        float spacing = 70f;
        
        for (int i = 0; i < _menuItems.Count; i++)
        {
            var item = _menuItems[i];
            item.YPosition = startY + i * spacing;
            item.TargetY = startY + i * spacing;
            item.AnimationOffset = i * 0.2f;
            _menuItems[i] = item;
        }
    }

    public void Enter()
    {
        // A 1x1 white texture tinted by the draw colour is the fill for every rectangle, gradient
        // band, border and arrow in this state.
        _pixelTexture = new Texture2D(_game.GraphicsDevice, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });
        
        _font = new BitmapFont(_game.GraphicsDevice, 8, 14);
        _titleFont = new BitmapFont(_game.GraphicsDevice, 12, 20);
        
        // Resetting the timer and selection means each return to the menu starts on NEW GAME with
        // the bounce phases restarted.
        _menuAnimationTime = 0f;
        _selectedIndex = 0;
        
        // Disable mouse capture for menu navigation
        InputManager.ReleaseMouse();
        
        // Start ambient music
        _game.AudioManager.StartMusic();
    }

    public void Exit()
    {
        _font?.Dispose();
        _titleFont?.Dispose();
        _pixelTexture?.Dispose();
    }

    public void Update(GameTime gameTime)
    {
        float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _menuAnimationTime += deltaTime;
        
        for (int i = 0; i < _menuItems.Count; i++)
        {
            var item = _menuItems[i];
            
            float targetY = item.TargetY;
            // The bounce swings ±3 pixels. Lerp with factor deltaTime*10 closes about a sixth of
            // the gap per frame at 60 fps (0.0167 × 10).
            float bounce = MathF.Sin(_menuAnimationTime * 2f + item.AnimationOffset) * 3f;
            item.YPosition = MathHelper.Lerp(item.YPosition, targetY + bounce, deltaTime * 10f);
            
            _menuItems[i] = item;
        }
        
        // Input runs after the positions move, so mouse hit boxes match this frame's positions.
        HandleInput();
    }
    
    private void HandleInput()
    {
        var viewport = _game.GraphicsDevice.Viewport;
        int centerX = viewport.Width / 2;
        
        // Handle save list navigation
        if (_showingSaveList)
        {
            HandleSaveListInput();
            return;
        }
        
        if (InputManager.IsKeyPressed(Keys.Up) || InputManager.IsKeyPressed(Keys.W))
        {
            // Adding Count before the modulo keeps the result non-negative. From 0 with five
            // items, (0 − 1 + 5) % 5 = 4, so Up wraps to QUIT.
            _selectedIndex = (_selectedIndex - 1 + _menuItems.Count) % _menuItems.Count;
        }
        
        if (InputManager.IsKeyPressed(Keys.Down) || InputManager.IsKeyPressed(Keys.S))
        {
            _selectedIndex = (_selectedIndex + 1) % _menuItems.Count;
        }
        
        if (InputManager.IsKeyPressed(Keys.Enter) || InputManager.IsKeyPressed(Keys.Space))
        {
            // Actions that call SwitchToImmediate run this state's Exit right here, inside the
            // input handler.
            _menuItems[_selectedIndex].Action?.Invoke();
        }
        
        var mousePos = InputManager.MousePosition;
        // Hover overrides keyboard selection whenever the pointer is over an entry. The first
        // entry whose bounds contain the pointer wins, and a click on it invokes it.
        for (int i = 0; i < _menuItems.Count; i++)
        {
            var bounds = GetMenuItemBounds(_menuItems[i], centerX);
            if (bounds.Contains(mousePos))
            {
                _selectedIndex = i;
                if (InputManager.IsLeftMousePressed())
                {
                    _menuItems[_selectedIndex].Action?.Invoke();
                }
                break;
            }
        }
    }
    
    private void HandleSaveListInput()
    {
        if (InputManager.IsKeyPressed(Keys.Escape) || InputManager.IsKeyPressed(Keys.Back))
        {
            _showingSaveList = false;
            return;
        }
        
        if (InputManager.IsKeyPressed(Keys.Up) || InputManager.IsKeyPressed(Keys.W))
        {
            // Moving above the first visible row scrolls the window up so the selection becomes
            // the top row.
            _saveListIndex = Math.Max(0, _saveListIndex - 1);
            if (_saveListIndex < _saveListScroll)
            {
                _saveListScroll = _saveListIndex;
            }
        }
        
        if (InputManager.IsKeyPressed(Keys.Down) || InputManager.IsKeyPressed(Keys.S))
        {
            // Example: scroll 0 and index 5 moving to 6 gives 6 >= 0 + 6, so scroll becomes 1 and
            // rows 1 to 6 are visible.
            _saveListIndex = Math.Min(_availableSaves.Count - 1, _saveListIndex + 1);
            if (_saveListIndex >= _saveListScroll + MaxVisibleSaves)
            {
                _saveListScroll = _saveListIndex - MaxVisibleSaves + 1;
            }
        }
        
        if (InputManager.IsKeyPressed(Keys.Enter) || InputManager.IsKeyPressed(Keys.Space))
        {
            LoadSelectedSave(_saveListIndex);
        }
        
        // Mouse handling
        var viewport = _game.GraphicsDevice.Viewport;
        int centerX = viewport.Width / 2;
        // These layout numbers mirror DrawSaveList, so the clickable rows line up with the drawn
        // ones.
        int listWidth = 500;
        int listX = centerX - listWidth / 2;
        int listY = 200;
        int itemHeight = 60;
        
        var mousePos = InputManager.MousePosition;
        // The rows shown are the smaller of six and the saves left after the scroll offset. With 8
        // saves and scroll 3, that is five rows.
        for (int i = 0; i < Math.Min(MaxVisibleSaves, _availableSaves.Count - _saveListScroll); i++)
        {
            int itemY = listY + 50 + i * itemHeight;
            var itemBounds = new Rectangle(listX + 10, itemY, listWidth - 20, itemHeight - 5);
            
            if (itemBounds.Contains(mousePos))
            {
                _saveListIndex = _saveListScroll + i;
                if (InputManager.IsLeftMousePressed())
                {
                    LoadSelectedSave(_saveListIndex);
                }
                break;
            }
        }
    }

    /// <summary>
    /// Draw only clears the back buffer to the dark bottom colour. The gradient and every visible
    /// element come from DrawUI.
    /// </summary>
    public void Draw(GameTime gameTime)
    {
        var viewport = _game.GraphicsDevice.Viewport;
        
        // Draw animated background
        DrawBackground();
    }
    
    private void DrawBackground()
    {
        var viewport = _game.GraphicsDevice.Viewport;
        int width = viewport.Width;
        int height = viewport.Height;
        
        float t = _menuAnimationTime;
        
        Color topColor = new(
            (byte)(5 + MathF.Sin(t * 0.3f) * 3),
            (byte)(5 + MathF.Sin(t * 0.4f) * 3),
            (byte)(15 + MathF.Sin(t * 0.2f) * 5)
        );
        
        Color bottomColor = new(2, 2, 8);
        
        // Clear using the bottom color (the UI gradient is drawn over it)
        _game.GraphicsDevice.Clear(bottomColor);
    }
    
    /// <summary>
    /// Returns true when Escape was used to close the save picker, and false on the main menu,
    /// leaving the caller to decide what Escape does there.
    /// </summary>
    public bool HandleEscape()
    {
        if (_showingSaveList)
        {
            _showingSaveList = false;
            return true;
        }
        return false;
    }

    public void DrawUI(SpriteBatch spriteBatch)
    {
        var viewport = _game.GraphicsDevice.Viewport;
        int centerX = viewport.Width / 2;
        int width = viewport.Width;
        int height = viewport.Height;

        // Draw background gradient
        spriteBatch.Begin(blendState: BlendState.AlphaBlend);
        
        // Animated gradient background
        float t = _menuAnimationTime;
        // Each channel oscillates slowly: red and green between 2 and 8, blue between 10 and 20,
        // so the byte casts stay in range.
        Color topColor = new(
            (byte)(5 + MathF.Sin(t * 0.3f) * 3),
            (byte)(5 + MathF.Sin(t * 0.4f) * 3),
            (byte)(15 + MathF.Sin(t * 0.2f) * 5)
        );
        Color bottomColor = new(2, 2, 8);
        
        // Draw vertical gradient using multiple bands
        for (int y = 0; y < height; y += 4)
        {
            // Vertical gradient: top is topColor, bottom is bottomColor
            float vertT = (float)y / height;
            // Bands are 4 pixels tall. At height 720 that is 180 bands with vertT from 0 to
            // 716/720. Math.Min trims the last band when the height is not a multiple of four.
            Color bandColor = Color.Lerp(topColor, bottomColor, vertT);
            int bandHeight = Math.Min(4, height - y);
            spriteBatch.Draw(_pixelTexture!, new Rectangle(0, y, width, bandHeight), bandColor);
        }
        
        spriteBatch.End();
        
        // Draw UI elements
        spriteBatch.Begin();
        
        // Draw title
        DrawTitle(spriteBatch, centerX, 120);
        
        // Draw save list or menu items
        if (_showingSaveList)
        {
            DrawSaveList(spriteBatch, centerX, viewport);
        }
        else
        {
            for (int i = 0; i < _menuItems.Count; i++)
            {
                bool isSelected = i == _selectedIndex;
                DrawMenuItem(spriteBatch, _menuItems[i], centerX, isSelected);
            }
        }
        
        // Footer
        DrawFooter(spriteBatch, viewport);
        
        spriteBatch.End();
    }
    
    private void DrawSaveList(SpriteBatch spriteBatch, int centerX, Viewport viewport)
    {
        int listWidth = 500;
        int listHeight = 400;
        int listX = centerX - listWidth / 2;
        int listY = 200;
        
        // Panel background
        spriteBatch.Draw(_pixelTexture!, 
            new Rectangle(listX, listY, listWidth, listHeight), 
            new Color(15, 25, 40, 230));
        
        // Border
        DrawBorder(spriteBatch, listX, listY, listWidth, listHeight, HudAccent);
        
        // Title
        string title = "SELECT SAVE";
        // Text is centred by subtracting half its measured width from centerX.
        var titleSize = _font!.MeasureString(title);
        _font.DrawText(spriteBatch, title, 
            new Vector2(centerX - titleSize.X / 2, listY + 15), 
            HudPrimary);
        
        // Instructions
        string instructions = "[Enter] Load  [Esc] Back";
        var instSize = _font.MeasureString(instructions);
        _font.DrawText(spriteBatch, instructions, 
            new Vector2(centerX - instSize.X / 2, listY + listHeight - 30), 
            HudDim);
        
        // With no saves, only the panel, title, instructions and this message are drawn. The row
        // loop and the scroll markers are skipped.
        if (_availableSaves.Count == 0)
        {
            _font.DrawText(spriteBatch, "No saves found", 
                new Vector2(centerX - 50, listY + 100), HudDim);
            return;
        }
        
        int itemHeight = 60;
        int startY = listY + 50;
        
        // Row geometry matches the mouse bounds built in HandleSaveListInput.
        for (int i = 0; i < Math.Min(MaxVisibleSaves, _availableSaves.Count - _saveListScroll); i++)
        {
            int saveIndex = _saveListScroll + i;
            var save = _availableSaves[saveIndex];
            string saveName = save.Name;
            var saveTime = save.Time;
            int itemY = startY + i * itemHeight;
            bool isSelected = saveIndex == _saveListIndex;
            
            // Item background
            Color bgColor = isSelected ? new Color(40, 80, 120, 200) : new Color(20, 35, 50, 150);
            spriteBatch.Draw(_pixelTexture!, 
                new Rectangle(listX + 10, itemY, listWidth - 20, itemHeight - 5), 
                bgColor);
            
            if (isSelected)
            {
                DrawBorder(spriteBatch, listX + 10, itemY, listWidth - 20, itemHeight - 5, HudPrimary);
            }
            
            // Save name
            Color nameColor = isSelected ? HudHighlight : HudAccent;
            _font.DrawText(spriteBatch, saveName, new Vector2(listX + 20, itemY + 8), nameColor);
            
            // Date
            string dateStr = saveTime.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            _font.DrawText(spriteBatch, dateStr, new Vector2(listX + 20, itemY + 28), HudDim);
        }
        
        // Scroll indicators
        if (_saveListScroll > 0)
        {
            _font.DrawText(spriteBatch, "^ More ^", new Vector2(centerX - 30, startY - 15), HudDim);
        }
        // The markers appear when rows are hidden above the offset or below the last visible row.
        // With 8 saves and scroll 1, both appear because 1 > 0 and 1 + 6 < 8.
        if (_saveListScroll + MaxVisibleSaves < _availableSaves.Count)
        {
            _font.DrawText(spriteBatch, "v More v", 
                new Vector2(centerX - 30, startY + MaxVisibleSaves * itemHeight), HudDim);
        }
    }
    
    /// <summary>
    /// Four one-pixel strips lie on the inside edges, so the border stays within the given width
    /// and height.
    /// </summary>
    private void DrawBorder(SpriteBatch spriteBatch, int x, int y, int w, int h, Color color)
    {
        spriteBatch.Draw(_pixelTexture!, new Rectangle(x, y, w, 1), color);
        spriteBatch.Draw(_pixelTexture!, new Rectangle(x, y + h - 1, w, 1), color);
        spriteBatch.Draw(_pixelTexture!, new Rectangle(x, y, 1, h), color);
        spriteBatch.Draw(_pixelTexture!, new Rectangle(x + w - 1, y, 1, h), color);
    }

    private void DrawTitle(SpriteBatch spriteBatch, int centerX, int y)
    {
        string title1 = "ARCLITE";
        string title2 = "";
        
        // glowPulse runs from 0 to 1, so the glow is HudPrimary scaled between 0.3 and 0.5.
        float glowPulse = 0.5f + 0.5f * MathF.Sin(_menuAnimationTime * 2f);
        Color glowColor = HudPrimary * (0.3f + glowPulse * 0.2f);
        
        // Drawing the title at the 24 offsets within two pixels, skipping the centre, builds a
        // halo that the solid title then covers.
        for (int offsetY = -2; offsetY <= 2; offsetY++)
        {
            for (int offsetX = -2; offsetX <= 2; offsetX++)
            {
                if (offsetX != 0 || offsetY != 0)
                {
                    var size = _titleFont!.MeasureString(title1);
                    _titleFont.DrawText(spriteBatch, title1, 
                        new Vector2(centerX - size.X / 2 + offsetY, y + offsetX), 
                        glowColor);
                }
            }
        }
        
        var titleSize = _titleFont!.MeasureString(title1);
        _titleFont.DrawText(spriteBatch, title1, 
            new Vector2(centerX - titleSize.X / 2, y), 
            HudPrimary);
        
        var subtitleSize = _font!.MeasureString(title2);
        _font.DrawText(spriteBatch, title2, 
            new Vector2(centerX - subtitleSize.X / 2, y + 35), 
            HudAccent * 0.8f);
    }

    /// <summary>
    /// Used by both hover tests and highlight drawing, so both share one box. It is the text width
    /// plus 40 pixels wide and 1.8 character heights tall, centred on the item's current animated
    /// position, so it moves with the bounce.
    /// </summary>
    private Rectangle GetMenuItemBounds(MenuItem item, int centerX)
    {
        var textSize = _font!.MeasureString(item.Text);
        int paddingX = 40;
        int itemWidth = (int)textSize.X + paddingX;
        int itemHeight = (int)(_font.CharHeight * 1.8f);
        
        int x = centerX - itemWidth / 2;
        int y = (int)(item.YPosition - itemHeight / 2f);
        
        return new Rectangle(x, y, itemWidth, itemHeight);
    }

    private void DrawMenuItem(SpriteBatch spriteBatch, MenuItem item, int centerX, bool isSelected)
    {
        var bounds = GetMenuItemBounds(item, centerX);
        var mousePos = InputManager.MousePosition;
        // Hover is recomputed from the mouse here. A hovered, unselected item gets a fainter panel
        // (0.6) than the selected one (0.85).
        bool isHovering = bounds.Contains(mousePos);
        
        float scale = isSelected ? 1.15f : 1.0f;
        float alpha = isSelected ? 1.0f : 0.7f;
        
        if (isHovering || isSelected)
        {
            Color bgColor = HudPanel * (isSelected ? 0.85f : 0.6f);
            spriteBatch.Draw(_pixelTexture!, bounds, bgColor);
        }
        
        if (isSelected)
        {
            // The arrows pulse at twice the title's rate. Each side has three bars, 20, 15 and 10
            // pixels long. The left bars share a left edge and the right bars share a right edge,
            // and each set ends or starts 10 pixels from the text.
            float arrowPulse = 0.5f + 0.5f * MathF.Sin(_menuAnimationTime * 4f);
            Color arrowColor = HudHighlight * (0.6f + arrowPulse * 0.4f);
            
            int arrowX = centerX - (int)(_font!.MeasureString(item.Text).X / 2) - 30;
            int arrowY = (int)item.YPosition - 2;
            spriteBatch.Draw(_pixelTexture!, new Rectangle(arrowX, arrowY, 20, 3), arrowColor);
            spriteBatch.Draw(_pixelTexture!, new Rectangle(arrowX, arrowY + 3, 15, 3), arrowColor);
            spriteBatch.Draw(_pixelTexture!, new Rectangle(arrowX, arrowY + 6, 10, 3), arrowColor);
            
            arrowX = centerX + (int)(_font!.MeasureString(item.Text).X / 2) + 10;
            spriteBatch.Draw(_pixelTexture!, new Rectangle(arrowX, arrowY, 20, 3), arrowColor);
            spriteBatch.Draw(_pixelTexture!, new Rectangle(arrowX + 5, arrowY + 3, 15, 3), arrowColor);
            spriteBatch.Draw(_pixelTexture!, new Rectangle(arrowX + 10, arrowY + 6, 10, 3), arrowColor);
        }
        
        Color textColor = isSelected ? HudHighlight : HudDim;
        // Unselected items use 70% of HudDim. The colour multiply scales alpha too, so they also
        // fade.
        textColor *= alpha;
        
        var position = new Vector2(
            centerX - (_font!.MeasureString(item.Text).X / 2 * scale),
            item.YPosition - (_font.CharHeight / 2 * scale)
        );
        
        _font.DrawText(spriteBatch, item.Text, position, textColor);
    }

    private void DrawFooter(SpriteBatch spriteBatch, Viewport viewport)
    {
        string version = "v1.0.0";
        string hint = "Mouse: Hover + Click  |  ARROWS/WASD: Navigate  |  ENTER/SPACE: Select";
        
        // The version and control hint share one baseline 60 pixels above the bottom edge.
        int footerY = viewport.Height - 60;
        
        _font!.DrawText(spriteBatch, version, new Vector2(20, footerY), HudDim * 0.5f);
        _font.DrawText(spriteBatch, hint, 
            new Vector2(viewport.Width / 2 - _font.MeasureString(hint).X / 2, footerY), 
            HudDim * 0.6f);
    }

    private void OnNewGame()
    {
        _game.StateManager.SwitchToImmediate<FlightModeState>();
    }

    private void OnContinue()
    {
        // Saves are re-listed on every press, so the picker reflects what ListSaves returns at
        // that moment.
        _availableSaves = SaveManager.ListSaves();
        
        if (_availableSaves.Count == 0)
        {
            // No saves found, start new game
            _game.StateManager.SwitchToImmediate<FlightModeState>();
        }
        else if (_availableSaves.Count == 1)
        {
            // Only one save, load it directly
            LoadSelectedSave(0);
        }
        else
        {
            // Multiple saves, show list
            _showingSaveList = true;
            _saveListIndex = 0;
            _saveListScroll = 0;
        }
    }
    
    private void LoadSelectedSave(int index)
    {
        // Out-of-range indexes are ignored. When LoadGame returns false, the picker stays open and
        // no switch happens.
        if (index < 0 || index >= _availableSaves.Count) return;
        
        string path = _availableSaves[index].Path;
        if (_game.LoadGame(path))
        {
            _showingSaveList = false;
            _game.StateManager.SwitchToImmediate<FlightModeState>();
        }
    }

    private void OnMultiplayer()
    {
        _game.StateManager.SwitchToImmediate<MultiplayerMenuState>();
    }

    private void OnSettings()
    {
        _game.StateManager.SwitchToImmediate<SettingsMenuState>();
    }

    private void OnQuit()
    {
        _game.Exit();
    }
}
