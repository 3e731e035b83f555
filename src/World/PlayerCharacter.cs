/*
 * Simulates a suited character that flies freely, walks on a planet, or clings to a ship hull with
 * magnetic boots, driven each frame by Update. Update rebinds the gravity planet, rebuilds the
 * world position from the planet-relative offset so the character rides along with a moving
 * planet, then picks a movement state from keyboard input and proximity. It applies that state's
 * velocity rules, integrates position and orientation, pushes the character out of ship blocks and
 * finally holds it above the planet surface. The world and planet-relative positions are shared
 * state: every method that moves the character while a planet is bound updates both.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using StarmadeRemake.Core;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.World
{
    public class PlayerCharacter
    {
        #region Position and Orientation
        /// <summary>
        /// Absolute position, kept in double precision.
        /// </summary>
        private DVector3 _worldPosition;
        /// <summary>
        /// Offset from the bound planet's body; only meaningful while CurrentPlanet is set, and it
        /// is the value Update rebuilds the world position from.
        /// </summary>
        private DVector3 _localPosition;

        public DVector3 Position
        {
            get { return _worldPosition; }
            // With no planet bound the local offset is left untouched.
            set
            {
                _worldPosition = value;

                if (CurrentPlanet != null)
                {
                    _localPosition = _worldPosition - CurrentPlanet.Body.WorldPosition;
                }
            }
        }

        public DVector3 LocalPosition => _localPosition;

        public Quaternion Orientation { get; set; } = Quaternion.Identity;

        /// <summary>
        /// Forward is the rotated +Z axis; the freefall and mag-boot code moves W input along
        /// -Forward.
        /// </summary>
        public Vector3 Forward => Vector3.Transform(Vector3.UnitZ, Orientation);
        public Vector3 Up => Vector3.Transform(Vector3.UnitY, Orientation);
        /// <summary>
        /// Right is the negated rotated X axis, so with identity orientation Right is (-1, 0, 0).
        /// </summary>
        public Vector3 Right => -Vector3.Transform(Vector3.UnitX, Orientation);

        /// <summary>
        /// Eye sits along the character's own Up at 0.4 of Height, i.e. 0.000002 world units above
        /// the position.
        /// </summary>
        public DVector3 EyePosition => _worldPosition + (DVector3)(Up * EyeHeight);

        public Vector3 SurfaceUp
        {
            get
            {
                // Without a planet, or within about 0.03 units of the planet center (squared
                // length under 0.001), world up is returned instead of a radial direction.
                if (CurrentPlanet == null || _localPosition.LengthSquared() < 0.001f)
                    return Vector3.Up;

                // On a planet, "up" is the radial direction from the planet center to the
                // character.
                return Vector3.Normalize(_localPosition.ToVector3());
            }
        }
        #endregion

        #region Velocity
        public Vector3 LinearVelocity { get; set; } = Vector3.Zero;
        /// <summary>
        /// Read as pitch (X), yaw (Y) and roll (Z) rates in radians per second by
        /// IntegrateOrientation.
        /// </summary>
        public Vector3 AngularVelocity { get; set; } = Vector3.Zero;
        #endregion

        #region Physics Properties
        /// <summary>
        /// Damping values are decay rates: velocity is multiplied by exp(-damping * dt) each
        /// freefall step.
        /// </summary>
        public float LinearDamping { get; set; } = 2.0f;
        public float AngularDamping { get; set; } = 4.0f;
        /// <summary>
        /// Acceleration in world units per second squared while thrusting.
        /// </summary>
        public float JetpackThrust { get; set; } = 0.0008f;
        public float AngularThrust { get; set; } = 6.0f;
        #endregion

        #region State
        /// <summary>
        /// Height is in world units; the 0.6 and 0.5 fractions of it set the surface entry and
        /// clamp altitudes.
        /// </summary>
        public float Height { get; } = 0.000005f;
        public float EyeHeight => Height * 0.4f;
        /// <summary>
        /// Sphere radius used for ship collision, half of Height.
        /// </summary>
        public float Radius { get; } = 0.0000025f;
        public EVAMovementState MovementState { get; private set; } = EVAMovementState.Freefall;
        public bool JetpackEnabled { get; private set; } = true;
        public bool IsJetpacking { get; private set; } = false;
        public float Speed => LinearVelocity.Length();
        public float SpeedMetersPerSecond => WorldConstants.WorldToMeters(Speed);
        #endregion

        #region Gravity Surface System
        /// <summary>
        /// Changed only through SetGravityPlanet, which keeps the two position fields consistent.
        /// </summary>
        public MeshPlanet CurrentPlanet { get; private set; } = null;

        #endregion
        #region Magnetic Boot System
        /// <summary>
        /// Set together with AttachedBlockCoord and AttachedSurfaceNormal by TryAttachToShip.
        /// </summary>
        public Ship AttachedShip { get; private set; } = null;
        /// <summary>
        /// World-space face normal of the block grabbed on attach; zero while detached.
        /// </summary>
        public Vector3 AttachedSurfaceNormal { get; private set; } = Vector3.Zero;
        public Point3 AttachedBlockCoord { get; private set; }
        public float MagBootsDetectionRange { get; set; } = WorldConstants.MetersToWorld(2.0f);
        /// <summary>
        /// Mag-boot target speeds in world units per second, chosen by whether Shift is held.
        /// </summary>
        public float MagBootsWalkSpeed { get; set; } = 0.00003f;
        public float MagBootsRunSpeed { get; set; } = 0.00005f;
        #endregion

        public PlayerCharacter(Vector3 worldPosition, MeshPlanet planet = null)
        {
            _worldPosition = (DVector3)worldPosition;
            // Must run before AlignToSurface, because SurfaceUp reads the local offset this call
            // computes.
            SetGravityPlanet(planet);

            if (planet != null)
            {
                AlignToSurface(SurfaceUp);
                MovementState = EVAMovementState.PlanetSurface;
            }
            else
            {
                Orientation = Quaternion.Identity;
                MovementState = EVAMovementState.Freefall;
            }
        }

        #region Planet Management
        public void SetGravityPlanet(MeshPlanet planet)
        {
            // Rebinding the same planet is a no-op, so the local offset is not recomputed.
            if (planet == CurrentPlanet)
                return;

            if (planet != null)
            {
                // Switching straight from one planet to another lands here too: the offset is
                // taken against the new planet from the current world position.
                _localPosition = _worldPosition - (DVector3)planet.Body.Position;
                CurrentPlanet = planet;
            }
            else if (CurrentPlanet != null)
            {
                // On unbinding, the world position is rebuilt from the last local offset so the
                // character does not jump.
                _worldPosition = (DVector3)CurrentPlanet.Body.Position + _localPosition;
                CurrentPlanet = null;
            }
        }
        #endregion

        #region Main Update
        public void Update(float dt, MeshPlanet gravityPlanet, IEnumerable<Ship> nearbyShips = null)
        {
            // Order matters: the planet binding, the world-position rebuild, the state choice,
            // physics, integration, ship collision and surface clamp each use the previous step's
            // result.
            SetGravityPlanet(gravityPlanet);

            if (CurrentPlanet != null)
            {
                // Carries the character along with the planet's movement since the last frame.
                _worldPosition = (DVector3)CurrentPlanet.Body.Position + _localPosition;
            }

            // Update movement state FIRST (before physics that depends on it)
            UpdateMovementState(gravityPlanet, nearbyShips);

            // Now apply physics based on updated state
            switch (MovementState)
            {
                case EVAMovementState.Freefall:
                    UpdateFreefallPhysics(dt);
                    break;
                case EVAMovementState.MagBoots:
                    UpdateMagBootsPhysics(dt);
                    break;
                case EVAMovementState.PlanetSurface:
                    UpdatePlanetSurfacePhysics(dt, gravityPlanet);
                    break;
            }

            // Position is integrated after the state's velocity update, so this frame's input and
            // gravity already apply.
            IntegratePosition(dt);
            IntegrateOrientation(dt);

            // Ship-surface collision
            if (nearbyShips != null)
                ResolveShipCollisions(nearbyShips);

            // Clamping runs last so neither integration nor ship push-out can leave the character
            // below the surface.
            if (CurrentPlanet != null && MovementState == EVAMovementState.PlanetSurface)
            {
                ClampToSurface();
            }
        }
        /// <summary>
        /// Push the player out of any ship surface they have walked into.
        /// </summary>
        private void ResolveShipCollisions(IEnumerable<Ship> ships)
        {
            // Ships are handled in enumeration order, each with up to four query-and-push passes;
            // a pass that finds no collision ends that ship's loop.
            float playerRadius = Radius;

            foreach (Ship ship in ships)
            {
                // Up to 4 passes so sliding along edges / corners is smooth.
                for (int pass = 0; pass < 4; pass++)
                {
                    // Re-queried each pass because pushing out of one face can move the sphere
                    // into another.
                    var result = ship.CheckSphereCollision(_worldPosition, playerRadius);
                    if (!result.HasValue || !result.Value.HasCollision)
                        break;

                    var col = result.Value;

                    // Push out by penetration + a small buffer so we settle cleanly.
                    float pushOut = col.PenetrationDepth + playerRadius * 0.01f;
                    // The extra 1% of the radius is 0.000000025 units for the default radius.
                    _worldPosition += (DVector3)(col.SurfaceNormal * pushOut);

                    // Cancel velocity component that is going into the surface.
                    float normalVel = Vector3.Dot(LinearVelocity, -col.SurfaceNormal);
                    if (normalVel > 0f)
                        LinearVelocity += col.SurfaceNormal * normalVel;
                }
            }
        }
        #endregion

        #region Movement State
        /// <summary>
        /// Attached mag boots take precedence over everything; otherwise Shift near a ship
        /// attaches, and otherwise the planet decides between surface and freefall.
        /// </summary>
        private void UpdateMovementState(MeshPlanet gravityPlanet, IEnumerable<Ship> nearbyShips)
        {
            // Check for mag boots activation
            bool shiftHeld = InputManager.IsKeyDown(Keys.LeftShift) || InputManager.IsKeyDown(Keys.RightShift);
            bool jumpPressed = InputManager.IsKeyPressed(Keys.Space);

            // When in MagBoots mode, don't check for attachment! Only allow detaching.
            if (MovementState == EVAMovementState.MagBoots)
            {
                // Exiting mag boots - requires Jump
                if (jumpPressed)
                {
                    // The normal is copied before DetachFromShip zeroes it; it gives the push-off
                    // of 0.00005 units per second along the surface.
                    Vector3 surfaceNormal = AttachedSurfaceNormal;
                    DetachFromShip();

                    if (gravityPlanet != null)
                    {
                        MovementState = EVAMovementState.PlanetSurface;
                    }
                    else
                    {
                        MovementState = EVAMovementState.Freefall;
                    }
                    // Push off surface
                    LinearVelocity += surfaceNormal * 0.0001f * 0.5f;
                }
                // Otherwise STAY in MagBoots mode
                return; // Don't process other state changes
            }

            // NOT in mag boots mode - check if we should attach to a ship
            if (shiftHeld)
            {
                // Attaching zeroes velocity so the character does not keep drifting off the hull.
                if (nearbyShips != null && TryAttachToShip(nearbyShips))
                {
                    MovementState = EVAMovementState.MagBoots;
                    LinearVelocity = Vector3.Zero;
                    return;
                }
            }

            // No mag boots - check planet
            if (gravityPlanet != null)
            {
                // Altitude is measured from the world position, which is at the character's feet.
                float altitude = gravityPlanet.GetAltitude(_worldPosition.ToVector3());

                // Entry needs altitude below 0.6 of Height (0.000003 units), but once on the
                // surface the state stays there while a gravity planet is supplied, even while
                // jetpacking upward; only losing the planet returns to freefall.
                if (altitude < Height * 0.6f || MovementState == EVAMovementState.PlanetSurface)
                {
                    MovementState = EVAMovementState.PlanetSurface;
                }
                else
                {
                    MovementState = EVAMovementState.Freefall;
                }
            }
            else
            {
                MovementState = EVAMovementState.Freefall;
            }
        }
        #endregion

        #region Physics Updates
        /// <summary>
        /// Thrust is in the character's own frame on all three axes; only Q/E roll is applied to
        /// rotation here.
        /// </summary>
        private void UpdateFreefallPhysics(float dt)
        {
            Vector3 thrustInput = Vector3.Zero;

            if (InputManager.IsKeyDown(Keys.W)) thrustInput -= Forward;
            if (InputManager.IsKeyDown(Keys.S)) thrustInput += Forward;
            if (InputManager.IsKeyDown(Keys.D)) thrustInput -= Right;
            if (InputManager.IsKeyDown(Keys.A)) thrustInput += Right;
            if (InputManager.IsKeyDown(Keys.Space)) thrustInput += Up;
            if (InputManager.IsKeyDown(Keys.LeftControl)) thrustInput -= Up;

            // Any key combination passes the 0.01 threshold and is made unit length, so diagonals
            // are no faster; opposing keys cancel to zero and count as no thrust.
            if (thrustInput.LengthSquared() > 0.01f)
            {
                thrustInput = Vector3.Normalize(thrustInput);
            }

            IsJetpacking = thrustInput.LengthSquared() > 0.01f && JetpackEnabled;

            if (IsJetpacking)
            {
                LinearVelocity += thrustInput * JetpackThrust * dt;
            }

            // At dt = 1/60 the factor is exp(-2/60), about 0.967, so roughly 3% of speed is lost
            // per frame.
            float dampingFactor = MathF.Exp(-LinearDamping * dt);
            LinearVelocity *= dampingFactor;

            Vector3 rotationInput = Vector3.Zero;
            if (InputManager.IsKeyDown(Keys.Q)) rotationInput.Z += 1;
            if (InputManager.IsKeyDown(Keys.E)) rotationInput.Z -= 1;

            if (rotationInput.LengthSquared() > 0.01f)
            {
                AngularVelocity += rotationInput * AngularThrust * dt;
            }

            // With AngularDamping 4 and dt = 1/60 this is about 0.935 per frame.
            float angularDampingFactor = MathF.Exp(-AngularDamping * dt);
            AngularVelocity *= angularDampingFactor;

            // Apply gravity if near planet
            if (CurrentPlanet != null)
            {
                // Gravity is added after damping, so it is not reduced in the same step.
                Vector3 gravity = CurrentPlanet.GetGravity(_worldPosition.ToVector3());
                LinearVelocity += gravity * dt;
            }
        }
        /// <summary>
        /// Movement is restricted to the plane of the attached face normal, with no gravity or
        /// jetpack, and velocity eases toward a fixed walk or run speed.
        /// </summary>
        private void UpdateMagBootsPhysics(float dt)
        {
            if (AttachedShip == null)
                return;

            // Get movement input (only forward/backward and left/right on surface)
            float forwardThrust = 0f;
            // D moves along +rightOnSurface and W along -forwardOnSurface, matching the freefall W
            // direction.
            float rightThrust = 0f;

            if (InputManager.IsKeyDown(Keys.W)) forwardThrust -= 1f;
            if (InputManager.IsKeyDown(Keys.S)) forwardThrust += 1f;
            if (InputManager.IsKeyDown(Keys.D)) rightThrust += 1f;
            if (InputManager.IsKeyDown(Keys.A)) rightThrust -= 1f;

            // Apply walk or run speed based on Shift
            bool running = InputManager.IsKeyDown(Keys.LeftShift) || InputManager.IsKeyDown(Keys.RightShift);
            // Shift, which is also what attaches the boots, doubles here as the run key.
            float speed = running ? MagBootsRunSpeed : MagBootsWalkSpeed;

            // PROPER SURFACE ALIGNMENT:
            // Calculate movement direction relative to surface normal
            Vector3 surfaceNormal = AttachedSurfaceNormal;

            // Get forward direction projected onto surface plane
            Vector3 forwardOnSurface = Forward;

            // Subtract any component along surface normal to keep movement on surface
            forwardOnSurface -= Vector3.Dot(forwardOnSurface, surfaceNormal) * surfaceNormal;

            // Projection of Forward onto the surface plane; if Forward is nearly parallel to the
            // normal it vanishes, and the cross product with world X supplies a surface direction
            // instead.
            if (forwardOnSurface.LengthSquared() > 0.0001f)
            {
                forwardOnSurface = Vector3.Normalize(forwardOnSurface);
            }
            else
            {
                // Fallback if forward is perpendicular to surface
                forwardOnSurface = Vector3.Cross(surfaceNormal, Vector3.Right);
            }

            // Calculate right direction perpendicular to both normal and forward
            Vector3 rightOnSurface = Vector3.Cross(surfaceNormal, forwardOnSurface);

            // Combine movement with surface-aligned directions
            Vector3 moveDirection = forwardOnSurface * forwardThrust + rightOnSurface * rightThrust;

            // Normalizing only multi-key input keeps diagonal speed equal to straight speed: W
            // plus D has length √2 before this.
            if (moveDirection.LengthSquared() > 0.01f)
            {
                moveDirection = Vector3.Normalize(moveDirection);
            }

            // Apply movement with constant speed (no jetpack, no gravity)
            Vector3 targetVelocity = moveDirection * speed;

            // Smooth acceleration/deceleration
            LinearVelocity = Vector3.Lerp(LinearVelocity, targetVelocity, dt * 10f);

            // Blending by dt * 10 closes about 17% of the gap to the target speed per frame at dt
            // = 1/60.
            IsJetpacking = false;

            // Reset angular velocity to prevent drift
            AngularVelocity = Vector3.Zero;
        }
        /// <summary>
        /// Velocity is split into a tangential part that eases toward a walk target and a radial
        /// part that accumulates gravity and jetpack thrust; the two are recombined at the end.
        /// </summary>
        private void UpdatePlanetSurfacePhysics(float dt, MeshPlanet planet)
        {
            if (planet == null) return;

            Vector3 surfaceNormal = SurfaceUp;

            // Walking input (W/A/S/D) - relative to SURFACE up direction
            float forwardThrust = 0f;
            float rightThrust = 0f;

            // Unlike freefall and mag boots, W here adds along +forwardOnSurface.
            if (InputManager.IsKeyDown(Keys.W)) forwardThrust += 1f;
            if (InputManager.IsKeyDown(Keys.S)) forwardThrust -= 1f;
            if (InputManager.IsKeyDown(Keys.D)) rightThrust += 1f;
            if (InputManager.IsKeyDown(Keys.A)) rightThrust -= 1f;

            // Jetpack vertical movement (Space/Ctrl) - along surface up
            float verticalThrust = 0f;
            // Upward thrust needs the jetpack enabled; Ctrl descent does not.
            if (InputManager.IsKeyDown(Keys.Space) && JetpackEnabled)
                verticalThrust += 1f;
            if (InputManager.IsKeyDown(Keys.LeftControl))
                verticalThrust -= 1f;

            // Space and Ctrl together cancel, leaving IsJetpacking false.
            IsJetpacking = verticalThrust > 0f;

            // Sprint multiplier
            bool sprinting = InputManager.IsKeyDown(Keys.LeftShift) || InputManager.IsKeyDown(Keys.RightShift);

            // Calculate movement directions PERPENDICULAR to surface normal
            Vector3 forwardOnSurface = Forward;
            forwardOnSurface -= Vector3.Dot(forwardOnSurface, surfaceNormal) * surfaceNormal;

            // Same projection and fallback as the mag-boot code, but against the radial up of the
            // planet.
            if (forwardOnSurface.LengthSquared() > 0.0001f)
            {
                forwardOnSurface = Vector3.Normalize(forwardOnSurface);
            }
            else
            {
                forwardOnSurface = Vector3.Cross(surfaceNormal, Vector3.Right);
            }

            Vector3 rightOnSurface = Vector3.Cross(surfaceNormal, forwardOnSurface);

            // Combine walking input
            Vector3 walkDirection = forwardOnSurface * forwardThrust + rightOnSurface * rightThrust;

            if (walkDirection.LengthSquared() > 0.01f)
            {
                walkDirection = Vector3.Normalize(walkDirection);
            }

            // Walking speed (world units/sec)
            float walkSpeed = IsJetpacking ? 0.0001f : (sprinting ? 0.00005f : 0.00003f);

            // Apply walking velocity (only along surface, no vertical component)
            Vector3 tangentialVelocity = LinearVelocity - Vector3.Dot(LinearVelocity, surfaceNormal) * surfaceNormal;
            // Removing the radial part first means walking input never changes altitude directly.
            Vector3 targetTangentialVelocity = walkDirection * walkSpeed;

            // While jetpacking the blend is 0.4 × 10 × dt, about 0.067 per frame at dt = 1/60, so
            // air control is slower than ground control.
            float smoothing = IsJetpacking ? 0.4f : 1.0f;
            tangentialVelocity = Vector3.Lerp(tangentialVelocity, targetTangentialVelocity, smoothing * dt * 10f);

            // Apply vertical velocity (ALONG surface normal)
            float verticalVelocity = Vector3.Dot(LinearVelocity, surfaceNormal);

            // Apply gravity (ALONG surface normal, directed toward planet center)
            Vector3 gravity = planet.GetGravity(_worldPosition.ToVector3());
            // Only gravity's radial component is kept; any tangential part of the planet's gravity
            // is dropped.
            float gravityStrength = Vector3.Dot(gravity, -surfaceNormal); // Project gravity onto surface normal
            verticalVelocity += gravityStrength * dt;

            // Apply jetpack vertical thrust (UP relative to surface)
            if (IsJetpacking)
            {
                // Jetpack climb and Ctrl descent each use half of JetpackThrust.
                verticalVelocity += JetpackThrust * dt * 0.5f;
            }

            // Fast descent with Ctrl
            if (verticalThrust < 0f)
            {
                verticalVelocity -= JetpackThrust * dt * 0.5f;
            }

            // Combine tangential and vertical components
            LinearVelocity = tangentialVelocity + surfaceNormal * verticalVelocity;

            // DYNAMIC ORIENTATION: Always align to curved surface!
            AlignToSurfaceSmooth(surfaceNormal, dt);

            // Zeroed so IntegrateOrientation does nothing in this state and orientation comes only
            // from surface alignment.
            AngularVelocity = Vector3.Zero;
        }
        #endregion

        #region Integration
        /// <summary>
        /// Plain Euler step; the local offset is refreshed so the next Update's rebuild from it
        /// keeps this movement.
        /// </summary>
        private void IntegratePosition(float dt)
        {
            Vector3 deltaPosition = LinearVelocity * dt;
            _worldPosition += (DVector3)deltaPosition;

            if (CurrentPlanet != null)
            {
                _localPosition = _worldPosition - (DVector3)CurrentPlanet.Body.Position;
            }
        }

        private void IntegrateOrientation(float dt)
        {
            // Rates under 0.01 rad/s in magnitude skip the update.
            if (AngularVelocity.LengthSquared() < 0.0001f)
                return;

            float pitch = AngularVelocity.X * dt;
            float yaw = AngularVelocity.Y * dt;
            float roll = AngularVelocity.Z * dt;

            Quaternion pitchQuat = Quaternion.CreateFromAxisAngle(Vector3.UnitX, pitch);
            Quaternion yawQuat = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yaw);
            Quaternion rollQuat = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, roll);

            // Multiplying on the right applies the rotations in the character's own frame;
            // renormalizing keeps rounding from accumulating.
            Orientation = Orientation * yawQuat * pitchQuat * rollQuat;
            Orientation = Quaternion.Normalize(Orientation);
        }
        /// <summary>
        /// Holds the feet at least half of Height (0.0000025 units) above the surface, below the
        /// 0.6 × Height used to enter the surface state.
        /// </summary>
        private void ClampToSurface()
        {
            if (CurrentPlanet == null) return;

            float altitude = CurrentPlanet.GetAltitude(_worldPosition.ToVector3());
            float minAltitude = Height * 0.5f;

            if (altitude < minAltitude)
            {
                Vector3 surfaceNormal = SurfaceUp;
                // E.g. altitude 0.000001 gives a correction of 0.0000015 along the radial up.
                float correction = minAltitude - altitude;

                // The local offset is moved first since it is what Update rebuilds the world
                // position from.
                _localPosition += (DVector3)(surfaceNormal * correction);
                _worldPosition = (DVector3)CurrentPlanet.Body.Position + _localPosition;

                // Only inward radial velocity is cancelled; outward and sideways motion remain.
                float verticalSpeed = Vector3.Dot(LinearVelocity, -surfaceNormal);
                if (verticalSpeed > 0)
                {
                    LinearVelocity += surfaceNormal * verticalSpeed;
                }
            }
        }
        #endregion

        #region Input
        /// <summary>
        /// Returns input on local axes (X right, Y up, Z forward); a vector is normalized only when
        /// longer than 1, e.g. W plus D gives (1,0,1)/√2.
        /// </summary>
        private Vector3 GetThrustInput()
        {
            Vector3 input = Vector3.Zero;

            if (InputManager.IsKeyDown(Keys.W)) input.Z += 1;
            if (InputManager.IsKeyDown(Keys.S)) input.Z -= 1;
            if (InputManager.IsKeyDown(Keys.D)) input.X += 1;
            if (InputManager.IsKeyDown(Keys.A)) input.X -= 1;
            if (InputManager.IsKeyDown(Keys.Space)) input.Y += 1;
            if (InputManager.IsKeyDown(Keys.LeftControl)) input.Y -= 1;

            if (input.LengthSquared() > 1.0f)
                input = Vector3.Normalize(input);

            return input;
        }

        /// <summary>
        /// Only roll input is produced; pitch and yaw come through the Apply methods.
        /// </summary>
        private Vector3 GetRotationInput()
        {
            Vector3 input = Vector3.Zero;

            if (InputManager.IsKeyDown(Keys.Q)) input.Z += 1;
            if (InputManager.IsKeyDown(Keys.E)) input.Z -= 1;

            return input;
        }
        #endregion

        #region Magnetic Boot System
        /// <summary>
        /// Returns true on the first solid block found; ships are tried in enumeration order.
        /// </summary>
        private bool TryAttachToShip(IEnumerable<Ship> ships)
        {
            foreach (var ship in ships)
            {
                // Sample at the player's feet, in the ship's local voxel space.
                DVector3 relativePos = _worldPosition - (DVector3)(Up * (Height * 0.5f)) - ship.WorldPosition;
                // Transposing a pure rotation matrix inverts it, moving the offset into the ship's
                // unrotated frame.
                Matrix invRotation = Matrix.Transpose(Matrix.CreateFromQuaternion(ship.Rotation));
                Vector3 localPos = Vector3.Transform(relativePos.ToVector3(), invRotation);
                // One voxel is 2e-05 world units, e.g. a local offset of 0.00005 becomes 2.5.
                localPos /= 2e-05f; // world units → voxel units

                // Floor rather than a cast keeps negative coordinates in the right cell: -0.5 maps
                // to -1, not 0.
                Point3 testBlock = new Point3(
                    (int)MathF.Floor(localPos.X),
                    (int)MathF.Floor(localPos.Y),
                    (int)MathF.Floor(localPos.Z));

                // Check blocks within two voxels in each direction.
                for (int dx = -2; dx <= 2; dx++)
                {
                    // This scans 125 cells in fixed order from the -2 corner, so the first solid
                    // block in loop order wins, not the nearest one.
                    for (int dy = -2; dy <= 2; dy++)
                    {
                        for (int dz = -2; dz <= 2; dz++)
                        {
                            Point3 checkBlock = new Point3(
                                testBlock.X + dx,
                                testBlock.Y + dy,
                                testBlock.Z + dz);

                            Block block = ship.GetBlockAt(checkBlock);

                            if (!block.IsAir)
                            {
                                BlockType type = BlockDatabase.GetBlockType(block.TypeId);

                                // Blocks with no type entry or a non-solid type are skipped.
                                if (type != null && type.IsSolid)
                                {
                                    AttachedShip = ship;
                                    AttachedBlockCoord = checkBlock;
                                    // The normal is fixed at attach time and used for all later
                                    // mag-boot movement until detach.
                                    AttachedSurfaceNormal = DetermineSurfaceNormal(localPos, checkBlock, ship);
                                    // Rotate player to align bottom with surface (prevents clipping)
                                    AlignToSurface(AttachedSurfaceNormal);
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Picks the block face whose axis dominates the offset from the block center to the feet,
        /// in voxel units; ties favour X, then Y. E.g. an offset of (0.2, 1.3, -0.4) picks the +Y
        /// face.
        /// </summary>
        private Vector3 DetermineSurfaceNormal(Vector3 localPos, Point3 blockCoord, Ship ship)
        {
            Vector3 blockCenter = new Vector3(
                blockCoord.X + 0.5f,
                blockCoord.Y + 0.5f,
                blockCoord.Z + 0.5f
            );

            Vector3 toPlayer = localPos - blockCenter;

            float absX = MathF.Abs(toPlayer.X);
            float absY = MathF.Abs(toPlayer.Y);
            float absZ = MathF.Abs(toPlayer.Z);

            Vector3 localNormal;

            if (absX >= absY && absX >= absZ)
            {
                localNormal = toPlayer.X > 0 ? Vector3.Right : Vector3.Left;
            }
            else if (absY >= absX && absY >= absZ)
            {
                localNormal = toPlayer.Y > 0 ? Vector3.Up : Vector3.Down;
            }
            else
            {
                // Vector3.Backward is +Z and Vector3.Forward is -Z here.
                localNormal = toPlayer.Z > 0 ? Vector3.Backward : Vector3.Forward;
            }

            // Convert to world space
            return Vector3.TransformNormal(localNormal, ship.WorldMatrix);
        }

        private void DetachFromShip()
        {
            // Only the ship and normal are cleared here; the movement state is set by the caller.
            AttachedShip = null;
            AttachedSurfaceNormal = Vector3.Zero;
        }

        /// <summary>
        /// Align player orientation to surface normal
        /// Makes feet touch the surface perfectly
        /// </summary>
        public void AlignToSurface(Vector3 surfaceNormal)
        {
            // Ensure surface normal is normalized
            Vector3 normal = Vector3.Normalize(surfaceNormal);

            // Calculate forward direction perpendicular to surface normal
            // Keep existing forward but remove vertical component
            Vector3 currentForward = Forward;
            // Removes the part of the current Forward along the normal, e.g. Forward (0, 0.6, 0.8)
            // with normal (0, 1, 0) gives (0, 0, 0.8) before normalizing.
            Vector3 newForward = currentForward - Vector3.Dot(currentForward, normal) * normal;

            // If forward becomes too small, pick arbitrary perpendicular direction
            if (newForward.LengthSquared() < 0.0001f)
            {
                // If the projection nearly vanishes, the cross product with world X supplies a
                // perpendicular; that also vanishes when the normal lies along X, so the cross
                // product with world -Z is the second fallback.
                newForward = Vector3.Cross(normal, Vector3.Right);
                if (newForward.LengthSquared() < 0.0001f)
                {
                    newForward = Vector3.Cross(normal, Vector3.Forward);
                }
            }
            // Normalized so the cross product below of two perpendicular unit vectors is itself
            // unit length.
            newForward = Vector3.Normalize(newForward);

            // Right = Up × Forward
            Vector3 newRight = Vector3.Cross(normal, newForward);

            // Build rotation matrix
            // Columns: [Right, Up, -Forward] (for left-handed coordinates)
            Matrix rotationMatrix = new Matrix(
                newRight.X, newRight.Y, newRight.Z, 0,
                normal.X, normal.Y, normal.Z, 0,
                -newForward.X, -newForward.Y, -newForward.Z, 0,
                0, 0, 0, 1
            );

            // Convert to quaternion
            Orientation = Quaternion.CreateFromRotationMatrix(rotationMatrix);
        }

        /// <summary>
        /// Smoothly align to surface (for curved planet surfaces)
        /// </summary>
        private void AlignToSurfaceSmooth(Vector3 surfaceNormal, float dt)
        {
            // Get current up vector from orientation
            Vector3 currentUp = Up;

            // Target up should align with surface normal
            Vector3 targetUp = Vector3.Normalize(surfaceNormal);

            // Check if already aligned (dot product near 1.0)
            float alignment = Vector3.Dot(currentUp, targetUp);

            // A dot product above 0.999 means the two directions differ by less than about 2.6
            // degrees.
            if (alignment > 0.999f)
            {
                // Already aligned, no need to rotate
                return;
            }

            // Smoothly rotate toward target alignment
            float rotationSpeed = 5.0f;
            // Used as a blend fraction, not an angle: 5 × dt is about 0.083 at 60 frames per
            // second.
            float angleStep = rotationSpeed * dt;

            Vector3 newUp = Vector3.Lerp(currentUp, targetUp, angleStep);
            // The blended up is renormalized before being passed on as the new surface normal.
            newUp = Vector3.Normalize(newUp);

            // Apply rotation to orientation
            AlignToSurface(newUp);
        }
        #endregion

        #region Directional Input
        public void ApplyYaw(float radians)
        {
            // Axes are taken from the current orientation and multiplied on the left, so each turn
            // is about the character's own axis expressed in world space.
            Quaternion yawRotation = Quaternion.CreateFromAxisAngle(Up, radians);
            Orientation = yawRotation * Orientation;
            Orientation = Quaternion.Normalize(Orientation);
        }

        public void ApplyPitch(float radians)
        {
            // Right is the negated local X, so positive radians turn about -X.
            Quaternion pitchRotation = Quaternion.CreateFromAxisAngle(Right, radians);
            Orientation = pitchRotation * Orientation;
            Orientation = Quaternion.Normalize(Orientation);
        }

        public void ApplyRoll(float radians)
        {
            Quaternion rollRotation = Quaternion.CreateFromAxisAngle(Forward, radians);
            Orientation = rollRotation * Orientation;
            Orientation = Quaternion.Normalize(Orientation);
        }
        #endregion

        #region Utility
        public void SetJetpackEnabled(bool enabled)
        {
            JetpackEnabled = enabled;
            // Clearing the flag at once keeps IsJetpacking from reporting thrust until the next
            // physics step.
            if (!enabled)
                IsJetpacking = false;
        }

        public void Teleport(Vector3 worldPosition, MeshPlanet planet = null)
        {
            // Set before SetGravityPlanet so binding a new planet computes the offset from the
            // destination.
            _worldPosition = (DVector3)worldPosition;

            SetGravityPlanet(planet);
            // Reassigned because unbinding a planet inside SetGravityPlanet rebuilds the world
            // position from the old offset.
            _worldPosition = (DVector3)worldPosition;
            // Recomputed explicitly because SetGravityPlanet does nothing when the planet is
            // already bound.
            if (planet != null)
                _localPosition = _worldPosition - (DVector3)planet.Body.Position;

            // Velocities are cleared so no motion carries over from before the teleport.
            LinearVelocity = Vector3.Zero;
            AngularVelocity = Vector3.Zero;

            if (planet != null)
            {
                AlignToSurface(SurfaceUp);
                MovementState = EVAMovementState.PlanetSurface;
            }
            else
            {
                MovementState = EVAMovementState.Freefall;
            }
        }
        #endregion

    }
}
