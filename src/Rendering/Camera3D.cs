/*
 * A free-fly camera that keeps its position in double precision. Its orientation comes either from
 * yaw/pitch/roll angles or, after SetDirectOrientation and until ClearDirectOrientation, from
 * explicit forward and up vectors. Setters mark the view or projection dirty, and the matrix
 * getters rebuild lazily on the next read. Update, called once per frame, reads mouse and keyboard
 * through InputManager, turns the view, and moves the position along the camera's axes scaled by
 * the frame's delta time.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace StarmadeRemake.Rendering
{
    public class Camera3D
    {
        /// <summary>
        /// The position is held in double precision; Position converts it to and from
        /// single-precision Vector3.
        /// </summary>
        private StarmadeRemake.Core.DVector3 _worldPosition = StarmadeRemake.Core.DVector3.Zero;
        private float _moveSpeed = 10.0f;
        private float _sprintMultiplier = 3.0f;
        private float _mouseSensitivity = 0.002f;

        private float _nearPlane = 0.000005f;
        private float _farPlane = 10000.0f;
        private float _fieldOfView = MathHelper.ToRadians(70f);

        private float _yaw;
        private float _pitch;
        private float _roll;

        private Matrix _viewMatrix;
        private Matrix _projectionMatrix;
        private bool _viewDirty = true;
        private bool _projectionDirty = true;
        private float _aspectRatio = 16.0f / 9.0f;
        
        /// <summary>
        /// When this is true, Forward, Right, Up, the view matrix and mouse look use _directForward
        /// and _directUp instead of the yaw, pitch and roll fields.
        /// </summary>
        private bool _useDirectOrientation = false;
        private Vector3 _directForward = -Vector3.UnitZ;
        private Vector3 _directUp = Vector3.UnitY;
        
        public StarmadeRemake.Core.DVector3 WorldPosition
        {
            get => _worldPosition;
            set
            {
                _worldPosition = value;
                _viewDirty = true;
            }
        }

        public Vector3 Position
        {
            get => _worldPosition.ToVector3();
            set
            {
                _worldPosition = new StarmadeRemake.Core.DVector3(value);
                _viewDirty = true;
            }
        }

        public float Yaw
        {
            get => _yaw;
            set
            {
                _yaw = value;
                _viewDirty = true;
            }
        }

        public float Pitch
        {
            get => _pitch;
            set
            {
                // Pitch is clamped to about ±89.4 degrees (π/2 minus 0.01 rad), so the view stops
                // just short of straight up or down, and pushing past the limit has no effect.
                _pitch = MathHelper.Clamp(value, -(MathHelper.PiOver2 - 0.01f), MathHelper.PiOver2 - 0.01f);
                _viewDirty = true;
            }
        }

        public float Roll
        {
            get => _roll;
            set
            {
                _roll = value;
                _viewDirty = true;
            }
        }

        /// <summary>
        /// The matrix is rebuilt from the angles on every access, so Forward, Right and Up are
        /// computed fresh each time rather than cached.
        /// </summary>
        private Matrix Orientation => Matrix.CreateFromYawPitchRoll(_yaw, _pitch, _roll);

        public Vector3 Forward
        {
            get 
            {
                if (_useDirectOrientation)
                    return _directForward;
                return Orientation.Forward;
            }
        }
        
        public Vector3 Right
        {
            get 
            {
                // Forward × Up; with the defaults -Z and +Y this gives +X.
                if (_useDirectOrientation)
                    return Vector3.Cross(_directForward, _directUp);
                return Orientation.Right;
            }
        }
        
        public Vector3 Up
        {
            get 
            {
                if (_useDirectOrientation)
                    return _directUp;
                return Orientation.Up;
            }
        }

        public float FarPlane => _farPlane;

        public Matrix ViewMatrix
        {
            get
            {
                if (_viewDirty)
                {
                    if (_useDirectOrientation)
                    {
                        // The eye sits at the origin, so this matrix carries rotation only, and
                        // anything drawn with it must already be relative to the camera.
                        // WorldViewMatrix includes the position instead.
                        _viewMatrix = Matrix.CreateLookAt(Vector3.Zero, _directForward, _directUp);
                    }
                    else
                    {
                        _viewMatrix = Matrix.CreateLookAt(Vector3.Zero, Forward, Up);
                    }
                    _viewDirty = false;
                }
                return _viewMatrix;
            }
        }
        
        /// <summary>
        /// Rebuilt on every read from the single-precision Position, bypassing the cached view
        /// matrix.
        /// </summary>
        public Matrix WorldViewMatrix => Matrix.CreateLookAt(Position, Position + Forward, Up);

        public Matrix ProjectionMatrix
        {
            get
            {
                if (_projectionDirty)
                {
                    _projectionMatrix = Matrix.CreatePerspectiveFieldOfView(
                        _fieldOfView,
                        _aspectRatio,
                        _nearPlane,
                        _farPlane
                    );
                    _projectionDirty = false;
                }
                return _projectionMatrix;
            }
        }

        public float FieldOfView
        {
            get => _fieldOfView;
            set
            {
                float minFoV = MathHelper.ToRadians(60f);
                float maxFoV = MathHelper.ToRadians(90f);
                // Setting 120 degrees stores 90. The 70-degree starting value lies inside this
                // range.
                _fieldOfView = MathHelper.Clamp(value, minFoV, maxFoV);
                _projectionDirty = true;
            }
        }

        public float MoveSpeed
        {
            get => _moveSpeed;
            set => _moveSpeed = value;
        }

        public float MouseSensitivity
        {
            get => _mouseSensitivity;
            set => _mouseSensitivity = value;
        }

        public Camera3D(Vector3 position)
        {
            _worldPosition = new StarmadeRemake.Core.DVector3(position);
            _yaw = 0f;
            _pitch = 0f;
        }

        public Camera3D(StarmadeRemake.Core.DVector3 position)
        {
            _worldPosition = position;
            _yaw = 0f;
            _pitch = 0f;
        }

        public void UpdateAspectRatio(float aspectRatio)
        {
            _aspectRatio = aspectRatio;
            _projectionDirty = true;
        }

        public void UpdateAspectRatio(int width, int height)
        {
            // The float cast avoids integer division, e.g. 1920 and 1080 give about 1.78 rather
            // than 1.
            UpdateAspectRatio((float)width / height);
        }
        
        /// <summary>
        /// Orthonormalises the pair: forward is normalised, then its component is removed from up.
        /// For example, forward (0,0,-2) becomes (0,0,-1); up (0,1,1) has dot -1 with it, so
        /// (0,1,1) + (0,0,-1) leaves (0,1,0). A near-zero forward becomes -Z and a near-zero up
        /// becomes +Y. An up parallel to forward is replaced by forward × +X, or by forward × +Y
        /// when forward lies along X.
        /// </summary>
        public void SetDirectOrientation(Vector3 forward, Vector3 up)
        {
            _useDirectOrientation = true;
            
            if (forward.LengthSquared() < 0.0001f)
                forward = -Vector3.UnitZ;
            forward.Normalize();
            
            Vector3 tentativeUp = up.LengthSquared() < 0.0001f ? Vector3.Up : up;
            tentativeUp -= Vector3.Dot(tentativeUp, forward) * forward;
            
            if (tentativeUp.LengthSquared() < 0.0001f)
            {
                tentativeUp = Vector3.Cross(forward, Vector3.Right);
                if (tentativeUp.LengthSquared() < 0.0001f)
                    tentativeUp = Vector3.Cross(forward, Vector3.Up);
            }
            tentativeUp.Normalize();
            
            _directForward = forward;
            _directUp = tentativeUp;
            _viewDirty = true;
        }
        
        public void ClearDirectOrientation()
        {
            _useDirectOrientation = false;
            _viewDirty = true;
        }
        
        public Vector3 DirectForward => _directForward;
        public Vector3 DirectUp => _directUp;
        public Vector3 DirectRight => Vector3.Cross(_directForward, _directUp);

        public void Update()
        {
            float deltaTime = StarmadeRemake.Core.Time.DeltaTime;
            
            if (Core.InputManager.IsMouseCaptured)
            {
                var mouseDelta = Core.InputManager.MouseDelta;

                // Angle mode goes through the Yaw and Pitch setters, so pitch stays clamped. With
                // sensitivity 0.002, a 100-pixel mouse move turns 0.2 rad.
                if (_useDirectOrientation) { ApplyDirectMouseLook(mouseDelta); }
                else { Yaw -= mouseDelta.X * _mouseSensitivity; Pitch -= mouseDelta.Y * _mouseSensitivity; }
            }

            float currentSpeed = _moveSpeed;

            // Speed up with shift
            if (Core.InputManager.IsKeyDown(Keys.LeftShift) || Core.InputManager.IsKeyDown(Keys.RightShift))
                currentSpeed *= _sprintMultiplier;

            Vector3 moveDirection = Vector3.Zero;
            
            // Forward and Right are flattened onto the plane perpendicular to Up. In angle mode
            // they are already perpendicular to it, so W moves exactly where the camera looks. In
            // direct mode, pitch tilts forward toward a fixed up, so W stays level. The fallbacks
            // cover a forward or right that lies nearly along up.
            Vector3 projectedUp = Up;
            Vector3 projectedForward = Forward - Vector3.Dot(Forward, projectedUp) * projectedUp;
            Vector3 projectedRight = Right - Vector3.Dot(Right, projectedUp) * projectedUp;
            if (projectedForward.LengthSquared() > 0.0001f)
                projectedForward.Normalize();
            else
                projectedForward = Vector3.Normalize(Vector3.Cross(projectedUp, Vector3.Right));

            if (projectedRight.LengthSquared() > 0.0001f)
                projectedRight.Normalize();
            else
                projectedRight = Vector3.Normalize(Vector3.Cross(projectedUp, projectedForward));
            
            if (Core.InputManager.IsKeyDown(Keys.W)) moveDirection += projectedForward;
            if (Core.InputManager.IsKeyDown(Keys.S)) moveDirection -= projectedForward;
            if (Core.InputManager.IsKeyDown(Keys.A)) moveDirection -= projectedRight;
            if (Core.InputManager.IsKeyDown(Keys.D)) moveDirection += projectedRight;
            if (Core.InputManager.IsKeyDown(Keys.Space)) moveDirection += projectedUp;
            if (Core.InputManager.IsKeyDown(Keys.LeftControl) || Core.InputManager.IsKeyDown(Keys.RightControl)) 
                moveDirection -= projectedUp;

            // Normalising keeps diagonal movement from being faster: W plus D has length √2 and is
            // scaled back to 1. At speed 10 with the ×3 sprint and a 0.016 s frame, each step
            // moves 0.48 units.
            if (moveDirection != Vector3.Zero)
            {
                moveDirection = Vector3.Normalize(moveDirection);
                WorldPosition += new StarmadeRemake.Core.DVector3(moveDirection * currentSpeed * deltaTime);
            }
        }
        
        /// <summary>
        /// Only forward is rotated here and _directUp never changes, so the roll set by
        /// SetDirectOrientation is kept.
        /// </summary>
        private void ApplyDirectMouseLook(Microsoft.Xna.Framework.Vector2 mouseDelta)
        {
            if (mouseDelta.LengthSquared() < 0.000001f) return;
            
            float yawAngle = -mouseDelta.X * _mouseSensitivity;
            float pitchAngle = mouseDelta.Y * _mouseSensitivity;
            
            if (MathF.Abs(yawAngle) > 0.000001f)
            {
                // Yaw turns about the camera's own up vector, not world Y.
                Matrix yawRotation = Matrix.CreateFromAxisAngle(_directUp, yawAngle);
                _directForward = Vector3.Normalize(Vector3.Transform(_directForward, yawRotation));
            }
            
            Vector3 rightAxis = Vector3.Cross(_directUp, _directForward);
            // When forward lies nearly along up, the pitch axis is undefined. Pitch is then
            // skipped for this call, but the yaw already applied still marks the view dirty.
            if (rightAxis.LengthSquared() <= 0.0001f)
            {
                _viewDirty = true;
                return;
            }
            rightAxis.Normalize();
            
            if (MathF.Abs(pitchAngle) > 0.000001f)
            {
                // The axis is Up × Forward, the opposite of the Right property, so a positive
                // mouse Y tilts the view downward just as it does in angle mode.
                Matrix pitchRotation = Matrix.CreateFromAxisAngle(rightAxis, pitchAngle);
                Vector3 pitchedForward = Vector3.Normalize(Vector3.Transform(_directForward, pitchRotation));
                
                float sinePitch = Vector3.Dot(pitchedForward, _directUp);
                // Elevation above the plane perpendicular to up is capped at asin(0.995), about
                // 84.3 degrees. Forward is then rebuilt from that sine and its matching cosine, so
                // it never lines up with up.
                sinePitch = MathHelper.Clamp(sinePitch, -0.995f, 0.995f);
                
                Vector3 projectedForward = pitchedForward - Vector3.Dot(pitchedForward, _directUp) * _directUp;
                if (projectedForward.LengthSquared() < 0.0001f)
                    projectedForward = Vector3.Cross(rightAxis, _directUp);
                projectedForward = Vector3.Normalize(projectedForward);
                
                float cosinePitch = MathF.Sqrt(MathF.Max(0f, 1f - sinePitch * sinePitch));
                _directForward = Vector3.Normalize(projectedForward * cosinePitch + _directUp * sinePitch);
            }
            
            _viewDirty = true;
        }
    }
}
