/*
 * Holds the top-level UI components and forwards update, draw and click events to them. Components
 * draw in the order they were added, and clicks reach them in reverse order, so the component
 * drawn last is asked first. A shared 1x1 white texture lets components draw solid, tinted
 * rectangles, and Dispose releases it.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;

namespace StarmadeRemake.UI
{
    /// <summary>
    /// Main UI system that manages UI components and rendering.
    /// </summary>
    public class UISystem
    {
        private readonly GraphicsDevice _graphicsDevice;
        private readonly List<UIComponent> _rootComponents = new();
        private Texture2D _pixelTexture;

        private Point _lastMousePosition;
        private bool _lastMouseDown;

        public UISystem(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
            _pixelTexture = new Texture2D(graphicsDevice, 1, 1);
            _pixelTexture.SetData(new[] { Color.White });
        }

        public Texture2D PixelTexture => _pixelTexture;

        public void AddComponent(UIComponent component)
        {
            // Initialize runs before the component joins the list, so the component has the system
            // before its first Update or Draw.
            component.Initialize(this);
            _rootComponents.Add(component);
        }

        public void RemoveComponent(UIComponent component)
        {
            _rootComponents.Remove(component);
        }

        public void Update(float deltaTime)
        {
            foreach (var component in _rootComponents)
            {
                component.Update(deltaTime);
            }
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            // Resets the scissor to the full viewport, so a clip rectangle left by earlier drawing
            // cannot cut off the UI.
            spriteBatch.GraphicsDevice.ScissorRectangle = spriteBatch.GraphicsDevice.Viewport.Bounds;
            spriteBatch.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            
            // Point sampling keeps the stretched 1x1 texture and any pixel art sharp.
            spriteBatch.Begin(
                sortMode: SpriteSortMode.Deferred,
                blendState: BlendState.AlphaBlend,
                samplerState: SamplerState.PointClamp,
                depthStencilState: null,
                rasterizerState: null);

            foreach (var component in _rootComponents)
            {
                component.Draw(spriteBatch);
            }

            spriteBatch.End();
        }

        public void HandleInput()
        {
            var mousePos = InputManager.MousePosition;
            var mouseDown = InputManager.IsLeftMouseDown();

            // Fires once per press, and only when the previous call saw the button up.
            if (InputManager.IsLeftMousePressed() && !_lastMouseDown)
            {
                for (int i = _rootComponents.Count - 1; i >= 0; i--)
                {
                    // The first component that reports handling the click ends the search.
                    if (_rootComponents[i].HandleClick(mousePos))
                        break;
                }
            }

            _lastMousePosition = mousePos;
            _lastMouseDown = mouseDown;
        }

        public Point GetMousePosition()
        {
            return InputManager.MousePosition;
        }

        public bool IsMouseDown()
        {
            return InputManager.IsLeftMouseDown();
        }

        public Viewport GetViewport()
        {
            return _graphicsDevice.Viewport;
        }

        public void Dispose()
        {
            _pixelTexture?.Dispose();
        }
    }
}
