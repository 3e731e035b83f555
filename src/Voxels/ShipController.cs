using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.World;

namespace StarmadeRemake.Voxels
{
    /// <summary>
    /// Handles ship flight physics and control.
    /// Computes thrust from actual thruster blocks, applies forces based on mass,
    /// and provides Newtonian-style flight with boost and warp.
    /// </summary>
    public class ShipController
    {
        private readonly Ship _ship;
        private ShipStats _stats;
        
        // Physics constants
        private const float LinearDamping = 0.998f;   // Slight air resistance (vacuum almost zero)
        /// <summary>
        /// Applied per 60 Hz frame: after 1 s the angular velocity is 0.95^60 ≈ 0.046 of its start
        /// value.
        /// </summary>
        private const float AngularDamping = 0.95f;  // Angular drag
        private const float MaxAngularSpeed = 10f;   // rad/s
        private const float RotationTorque = 10f;    // Applied torque for mouse look
        
        // Speed limits (in m/s)
        private const float MaxNormalSpeedMs = 1000f;     // ~3.6k km/h normal max
        private const float MaxBoostSpeedMs = 100000f;    // 100 km/s with boost
        private const float MaxWarpSpeedMs = 1000000f;    // 1 Mm/s with warp
        private const float SpeedApproachRate = 2.0f;
        
        // Boost & Warp state
        private bool _boostActive;
        /// <summary>
        /// Kept between 0 and 1 by SetBoost; IsBoosting needs it above 0.1, so boosting starts 0.2
        /// s after charging begins.
        /// </summary>
        private float _boostCharge = 0f;           // 0.0 to 1.0
        /// <summary>
        /// This is seconds to full charge, not a rate per second: charge rises by deltaTime/2 each
        /// frame.
        /// </summary>
        private const float BoostChargeRate = 2.0f;  // Takes 2 seconds to reach full boost
        
        private bool _warpActive;
        private float _warpCharge = 0f;            // 0.0 to 1.0
        private const float WarpChargeRate = 2.0f;   // Takes 2 seconds to reach full warp
        
        /// <summary>Is boost currently active (charged)?</summary>
        public bool IsBoosting => _boostActive && _boostCharge > 0.1f;
        
        /// <summary>Current boost charge (0-1).</summary>
        public float BoostCharge => _boostCharge;
        
        /// <summary>Is warp drive currently active (charged)?</summary>
        public bool IsWarping => _warpActive && _warpCharge > 0.1f;
        
        /// <summary>Current warp charge (0-1).</summary>
        public float WarpCharge => _warpCharge;
        
        /// <summary>
        /// World-space velocity (meters per second) for physics calculations - full precision
        /// </summary>
        public DVector3 WorldVelocity
        {
            // Full double-precision velocity, so large warp speeds keep their accuracy in position
            // integration.
            get => _velocity;
            set => _velocity = value;
        }
        
        /// <summary>
        /// World-space velocity for RENDERING only - converted to float Vector3.
        /// </summary>
        public Vector3 Velocity
        {
            // The conversion to float loses precision at large speeds; physics code should use
            // WorldVelocity.
            get => _velocity.ToVector3();
            set => _velocity = new DVector3(value);
        }
        
        /// <summary>
        /// World-space angular velocity
        /// </summary>
        public Vector3 AngularVelocity
        {
            get => _angularVelocity;
            set => _angularVelocity = value;
        }
        
        /// <summary>
        /// Set velocity (full precision DVector3)
        /// </summary>
        public void SetVelocity(Vector3 velocity)
        {
            _velocity = new DVector3(velocity);
        }
        
        /// <summary>
        /// Set velocity (full precision)
        /// </summary>
        public void SetVelocity(DVector3 velocity)
        {
            _velocity = velocity;
        }
        
        /// <summary>
        /// Speed (scalar) in world space
        /// </summary>
        public float Speed => (float)_velocity.Length();
        
