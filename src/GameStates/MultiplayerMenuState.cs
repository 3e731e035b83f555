/*
 * Drives the multiplayer screens as a small state machine: a top-level choice, a host setup form,
 * a join form and a lobby with chat, switched by _mode. Each frame Update first pumps the
 * NetworkManager and then sends keyboard input to the handler for the current mode, while DrawUI
 * draws the matching layout from the same fields. Because of this, _selectedIndex and
 * _activeInputField point to different slots in each mode. Enter creates the drawing resources and
 * subscribes to network events, and Exit disposes them and unsubscribes, so the two must run in
 * pairs and Enter must run before DrawUI. Hosting goes straight to the lobby, while joining
 * reaches it only through the OnConnected event; a game-start event, or the host pressing Enter,
 * switches to flight mode.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Networking;
using StarmadeRemake.Rendering;

namespace StarmadeRemake.GameStates;

/// <summary>
/// Multiplayer lobby state for hosting or joining games.
/// </summary>
public class MultiplayerMenuState : IGameState
{
    /// <summary>
    /// Used for the graphics device, for switching states through StateManager, and as the source
    /// of the galaxy seeds.
    /// </summary>
    private readonly Game1 _game;
    /// <summary>
    /// Shared with the rest of the game; this state only adds and removes its own event handlers on
    /// it.
    /// </summary>
    private readonly NetworkManager _networkManager;

    /// <summary>
    /// Both are null until Enter creates them, and Exit disposes them, so the drawing code uses the
    /// null-forgiving operator on the basis that Enter has already run.
    /// </summary>
    private Texture2D? _pixelTexture;
    private BitmapFont? _font;

    // UI State
    private enum MenuMode
    {
        Main,           // Host / Join / Back
        HostSetup,      // Configure host settings
        JoinInput,      // Enter server address
        Lobby           // In a lobby waiting for game
    }

    /// <summary>
    /// Chooses both which input handler Update calls and which layout DrawUI draws.
    /// </summary>
    private MenuMode _mode = MenuMode.Main;
    /// <summary>
    /// Its meaning depends on the mode: in Main it is 0–2 over the three items; in HostSetup 0 is
    /// the name field, 1 is START HOSTING and 2 is BACK; in JoinInput 0–2 are the three fields, 3
    /// is CONNECT and 4 is BACK.
    /// </summary>
    private int _selectedIndex = 0;
    private bool _showKeyboard = false;
    /// <summary>
    /// Seconds left to show the status line; Update counts it down and DrawUI hides the line once
    /// it reaches zero.
    /// </summary>
    private float _statusTimer = 0f;
    /// <summary>
    /// While true, lobby keystrokes go into _chatInput instead of the T and Enter shortcuts.
    /// </summary>
    private bool _chatInputActive = false;

    // Input fields
    private string _playerName = "Player";
    private string _hostAddress = "localhost";
    private string _hostPort = "27015";
    /// <summary>
    /// Which text field receives typed keys: 0 is the name, 1 is the address and 2 is the port;
    /// HostSetup only ever uses 0.
    /// </summary>
    private int _activeInputField = -1; // -1 = none

    // Status message
    private string _statusMessage = "";
    private Color _statusColor = Color.White;

    // Menu items
    private readonly List<string> _mainMenuItems = new() { "HOST GAME", "JOIN GAME", "BACK" };
    private readonly List<string> _hostMenuItems = new() { "START HOSTING", "BACK" };
    private readonly List<string> _joinMenuItems = new() { "CONNECT", "BACK" };

    // Chat display
    private readonly List<(string Player, string Message)> _chatMessages = new();
    private string _chatInput = "";

    // Colors
    private static readonly Color HudPanel = new(10, 20, 30, 220);
    private static readonly Color HudPrimary = new(80, 200, 255);
    private static readonly Color HudAccent = new(120, 180, 255);
    private static readonly Color HudDim = new(100, 120, 140);
    private static readonly Color HudHighlight = new(150, 220, 255);
    private static readonly Color HudSuccess = new(80, 255, 120);
    private static readonly Color HudError = new(255, 80, 80);

    public MultiplayerMenuState(Game1 game, NetworkManager networkManager)
    {
        _game = game;
        _networkManager = networkManager;

        // Reads the saved settings once, when the state is built, so the name field starts from
        // the stored name, or "Player" if none is stored.
        var settings = Core.GameSettings.Load();
        _playerName = settings.PlayerName ?? "Player";
    }

    public void Enter()
    {
        // A 1×1 white pixel that is stretched and tinted to draw every rectangle, border and panel
        // in this state.
        _pixelTexture = new Texture2D(_game.GraphicsDevice, 1, 1);
        _pixelTexture.SetData(new[] { Color.White });
        _font = new BitmapFont(_game.GraphicsDevice, 8, 14);

        // Always starts again at the top-level choice with cleared chat, whatever state the menu
        // was left in last time.
        _mode = MenuMode.Main;
        _selectedIndex = 0;
        _activeInputField = -1;
        _chatInputActive = false;
        _chatMessages.Clear();

        // Subscribe to network events
        _networkManager.OnConnected += OnConnected;
        _networkManager.OnDisconnected += OnDisconnected;
        _networkManager.OnConnectionFailed += OnConnectionFailed;
        _networkManager.OnPlayerJoined += OnPlayerJoined;
        _networkManager.OnPlayerLeft += OnPlayerLeft;
        _networkManager.OnChatMessage += OnChatMessage;
        _networkManager.OnGameStart += OnGameStartReceived;

        // Frees the mouse cursor, so it is visible while using this keyboard-driven menu.
        InputManager.ReleaseMouse();
        _game.IsMouseVisible = true;
    }

    /// <summary>
    /// Must undo everything Enter did; if these handlers stayed subscribed, events would keep
    /// changing this state after it had left, and a later Enter would add each handler a second
    /// time.
    /// </summary>
    public void Exit()
    {
        _font?.Dispose();
        _pixelTexture?.Dispose();

        _networkManager.OnConnected -= OnConnected;
        _networkManager.OnDisconnected -= OnDisconnected;
        _networkManager.OnConnectionFailed -= OnConnectionFailed;
        _networkManager.OnPlayerJoined -= OnPlayerJoined;
        _networkManager.OnPlayerLeft -= OnPlayerLeft;
        _networkManager.OnChatMessage -= OnChatMessage;
        _networkManager.OnGameStart -= OnGameStartReceived;
    }

    public void Update(GameTime gameTime)
    {
        // Elapsed seconds for this frame, used for the network tick and the status countdown.
        var deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;

        // Pumps networking every frame before input, so callbacks such as OnConnected can change
        // _mode before this frame's handler is chosen.
        _networkManager.Update(deltaTime);

        if (_statusTimer > 0)
            _statusTimer -= deltaTime;

        switch (_mode)
        {
            case MenuMode.Main:
                HandleMainMenuInput();
                break;
            case MenuMode.HostSetup:
                HandleHostSetupInput();
                break;
            case MenuMode.JoinInput:
                HandleJoinInputMode();
                break;
            case MenuMode.Lobby:
                HandleLobbyInput();
                break;
        }
    }

    /// <summary>
    /// Closes one layer per press, innermost first: open chat input, then an active text field,
    /// then the lobby, then the current screen. It always returns true, so the caller sees every
    /// Escape as handled.
    /// </summary>
    public bool HandleEscape()
    {
        // Close chat input first
        if (_chatInputActive)
        {
            _chatInputActive = false;
            _chatInput = "";
            return true;
        }

        // Close input field or go back
        if (_activeInputField >= 0)
        {
            _activeInputField = -1;
            return true;
        }

        if (_mode == MenuMode.Lobby)
        {
            LeaveLobby();
            return true;
        }

        HandleBack();
        return true;
    }

    private void HandleMainMenuInput()
    {
        if (InputManager.IsKeyPressed(Keys.Up) || InputManager.IsKeyPressed(Keys.W))
        {
            // Adding Count before taking the remainder keeps the result from going negative: from
            // 0, (0 − 1 + 3) % 3 = 2, so the selection wraps to BACK.
            _selectedIndex = (_selectedIndex - 1 + _mainMenuItems.Count) % _mainMenuItems.Count;
        }
        if (InputManager.IsKeyPressed(Keys.Down) || InputManager.IsKeyPressed(Keys.S))
        {
            _selectedIndex = (_selectedIndex + 1) % _mainMenuItems.Count;
        }
        if (InputManager.IsKeyPressed(Keys.Enter) || InputManager.IsKeyPressed(Keys.Space))
        {
            switch (_selectedIndex)
            {
                case 0: // HOST
                    _mode = MenuMode.HostSetup;
                    _selectedIndex = 0;
                    break;
                case 1: // JOIN
                    _mode = MenuMode.JoinInput;
                    _selectedIndex = 0;
                    break;
                case 2: // BACK
                    _game.StateManager.SwitchToImmediate<MainMenuState>();
                    break;
            }
        }
    }

    private void HandleHostSetupInput()
    {
        // Handle text input for player name
        if (_activeInputField == 0)
        {
            // While the name field is being edited, every key goes to the text and navigation is
            // skipped; Enter or Tab ends editing.
            HandleTextInput(ref _playerName, 20);
            if (InputManager.IsKeyPressed(Keys.Enter) || InputManager.IsKeyPressed(Keys.Tab))
            {
                _activeInputField = -1;
            }
            return;
        }

        // Menu navigation
        if (InputManager.IsKeyPressed(Keys.Up) || InputManager.IsKeyPressed(Keys.W))
        {
            // Count + 1 adds the name field as slot 0 ahead of the two buttons, so there are three
            // slots; from 0, Up gives (0 − 1 + 2 + 1) % 3 = 2.
            _selectedIndex = (_selectedIndex - 1 + _hostMenuItems.Count + 1) % (_hostMenuItems.Count + 1);
        }
        if (InputManager.IsKeyPressed(Keys.Down) || InputManager.IsKeyPressed(Keys.S))
        {
            _selectedIndex = (_selectedIndex + 1) % (_hostMenuItems.Count + 1);
        }
        if (InputManager.IsKeyPressed(Keys.Enter) || InputManager.IsKeyPressed(Keys.Space))
        {
            if (_selectedIndex == 0)
            {
                // Edit player name
                _activeInputField = 0;
            }
            else if (_selectedIndex == 1)
            {
                // Start hosting
                StartHosting();
            }
            else if (_selectedIndex == 2)
            {
                // Back
                _mode = MenuMode.Main;
                // Returning to Main puts the selection on HOST GAME, the entry that led here.
                _selectedIndex = 0;
            }
        }
    }

    private void HandleJoinInputMode()
    {
        // Handle text input for fields
        if (_activeInputField >= 0)
        {
            switch (_activeInputField)
            {
                case 0:
                    // Each field has its own length limit, and the port also accepts only digits;
                    // with a limit of 5, "27015" can be edited but not made longer.
                    HandleTextInput(ref _playerName, 20);
                    break;
                case 1:
                    HandleTextInput(ref _hostAddress, 50);
                    break;
                case 2:
                    HandleTextInput(ref _hostPort, 5, numbersOnly: true);
                    break;
            }

            if (InputManager.IsKeyPressed(Keys.Enter))
            {
                _activeInputField = -1;
            }
            else if (InputManager.IsKeyPressed(Keys.Tab))
            {
                // Tab moves to the next field and wraps after the port: 0 → 1 → 2 → 0, staying in
                // edit mode.
                _activeInputField = (_activeInputField + 1) % 3;
            }
            return;
        }

        // Menu navigation
        var totalItems = 3 + _joinMenuItems.Count; // 3 fields + buttons
        if (InputManager.IsKeyPressed(Keys.Up) || InputManager.IsKeyPressed(Keys.W))
        {
            _selectedIndex = (_selectedIndex - 1 + totalItems) % totalItems;
        }
        if (InputManager.IsKeyPressed(Keys.Down) || InputManager.IsKeyPressed(Keys.S))
        {
            _selectedIndex = (_selectedIndex + 1) % totalItems;
        }
        if (InputManager.IsKeyPressed(Keys.Enter) || InputManager.IsKeyPressed(Keys.Space))
        {
            if (_selectedIndex < 3)
            {
                // Selecting one of the first three slots starts editing that same field, because
                // slot index and field index are the same.
                _activeInputField = _selectedIndex;
            }
            else if (_selectedIndex == 3)
            {
                // Connect
                ConnectToHost();
            }
            else if (_selectedIndex == 4)
            {
                // Back
                _mode = MenuMode.Main;
                // Index 1 puts the main-menu selection back on JOIN GAME.
                _selectedIndex = 1;
            }
        }
    }

    private void HandleLobbyInput()
    {
        // Chat input
        if (_chatInputActive)
        {
            HandleTextInput(ref _chatInput, 100);
            // Text made only of spaces is never sent, and the chat line stays open after sending;
            // only Escape closes it.
            if (InputManager.IsKeyPressed(Keys.Enter) && !string.IsNullOrWhiteSpace(_chatInput))
            {
                _networkManager.SendChatMessage(_chatInput);
                _chatInput = "";
            }
            return;
        }

        // Open chat with T
        if (InputManager.IsKeyPressed(Keys.T))
        {
            // Only opens the chat line; the T press itself is not typed into the message, because
            // text input is handled starting from the next frame.
            _chatInputActive = true;
        }

        // Host can start the game
        if (InputManager.IsKeyPressed(Keys.Enter) && _networkManager.IsHost)
        {
            // Clients pressing Enter do nothing here; StartMultiplayerGame also repeats the host
            // check.
            StartMultiplayerGame();
        }
    }

    /// <summary>
    /// Turns this frame's newly pressed keys into edits of text: Backspace removes the last
    /// character, and any other key that maps to a character is appended while the length is below
    /// maxLength. For example, "Playe" + Shift+R gives "PlayeR", and Backspace on "" leaves it
    /// empty. Backspace works even at the length limit, because the limit only blocks appending.
    /// </summary>
    private void HandleTextInput(ref string text, int maxLength, bool numbersOnly = false)
    {
        var keys = InputManager.GetPressedKeys();
        foreach (var key in keys)
        {
            if (InputManager.IsKeyPressed(key))
            {
                if (key == Keys.Back && text.Length > 0)
                {
                    text = text[..^1];
                }
                else if (text.Length < maxLength)
                {
                    // Shift is read as held rather than pressed, so it acts as a modifier for
                    // every key pressed in the same frame.
                    var c = KeyToChar(key, InputManager.IsKeyDown(Keys.LeftShift) || InputManager.IsKeyDown(Keys.RightShift));
                    if (c != null && (!numbersOnly || char.IsDigit(c.Value)))
                    {
                        text += c;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps a key to the character it types, or null if it types nothing here. Letters come from
    /// their offset from Keys.A, so Keys.C gives 'c', or 'C' with Shift. Digit-row and numpad keys
    /// give digits and ignore Shift, and only four other keys are mapped.
    /// </summary>
    private char? KeyToChar(Keys key, bool shift)
    {
        // Letters
        if (key >= Keys.A && key <= Keys.Z)
        {
            char c = (char)('a' + (key - Keys.A));
            return shift ? char.ToUpper(c) : c;
        }

        // Numbers
        if (key >= Keys.D0 && key <= Keys.D9)
        {
            return (char)('0' + (key - Keys.D0));
        }

        // Numpad
        if (key >= Keys.NumPad0 && key <= Keys.NumPad9)
        {
            return (char)('0' + (key - Keys.NumPad0));
        }

        // Special
        return key switch
        {
            Keys.Space => ' ',
            Keys.OemPeriod => '.',
            Keys.OemMinus => '-',
            Keys.OemPlus => shift ? '+' : '=',
            _ => null
        };
    }

    /// <summary>
    /// Reached from HandleEscape when no field or chat is open: it leaves the state from Main,
    /// returns to Main from either form, or leaves the lobby.
    /// </summary>
    private void HandleBack()
    {
        switch (_mode)
        {
            case MenuMode.Main:
                _game.StateManager.SwitchToImmediate<MainMenuState>();
                break;
            case MenuMode.HostSetup:
            case MenuMode.JoinInput:
                _mode = MenuMode.Main;
                _selectedIndex = 0;
                break;
            case MenuMode.Lobby:
                LeaveLobby();
                break;
        }
    }

    private void StartHosting()
    {
        // The name is passed to the network layer before hosting, so the host's own player entry
        // uses the edited name.
        _networkManager.SetPlayerName(_playerName);

        // The port comes from the same _hostPort text that is edited on the join screen; text that
        // does not parse, such as an empty field, falls back to NetworkManager.DefaultPort.
        if (!int.TryParse(_hostPort, out var port))
            port = NetworkManager.DefaultPort;

        // Uses the current galaxy's seed if there is one, otherwise a random seed for this
        // session.
        var seed = _game.Galaxy?.Seed ?? new Random().Next();

        // On success the state enters the lobby at once, since the host needs no handshake; on
        // failure it stays on the setup form with an error message.
        if (_networkManager.StartHost(port, seed))
        {
            _mode = MenuMode.Lobby;
            ShowStatus($"Hosting on port {port}", HudSuccess);
            AddChatMessage("System", "Server started. Waiting for players...");
        }
        else
        {
            ShowStatus("Failed to start host!", HudError);
        }
    }

    private void ConnectToHost()
    {
        _networkManager.SetPlayerName(_playerName);

        if (!int.TryParse(_hostPort, out var port))
            port = NetworkManager.DefaultPort;

        // A true result only means the attempt started; the lobby is entered when OnConnected
        // fires, and a later failure arrives through OnConnectionFailed.
        if (_networkManager.Connect(_hostAddress, port))
        {
            ShowStatus("Connecting...", HudAccent);
            // Mode change happens in OnConnected callback
        }
        else
        {
            ShowStatus("Failed to connect!", HudError);
        }
    }

    private void LeaveLobby()
    {
        // Resets the local menu right away instead of waiting for a disconnect event, and clears
        // chat so a later lobby starts empty.
        _networkManager.Disconnect();
        _mode = MenuMode.Main;
        _selectedIndex = 0;
        _chatMessages.Clear();
    }

    private void StartMultiplayerGame()
    {
        if (!_networkManager.IsHost)
            return;

        // Send game start to all clients
        var seed = _game.Galaxy?.ActiveStar?.Seed ?? 0;
        // The start message is sent before the state switch, because the switch calls Exit and
        // removes this state's network handlers.
        _networkManager.SendGameStart(seed);
        
        // Host also starts game
        _game.StateManager.SwitchToImmediate<FlightModeState>();
    }

    /// <summary>
    /// The star seed argument is not used here; receiving the event is enough to switch to flight
    /// mode.
    /// </summary>
    private void OnGameStartReceived(int startingStarSeed)
    {
        // Both host and clients transition to flight mode
        _game.StateManager.SwitchToImmediate<FlightModeState>();
    }

    private void ShowStatus(string message, Color color)
    {
        _statusMessage = message;
        _statusColor = color;
        // Shows the message for five seconds; DrawUI fades it during the final second.
        _statusTimer = 5f;
    }

    private void AddChatMessage(string player, string message)
    {
        _chatMessages.Add((player, message));
        // Keeps at most 20 messages by dropping the oldest one, so the 21st message removes the
        // first.
        if (_chatMessages.Count > 20)
            _chatMessages.RemoveAt(0);
    }

    // Network event handlers
    private void OnConnected()
    {
        _mode = MenuMode.Lobby;
        ShowStatus("Connected!", HudSuccess);
        AddChatMessage("System", "Connected to server.");
    }

    private void OnDisconnected()
    {
        // Only the lobby depends on a live connection, so the forms and their selection stay as
        // they are; the status message is shown in every case.
        if (_mode == MenuMode.Lobby)
        {
            _mode = MenuMode.Main;
            _selectedIndex = 0;
        }
        ShowStatus("Disconnected", HudDim);
    }

    private void OnConnectionFailed(string reason)
    {
        ShowStatus($"Connection failed: {reason}", HudError);
    }

    private void OnPlayerJoined(NetworkedPlayer player)
    {
        AddChatMessage("System", $"{player.Name} joined the game.");
    }

    private void OnPlayerLeft(NetworkedPlayer player)
    {
        AddChatMessage("System", $"{player.Name} left the game.");
    }

    private void OnChatMessage(int playerId, string message)
    {
        // A message from an id not in Players, for example one that has already left, is labelled
        // "Unknown" instead of failing.
        var playerName = _networkManager.Players.TryGetValue(playerId, out var player) 
            ? player.Name 
            : "Unknown";
        AddChatMessage(playerName, message);
    }

    public void Draw(GameTime gameTime)
    {
        // Only clears to a dark background; all visible menu elements are drawn in DrawUI.
        _game.GraphicsDevice.Clear(new Color(5, 8, 15));
    }

    public void DrawUI(SpriteBatch spriteBatch)
    {
        var viewport = _game.GraphicsDevice.Viewport;
        var centerX = viewport.Width / 2;
        var centerY = viewport.Height / 2;

        spriteBatch.Begin(sortMode: SpriteSortMode.Deferred, transformMatrix: null);

        // Title
        var title = "MULTIPLAYER";
        // Centred by subtracting half of the measured text width from the screen centre.
        _font!.DrawText(spriteBatch, title, new Vector2(centerX - _font.MeasureString(title).X / 2, 40), HudPrimary);

        switch (_mode)
        {
            case MenuMode.Main:
                DrawMainMenu(spriteBatch, centerX, centerY);
                break;
            case MenuMode.HostSetup:
                DrawHostSetup(spriteBatch, centerX, centerY);
                break;
            case MenuMode.JoinInput:
                DrawJoinInput(spriteBatch, centerX, centerY);
                break;
            case MenuMode.Lobby:
                DrawLobby(spriteBatch, viewport);
                break;
        }

        // Status message
        if (_statusTimer > 0 && !string.IsNullOrEmpty(_statusMessage))
        {
            // Full strength until the last second, then fades in line with the remaining time: 0.4
            // s left gives 40% opacity.
            var alpha = Math.Min(_statusTimer, 1f);
            _font.DrawText(spriteBatch, _statusMessage, 
                new Vector2(centerX - _font.MeasureString(_statusMessage).X / 2, viewport.Height - 60),
                _statusColor * alpha);
        }

        spriteBatch.End();
    }

    private void DrawMainMenu(SpriteBatch spriteBatch, int centerX, int centerY)
    {
        // Three items 50 px apart start 50 px above the centre, so the list sits around the middle
        // of the screen.
        var menuTop = centerY - 50;
        var itemHeight = 50;

        for (int i = 0; i < _mainMenuItems.Count; i++)
        {
            bool selected = i == _selectedIndex;
            var color = selected ? HudHighlight : HudDim;
            var prefix = selected ? "> " : "  ";
            _font!.DrawText(spriteBatch, prefix + _mainMenuItems[i],
                new Vector2(centerX - 80, menuTop + i * itemHeight), color);
        }

        // Instructions
        _font!.DrawText(spriteBatch, "UP/DOWN: Navigate  ENTER: Select  ESC: Back",
            new Vector2(centerX - 170, centerY + 150), HudDim * 0.6f);
    }

    private void DrawHostSetup(SpriteBatch spriteBatch, int centerX, int centerY)
    {
        var labelX = centerX - 150;
        var fieldY = centerY - 80;
        var fieldWidth = 300;

        // Player Name field
        DrawInputField(spriteBatch, "Player Name:", _playerName, labelX, fieldY, fieldWidth, 
            _selectedIndex == 0, _activeInputField == 0);

        // Port (display only)
        fieldY += 60;
        // Shows NetworkManager.DefaultPort, not the _hostPort text that StartHosting actually
        // parses.
        _font!.DrawText(spriteBatch, $"Port: {NetworkManager.DefaultPort}", new Vector2(labelX, fieldY), HudDim);

        // Menu buttons
        var menuY = fieldY + 40;
        for (int i = 0; i < _hostMenuItems.Count; i++)
        {
            // The buttons follow the name field, so button i is selected at slot i + 1, matching
            // HandleHostSetupInput.
            bool selected = _selectedIndex == i + 1;
            var color = selected ? HudHighlight : HudDim;
            var prefix = selected ? "> " : "  ";
            _font!.DrawText(spriteBatch, prefix + _hostMenuItems[i],
                new Vector2(centerX - 80, menuY + i * 40), color);
        }
    }

    private void DrawJoinInput(SpriteBatch spriteBatch, int centerX, int centerY)
    {
        var labelX = centerX - 150;
        var fieldY = centerY - 100;
        var fieldWidth = 300;

        // Player Name
        DrawInputField(spriteBatch, "Player Name:", _playerName, labelX, fieldY, fieldWidth,
            _selectedIndex == 0, _activeInputField == 0);

        fieldY += 60;
        DrawInputField(spriteBatch, "Host Address:", _hostAddress, labelX, fieldY, fieldWidth,
            _selectedIndex == 1, _activeInputField == 1);

        fieldY += 60;
        DrawInputField(spriteBatch, "Port:", _hostPort, labelX, fieldY, 100,
            _selectedIndex == 2, _activeInputField == 2);

        // Menu buttons
        var menuY = fieldY + 60;
        for (int i = 0; i < _joinMenuItems.Count; i++)
        {
            bool selected = _selectedIndex == i + 3;
            var color = selected ? HudHighlight : HudDim;
            var prefix = selected ? "> " : "  ";
            _font!.DrawText(spriteBatch, prefix + _joinMenuItems[i],
                new Vector2(centerX - 80, menuY + i * 40), color);
        }
    }

    /// <summary>
    /// Draws a label with a box 18 px below it. The four edges use decreasing opacity (top 1, left
    /// 0.7, bottom 0.5, right 0.3) to give a bevelled look, and the border colour shows editing,
    /// selected or idle.
    /// </summary>
    private void DrawInputField(SpriteBatch spriteBatch, string label, string value, int x, int y, int width, bool selected, bool editing)
    {
        _font!.DrawText(spriteBatch, label, new Vector2(x, y), HudDim);

        var borderColor = editing ? HudAccent : (selected ? HudPrimary : HudDim);

        // Field background
        spriteBatch.Draw(_pixelTexture!, new Rectangle(x, y + 18, width, 28), HudPanel);
        spriteBatch.Draw(_pixelTexture!, new Rectangle(x, y + 18, width, 2), borderColor);
        spriteBatch.Draw(_pixelTexture!, new Rectangle(x, y + 44, width, 2), borderColor * 0.5f);
        spriteBatch.Draw(_pixelTexture!, new Rectangle(x, y + 18, 2, 28), borderColor * 0.7f);
        spriteBatch.Draw(_pixelTexture!, new Rectangle(x + width - 2, y + 18, 2, 28), borderColor * 0.3f);

        // Value with cursor
        var displayValue = value;
        if (editing)
        {
            // sin(t·5) is positive for half of each cycle of about 1.26 s, so the underscore
            // cursor blinks. The space shown in the other half keeps the text width steady.
            var cursorPhase = MathF.Sin(Time.TotalTime * 5f);
            displayValue += cursorPhase > 0 ? "_" : " ";
        }
        _font!.DrawText(spriteBatch, displayValue, new Vector2(x + 8, y + 24), Color.White);
    }

    private void DrawLobby(SpriteBatch spriteBatch, Viewport viewport)
    {
        var panelWidth = 600;
        var panelHeight = 400;
        // Centres the 600×400 panel horizontally and fixes it 80 px from the top.
        var panelX = (viewport.Width - panelWidth) / 2;
        var panelY = 80;

        // Panel
        spriteBatch.Draw(_pixelTexture!, new Rectangle(panelX, panelY, panelWidth, panelHeight), HudPanel);
        spriteBatch.Draw(_pixelTexture!, new Rectangle(panelX, panelY, panelWidth, 2), HudPrimary);
        spriteBatch.Draw(_pixelTexture!, new Rectangle(panelX, panelY + panelHeight - 2, panelWidth, 2), HudPrimary * 0.5f);

        // Lobby info
        var roleText = _networkManager.IsHost ? "HOSTING GAME" : "CONNECTED";
        _font!.DrawText(spriteBatch, roleText, new Vector2(panelX + 20, panelY + 15), HudPrimary);
        _font!.DrawText(spriteBatch, $"Galaxy Seed: {_networkManager.GalaxySeed}", new Vector2(panelX + 20, panelY + 35), HudDim);

        // Player list
        var playerY = panelY + 60;
        // The maximum of 8 shown here is fixed text, not a value read from the network manager.
        _font!.DrawText(spriteBatch, $"Players ({_networkManager.PlayerCount}/8):", new Vector2(panelX + 20, playerY), HudAccent);
        playerY += 20;

        foreach (var player in _networkManager.Players.Values)
        {
            var hostTag = player.IsLocal ? "[YOU] " : "";
            // The player with id 0 is labelled as the host, while the [YOU] tag comes from
            // IsLocal, so a host sees both on its own line.
            var isHostTag = player.Id == 0 ? " (Host)" : "";
            var playerText = $"  {hostTag}{player.Name}{isHostTag}";
            
            var color = player.IsLocal ? HudHighlight : Color.White;
            _font!.DrawText(spriteBatch, playerText, new Vector2(panelX + 20, playerY), color);
            playerY += 16;
        }

        // Chat area
        var chatY = panelY + 180;
        // The chat box is 400 − 35 − 180 = 185 px tall, starting 180 px into the panel. It ends at y
        // 365, just above the input bar at panelHeight − 35.
        var chatHeight = panelHeight - 35 - 180;
        // With panelY 80, the box runs from y 260 for 185 px.
        var chatPanelHeight = chatHeight;

        // Chat panel
        spriteBatch.Draw(_pixelTexture!, new Rectangle(panelX + 10, chatY, panelWidth - 20, chatPanelHeight), new Color(5, 10, 20, 200));
        
        // Chat messages
        var msgY = chatY + chatPanelHeight - 20;
        for (int i = _chatMessages.Count - 1; i >= 0 && msgY > chatY + 5; i--)
        {
            var (player, message) = _chatMessages[i];
            var msgText = $"[{player}] {message}";
            _font!.DrawText(spriteBatch, msgText, new Vector2(panelX + 15, msgY), HudDim);
            msgY -= 16;
        }

        // Chat input
        var inputY = panelY + panelHeight - 35;
        spriteBatch.Draw(_pixelTexture!, new Rectangle(panelX + 10, inputY, panelWidth - 20, 25), new Color(20, 30, 40));
        // The trailing underscore here does not blink, unlike the cursor in DrawInputField.
        var inputText = _chatInputActive ? "> " + _chatInput + "_" : "Press T to chat...";
        var inputColor = _chatInputActive ? Color.White : HudDim * 0.6f;
        _font!.DrawText(spriteBatch, inputText, new Vector2(panelX + 15, inputY + 5), inputColor);

        // Controls hint
        var hint = _networkManager.IsHost 
            ? "ENTER: Start Game  |  T: Chat  |  ESC: Leave" 
            : "T: Chat  |  ESC: Leave";
        // Drawn just below the panel, so only the host sees the Enter shortcut that
        // HandleLobbyInput accepts.
        _font!.DrawText(spriteBatch, hint, new Vector2(panelX + 20, panelY + panelHeight + 10), HudDim * 0.7f);
    }
}
