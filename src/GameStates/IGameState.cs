using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.GameStates;

/// <summary>
/// Interface for game states (Start, Editing, Hangar, Flight).
/// </summary>
public interface IGameState
{
    /// <summary>
    /// Called when entering this state.
    /// </summary>
    void Enter();
    
    /// <summary>
    /// Called when exiting this state.
    /// </summary>
    void Exit();
    
    /// <summary>
    /// Update game logic.
    /// </summary>
    void Update(GameTime gameTime);
    
    /// <summary>
    /// Draw 3D content.
    /// </summary>
    void Draw(GameTime gameTime);
    
    /// <summary>
    /// Draw 2D UI content.
    /// </summary>
    void DrawUI(SpriteBatch spriteBatch);
    
    /// <summary>
    /// Handles the escape key.
    /// </summary>
    bool HandleEscape();
}