        /// <summary>
        /// Get computed ship stats (lazy recalculation).
        /// </summary>
        public ShipStats Stats
        {
            get
            {
                // Stats are recomputed only after InvalidateStats is called; changing blocks
                // without calling it leaves thrust and mass out of date.
                if (_statsDirty)
                {
                    _stats = ShipStats.ComputeFromShip(_ship);
                    _statsDirty = false;
                }
                return _stats;
            }
        }
        
        private bool _statsDirty = true;
        
        public ShipController(Ship ship)
        {
            _ship = ship;
            _stats = ShipStats.ComputeFromShip(ship);
        }
        
        /// <summary>
        /// Mark stats as dirty (call when blocks change).
        /// </summary>
        public void InvalidateStats() => _statsDirty = true;

        private DVector3 _velocity = DVector3.Zero;
        private Vector3 _angularVelocity = Vector3.Zero;

        /// <summary>
        /// Apply thrust in ship-local directions.
        /// </summary>
        public void ApplyThrust(Vector3 input, float deltaTime)
        {
            var stats = Stats;
            
            // Get ship orientation directions in world space
            // Ship faces +Z, so "forward" is transformed UnitZ, not UnitX
            var rotation = _ship.Rotation;
            var forward = Vector3.Transform(Vector3.UnitZ, rotation);   // Ship's nose direction
            // Local +X is negated here, but GetRight returns it without negation, so the two
            // disagree on which way is right.
            var right = -Vector3.Transform(Vector3.UnitX, rotation);    // Negated to fix strafe direction
            var up = Vector3.Transform(Vector3.UnitY, rotation);
            
            // Compute thrust forces from the ship's thruster stats
            Vector3 worldThrust = Vector3.Zero;
            
            // A negative input times a positive backward thrust gives force along -forward; the
            // sign comes from the input.
            if (input.Z > 0)
                worldThrust += forward * stats.ThrustForward * input.Z;
            else if (input.Z < 0)
                worldThrust += forward * stats.ThrustBackward * input.Z;
                
            if (input.Y > 0)
                worldThrust += up * stats.ThrustUp * input.Y;
            else if (input.Y < 0)
                worldThrust += up * stats.ThrustDown * input.Y;
                
            if (input.X > 0)
                worldThrust += right * stats.ThrustRight * input.X;
            else if (input.X < 0)
                worldThrust += right * stats.ThrustLeft * input.X;
            
            // a = F / m, scaled down by a fixed factor
            Vector3 acceleration = worldThrust / stats.Mass * 0.00001f;
            _velocity += (DVector3)(acceleration * deltaTime);
            
            // Apply speed limits with smooth deceleration
            ApplySpeedLimits(deltaTime);
        }
        
        /// <summary>
        /// Apply maximum speed limits based on boost/warp state.
        /// Smoothly decelerates to the limit rather than abruptly cutting off.
        /// </summary>
        private void ApplySpeedLimits(float deltaTime)
        {
            // This length is in world units, the same as maxSpeedWorld.
            float currentSpeedWorld = (float)_velocity.Length();
            
            // Get applicable speed limit
            float maxSpeedMs;
            if (IsWarping)
                maxSpeedMs = MaxWarpSpeedMs;
            else if (IsBoosting)
                maxSpeedMs = MaxBoostSpeedMs;
            else
                maxSpeedMs = MaxNormalSpeedMs;
            
            // Convert to world units (meters → world units)
            float maxSpeedWorld = WorldConstants.MetersToWorld(maxSpeedMs);
                
            // Smoothly approach the speed limit (don't snap at exactly the limit)
            if (currentSpeedWorld > maxSpeedWorld)
            {
                // Working in world units now
                float targetSpeedWorld = maxSpeedWorld * 0.98f; // Approach 98% of max
                float overSpeed = currentSpeedWorld - targetSpeedWorld;
                // Removes half the excess each second: at deltaTime 0.016 and excess 100, this
                // takes off 0.8.
                float decelAmount = overSpeed / 2.0f * deltaTime; // Smooth exponential decay
                
                // Don't decelerate below target
                if (decelAmount > overSpeed)
                {
                    decelAmount = overSpeed;
                }
                
                // Apply deceleration smoothly
                if (currentSpeedWorld > 0.001f)
                {
                    // Calculate new speed ratio
                    float newSpeed = currentSpeedWorld - decelAmount;
                    float ratio = newSpeed / currentSpeedWorld;
                    _velocity *= ratio;
                }
            }
        }
        
