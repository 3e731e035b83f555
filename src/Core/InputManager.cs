using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace StarmadeRemake.Core;

/// <summary>
/// The game's only input layer. Keyboard and mouse are read once per frame in Update, so every
/// check in a frame sees the same state. "Pressed" means the button went down this frame,
/// "Down" means it is held.
/// </summary>
public static class InputManager
{
    private static GameWindow? _window;

    private static KeyboardState _currentKeyboard;
    private static KeyboardState _previousKeyboard;
    private static MouseState _currentMouse;
    private static MouseState _previousMouse;

    public static Point MousePosition { get; private set; }

    /// <summary>
    /// While captured, the movement away from the window centre since the last frame; otherwise the
    /// change of the cursor position.
    /// </summary>
    public static Vector2 MouseDelta { get; private set; }

    /// <summary>
    /// Change of the wheel value this frame. One notch is 120; positive is away from the user.
    /// </summary>
    public static int ScrollWheelDelta { get; private set; }

    /// <summary>
    /// The cursor's visibility is set by the caller through Game.IsMouseVisible; capture only keeps
    /// the cursor at the window centre so it can never leave the window.
    /// </summary>
    public static bool IsMouseCaptured { get; private set; }

    public static void Initialize(GameWindow window, GraphicsDeviceManager graphics)
    {
        _window = window;
        _currentKeyboard = Keyboard.GetState();
        _previousKeyboard = _currentKeyboard;
        _currentMouse = Mouse.GetState();
        _previousMouse = _currentMouse;
        MousePosition = _currentMouse.Position;
    }

    /// <summary>
    /// Called once at the start of every frame, before anything reads input.
    /// </summary>
    public static void Update()
    {
        _previousKeyboard = _currentKeyboard;
        _previousMouse = _currentMouse;
        _currentKeyboard = Keyboard.GetState();
        _currentMouse = Mouse.GetState();

        MousePosition = _currentMouse.Position;
        ScrollWheelDelta = _currentMouse.ScrollWheelValue - _previousMouse.ScrollWheelValue;

        if (IsMouseCaptured)
        {
            // The cursor is put back at the centre every frame, so its offset from the centre is
            // the movement since the last frame and it never stops at a screen edge.
            Point center = GetWindowCenter();
            MouseDelta = (_currentMouse.Position - center).ToVector2();
            Mouse.SetPosition(center.X, center.Y);
        }
        else
        {
            MouseDelta = (_currentMouse.Position - _previousMouse.Position).ToVector2();
        }
    }

    public static bool IsKeyDown(Keys key) => _currentKeyboard.IsKeyDown(key);

    public static bool IsKeyPressed(Keys key) => _currentKeyboard.IsKeyDown(key) && _previousKeyboard.IsKeyUp(key);

    /// <summary>
    /// Keys held now. Text entry pairs this with IsKeyPressed to type each key once per press.
    /// </summary>
    public static Keys[] GetPressedKeys() => _currentKeyboard.GetPressedKeys();

    public static bool IsLeftMouseDown() => _currentMouse.LeftButton == ButtonState.Pressed;

    public static bool IsLeftMousePressed() =>
        _currentMouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;

    public static bool IsRightMouseDown() => _currentMouse.RightButton == ButtonState.Pressed;

    public static bool IsRightMousePressed() =>
        _currentMouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released;

    public static void CaptureMouse()
    {
        if (IsMouseCaptured) return;
        IsMouseCaptured = true;

        // Centring now keeps the jump from the old cursor position out of the first delta.
        Point center = GetWindowCenter();
        Mouse.SetPosition(center.X, center.Y);
        MouseDelta = Vector2.Zero;
    }

    public static void ReleaseMouse()
    {
        IsMouseCaptured = false;
        MouseDelta = Vector2.Zero;
    }

    public static void ToggleMouseCapture()
    {
        if (IsMouseCaptured) ReleaseMouse();
        else CaptureMouse();
    }

    /// <summary>
    /// Mouse coordinates are relative to the client area, so the centre is half its size.
    /// </summary>
    private static Point GetWindowCenter()
    {
        if (_window == null) return Point.Zero;
        var bounds = _window.ClientBounds;
        return new Point(bounds.Width / 2, bounds.Height / 2);
    }
}
