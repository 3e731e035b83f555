/*
 * Keeps one registered game state per type and forwards update and draw calls to the current one.
 * SwitchTo queues a change that the next Update applies before updating. SwitchToImmediate exits
 * the old state and enters the new one at once.
 */
using Microsoft.Xna.Framework;

namespace StarmadeRemake.GameStates;

public class GameStateManager
{
    private readonly Dictionary<Type, IGameState> _states = new();
    private IGameState? _currentState;
    private IGameState? _pendingState;
    
    public IGameState? CurrentState => _currentState;
    
    public void RegisterState<T>(T state) where T : IGameState
    {
        // Keyed by the generic argument, so registering another state under the same T replaces
        // the earlier one.
        _states[typeof(T)] = state;
    }
    
    public T? GetState<T>() where T : class, IGameState
    {
        if (_states.TryGetValue(typeof(T), out var state))
        {
            return state as T;
        }
        return null;
    }
    
    public void SwitchTo<T>() where T : IGameState
    {
        if (_states.TryGetValue(typeof(T), out var state))
        {
            // Unregistered types are ignored, and a second SwitchTo before the next Update
            // overwrites this one.
            _pendingState = state;
        }
    }
    
    public void SwitchToImmediate<T>() where T : IGameState
    {
        if (_states.TryGetValue(typeof(T), out var state))
        {
            PerformStateSwitch(state);
        }
    }
    
    public void Update(GameTime gameTime)
    {
        if (_pendingState != null)
        {
            PerformStateSwitch(_pendingState);
            _pendingState = null;
        }
        
        _currentState?.Update(gameTime);
    }
    
    public void Draw(GameTime gameTime)
    {
        _currentState?.Draw(gameTime);
    }
    
    public void DrawUI(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
    {
        _currentState?.DrawUI(spriteBatch);
    }
    
    private void PerformStateSwitch(IGameState newState)
    {
        // On the first switch there is no current state, so Exit is skipped.
        _currentState?.Exit();
        _currentState = newState;
        _currentState.Enter();
    }
}