        /// <summary>
        /// Toggle boost charging.
        /// </summary>
        public void SetBoost(bool active, float deltaTime)
        {
            _boostActive = active;
            
            if (active)
            {
                // Charge boost
                _boostCharge = Math.Min(1.0f, _boostCharge + deltaTime / BoostChargeRate);
            }
            else
            {
                // Drain boost
                _boostCharge = Math.Max(0.0f, _boostCharge - deltaTime * 4.0f);
            }
        }
        
        /// <summary>
        /// Apply boost thrust (called each frame when boosting).
        /// </summary>
        public void ApplyBoostThrust(float deltaTime)
        {
            if (!IsBoosting) return;
            
            // Get ship's forward direction
            var forward = Vector3.Transform(Vector3.UnitZ, _ship.Rotation);
            
            // Boost applies constant acceleration in the forward direction
            // Much higher than normal thrust (2000 m/s²)
            float chargeFactor = _boostCharge * _boostCharge; // Quadratic charge curve
            float boostAccelWorld = WorldConstants.MetersToWorld(2000f) * chargeFactor;
            
            _velocity += (DVector3)(forward * boostAccelWorld * deltaTime);
        }
        
        /// <summary>
        /// Toggle warp drive.
        /// </summary>
        public void SetWarp(bool active, float deltaTime)
        {
            _warpActive = active;
            
            if (active)
            {
                // Charge warp
                _warpCharge = Math.Min(1.0f, _warpCharge + deltaTime / WarpChargeRate);
            }
            else
            {
                // Drain warp
                _warpCharge = Math.Max(0.0f, _warpCharge - deltaTime * 4.0f);
            }
        }
        
        /// <summary>
        /// Apply warp thrust (called each frame when warping).
        /// </summary>
        public void ApplyWarpThrust(float deltaTime)
        {
            if (!IsWarping) return;
            
            // Get ship's forward direction
            var forward = Vector3.Transform(Vector3.UnitZ, _ship.Rotation);
            
            // Warp applies massive acceleration to reach warp speed
            // Accelerate toward MaxWarpSpeedMs over ~20 seconds at full charge
            float chargeFactor = _warpCharge * _warpCharge;
            // MaxWarpSpeedMs/20 = 50,000 m/s², reaching the warp cap in about 20 s at full charge.
            float warpAccelWorld = WorldConstants.MetersToWorld(MaxWarpSpeedMs / 20f) * chargeFactor;
            
            _velocity += (DVector3)(forward * warpAccelWorld * deltaTime);
        }
        
        /// <summary>
        /// Apply rotation torque (for mouse camera control).
        /// </summary>
        public void ApplyRotation(Vector3 pitchYawRoll, float deltaTime)
        {
            var stats = Stats;
            // A zero moment of inertia makes the acceleration infinite, and the clamp below then
            // pins it at ±10.
            float rotationalInertia = stats.MomentOfInertia * 0.01f; // Scale factor
            float angularAccel = RotationTorque / rotationalInertia;
            
            _angularVelocity += pitchYawRoll * angularAccel * deltaTime;
            // The clamp is per axis, so the combined angular speed can reach √3×10 rad/s.
            _angularVelocity = Vector3.Clamp(_angularVelocity, new Vector3(-MaxAngularSpeed), new Vector3(MaxAngularSpeed));
        }
        
