using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using System;

namespace StarmadeRemake.GameStates
{
    /// <summary>
    /// Boot sequence state that displays the game logo with fade in/hold/fade out animation.
    /// Automatically transitions to MainMenuState when animation completes or user skips.
    /// </summary>
    public class BootSequenceState : IGameState
    {
        private readonly Game1 _game;
        private Texture2D _logoTexture;
        private Texture2D _pixelTexture;

        private enum BootPhase
        {
            FadeIn,
            Hold,
            FadeOut,
            Complete
        }

        private float _timer;
        private const float FadeInDuration = 1.5f;
        private const float HoldDuration = 2.0f;
        private const float FadeOutDuration = 1.5f;
        /// <summary>
        /// The phase boundaries are 1.5 s (end of fade-in), 3.5 s (end of hold) and 5.0 s (end of
        /// fade-out).
        /// </summary>
        private const float TotalDuration = FadeInDuration + HoldDuration + FadeOutDuration; // 5.0 seconds

        private BootPhase _currentPhase;

        public BootSequenceState(Game1 game)
        {
            _game = game;
        }

        public void Enter()
        {
            // Create 1x1 white pixel texture
            _pixelTexture = new Texture2D(_game.GraphicsDevice, 1, 1);
            _pixelTexture.SetData(new[] { Color.White });

            // Load VelnoTro logo texture
            try
            {
                _logoTexture = _game.Content.Load<Texture2D>("velnotro_logo");
            }
            catch (Exception)
            {
                // Silent failure - skip to MainMenu if logo fails to load
                _logoTexture = null;
            }

            // Initialize boot sequence
            _timer = 0f;
            // The timer and phase are reset here, so re-entering the state replays the full
            // sequence. Until the first Update, alpha is 0.
            _currentPhase = BootPhase.FadeIn;

            // Release mouse for UI interaction
            InputManager.ReleaseMouse();
            _game.IsMouseVisible = true;
        }

        public void Exit()
        {
            // Clean up resources
            _pixelTexture?.Dispose();
            // Nulling the field makes a repeated Exit skip Dispose.
            _pixelTexture = null;
        }

        public void Update(GameTime gameTime)
        {
            float deltaTime = (float)gameTime.ElapsedGameTime.TotalSeconds;
            _timer += deltaTime;

            // Animation phase transitions based on elapsed time
            if (_timer < FadeInDuration)
            {
                _currentPhase = BootPhase.FadeIn;
            }
            else if (_timer < FadeInDuration + HoldDuration)
            {
                _currentPhase = BootPhase.Hold;
            }
            else if (_timer < TotalDuration)
            {
                _currentPhase = BootPhase.FadeOut;
            }
            else
            {
                _currentPhase = BootPhase.Complete;
                // This runs on every Update from 5 s onward, and each run requests the same
                // switch.
                _game.StateManager.SwitchToImmediate<MainMenuState>();
            }
        }

        public void Draw(GameTime gameTime)
        {
            var device = _game.GraphicsDevice;
            var viewport = device.Viewport;

            // Clear to black
            device.Clear(Color.Black);
        }

        public void DrawUI(SpriteBatch spriteBatch)
        {
            // If logo texture failed to load, skip immediately to main menu
            if (_logoTexture == null)
            {
                // The fallback runs on the first UI draw, so the menu appears one frame after
                // Enter.
                _game.StateManager.SwitchToImmediate<MainMenuState>();
                return;
            }

            var viewport = _game.GraphicsDevice.Viewport;
            int screenWidth = viewport.Width;
            int screenHeight = viewport.Height;

            // Calculate alpha based on current phase
            float alpha = CalculateAlpha();

            // Calculate logo dimensions - 60% of screen width, maintain aspect ratio
            float logoAspect = (float)_logoTexture.Width / _logoTexture.Height;
            float targetWidth = screenWidth * 0.6f;
            float targetHeight = screenHeight * 0.6f;

            // Fit within target dimensions while maintaining aspect ratio
            float logoWidth = targetWidth;
            float logoHeight = logoWidth / logoAspect;

            // Width-first sizing can overflow 60% of the height, so the height becomes the limit.
            // On 1920x1080 a 2:1 logo gets 1152x576, but a square logo is capped at 648x648.
            if (logoHeight > targetHeight)
            {
                logoHeight = targetHeight;
                logoWidth = logoHeight * logoAspect;
            }

            // Center logo on screen
            Vector2 logoPosition = new Vector2(
                (screenWidth - logoWidth) / 2f,
                (screenHeight - logoHeight) / 2f
            );

            // Create destination rectangle
            Rectangle destinationRect = new Rectangle(
                (int)logoPosition.X,
                (int)logoPosition.Y,
                (int)logoWidth,
                (int)logoHeight
            );

            // Draw logo with calculated alpha
            spriteBatch.Begin(
                SpriteSortMode.Deferred,
                BlendState.AlphaBlend,
                samplerState: null,
                depthStencilState: null,
                rasterizerState: null,
                effect: null
            );

            // Scaling every channel, not just A, suits AlphaBlend's premultiplied blending, so the
            // logo fades toward the black clear colour.
            Color logoColor = Color.White * alpha;
            spriteBatch.Draw(_logoTexture, destinationRect, logoColor);

            spriteBatch.End();
        }

        /// <summary>
        /// Calculates the current alpha (opacity) based on boot sequence phase.
        /// </summary>
        private float CalculateAlpha()
        {
            switch (_currentPhase)
            {
                case BootPhase.FadeIn:
                    // Fade from 0 to 1 over 1.5 seconds
                    float fadeInProgress = _timer / FadeInDuration;
                    // SmoothStep clamps its amount to 0..1 and eases both ends. At 0.75 s the
                    // progress is 0.5, so alpha is 0.5. A long first frame that jumps past 1.5 s
                    // skips this case entirely.
                    return MathHelper.SmoothStep(0f, 1f, fadeInProgress);

                case BootPhase.Hold:
                    // Full opacity during hold
                    return 1f;

                case BootPhase.FadeOut:
                    // Fade from 1 to 0 over 1.5 seconds
                    float fadeOutTimer = _timer - (FadeInDuration + HoldDuration);
                    // The fade-out clock starts at 3.5 s. At 4.25 s it reads 0.75, the progress is
                    // 0.5, and alpha is 0.5.
                    float fadeOutProgress = fadeOutTimer / FadeOutDuration;
                    return MathHelper.SmoothStep(1f, 0f, fadeOutProgress);

                case BootPhase.Complete:
                    return 0f;

                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Handles Escape key to skip boot sequence and go directly to main menu.
        /// </summary>
        public bool HandleEscape()
        {
            // This is the same transition as the timed end, taken early.
            _game.StateManager.SwitchToImmediate<MainMenuState>();
            return true;
        }
    }
}