        /// <summary>
        /// Apply mouse look rotation (creative mode camera).
        /// </summary>
        public void ApplyMouseLook(float yaw, float pitch, float sensitivity = 0.003f)
        {
            // Mouse look changes angular velocity directly without going through the clamp in
            // ApplyRotation.
            _angularVelocity.Y -= yaw * sensitivity * RotationTorque;   // Yaw around up (inverted)
            _angularVelocity.X -= pitch * sensitivity * RotationTorque; // Pitch around right (inverted)
        }
        
        /// <summary>
        /// Update physics (call each frame).
        /// </summary>
        public void Update(float deltaTime)
        {
            // Ensure WorldPosition is synced with _localPositionMeters before integration
            _ship.SyncWorldPositionFromReference();
            
            // Apply velocity damping using pow for proper deltaTime scaling
            // This ensures consistent damping regardless of frame rate
            double velocityDamping = Math.Pow(LinearDamping, deltaTime * 60.0);
            _velocity *= velocityDamping;
            _angularVelocity *= MathF.Pow(AngularDamping, deltaTime * 60f);
            
            // Update world position based on world velocity
            _ship.WorldPosition += _velocity * deltaTime;
            
            // Integrate angular velocity into rotation
            if (_angularVelocity.LengthSquared() > 0.0001f)
            {
                var rotation = _ship.Rotation;
                
                // Get current axes
                var right = Vector3.Transform(Vector3.UnitX, rotation);  // Pitch axis
                var up = Vector3.Transform(Vector3.UnitY, rotation);     // Yaw axis
                var forward = Vector3.Transform(Vector3.UnitZ, rotation); // Roll axis
                
                var pitchQuat = Quaternion.CreateFromAxisAngle(right, _angularVelocity.X * deltaTime);
                var yawQuat = Quaternion.CreateFromAxisAngle(up, _angularVelocity.Y * deltaTime);
                var rollQuat = Quaternion.CreateFromAxisAngle(forward, _angularVelocity.Z * deltaTime);
                
                // Apply pitch first, then yaw, then roll (correct order)
                var result = rollQuat * yawQuat * pitchQuat * rotation;
                // Normalizing every frame stops floating-point drift from slowly scaling the
                // rotation.
                _ship.Rotation = Quaternion.Normalize(result);
            }
            
            // Sync local position from world position (ship is the floating origin)
            _ship.UpdateLocalPositionFromWorld();
        }
        
        /// <summary>
        /// Get ship's forward direction (+Z local) in world space.
        /// </summary>
        public Vector3 GetForward() => Vector3.Transform(Vector3.UnitZ, _ship.Rotation);
        
        /// <summary>
        /// Get ship's up direction (+Y local) in world space.
        /// </summary>
        public Vector3 GetUp() => Vector3.Transform(Vector3.UnitY, _ship.Rotation);
        
        /// <summary>
        /// Get ship's right direction (+X local) in world space.
        /// </summary>
        public Vector3 GetRight() => Vector3.Transform(Vector3.UnitX, _ship.Rotation);
        
        /// <summary>
        /// Stop all motion.
        /// </summary>
        public void Stop()
        {
            _velocity = DVector3.Zero;
            _angularVelocity = Vector3.Zero;
        }
        
        // === Celestial Body Reference ===
        
        /// <summary>
        /// Set the celestial body reference for this ship (for floating origin).
        /// </summary>
        public void SetReferenceBody(CelestialBody body, bool isLanded = false)
        {
            _ship.SetReferenceBody(body, isLanded);
        }
        
        /// <summary>
        /// Clear the celestial body reference.
        /// </summary>
        public void ClearReferenceBody()
        {
            _ship.ClearReferenceBody();
        }
        
        /// <summary>
        /// Get the current celestial body reference.
        /// </summary>
        public CelestialBody? ReferenceBody => _ship.ReferenceCelestialBody;
        
        /// <summary>
        /// Check if ship is landed on the reference body.
        /// </summary>
        public bool IsLandedOnReferenceBody => _ship.IsLandedOnBody;
    }
}
