/*
 * Drives one AI ship through a state machine of Idle, Patrol, Pursue, Attack and Evade. Each
 * Update advances StateTime, lets EvaluateStateTransition pick a state from health and distance to
 * the target, and on a change lets TransitionTo reset the timer and seed that state's random
 * values before the matching Execute method runs. The Execute methods steer through RotateToward
 * and FlyToward and write thrust, braking and drive modes into the owning AIShip's ShipController.
 * The distance thresholds are set once in the constructor from the ship type, so the AIShip must
 * have its ShipType assigned before this controller is built.
 */
using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;
using StarmadeRemake.World;

namespace StarmadeRemake.AI
{
    public class AIController
    {
        /// <summary>
        /// The owner supplies the ship, controller, target, target velocity, health and combat
        /// range that this class reads every frame.
        /// </summary>
        private readonly AIShip _aiShip;
        /// <summary>
        /// Normalized random heading mixed into the flight path while evading. It is rerolled on
        /// entering Evade and again each time _evasionTimer runs out.
        /// </summary>
        private Vector3 _evasionDirection;
        private float _evasionTimer;

        public AIState CurrentState { get; private set; } = AIState.Idle;
        public AIState PreviousState { get; private set; } = AIState.Idle;
        /// <summary>
        /// Seconds since the last transition. ExecuteEvade reads it to decide when the ship has
        /// fled long enough.
        /// </summary>
        public float StateTime { get; private set; } = 0f;
        /// <summary>
        /// With no target, null leads to Idle instead of Patrol. ExecuteEvade and ExecutePatrol
        /// both overwrite it.
        /// </summary>
        public Vector3? PatrolTarget { get; set; }

        private readonly System.Random _random = new();

        /// <summary>
        /// All four ranges are in world units and are set in ConfigureRanges.
        /// EvaluateStateTransition tests them in the order evade, attack, pursue, disengage.
        /// </summary>
        private float _pursueRange;
        private float _attackRange;
        private float _evadeRange;
        private float _disengageRange;

        /// <summary>
        /// Below this distance UpdateDriveModes switches warp and boost off.
        /// </summary>
        private float _driveDisableRange;
        /// <summary>
        /// A HealthPercent below this fraction forces Evade, whatever the distance.
        /// </summary>
        private const float EvadeHealthThreshold = 0.3f;
        /// <summary>
        /// Countdown and sign for the strafe flip in ExecuteAttack, seeded by TransitionTo.
        /// </summary>
        private float _strafeTimer;
        private int _strafeDirection = 1;

        public AIController(AIShip aiShip)
        {
            _aiShip = aiShip;
            ConfigureRanges();
        }

        /// <summary>
        /// Fighter example: a firing distance of 800 m gives an attack range of 2800 m and a drive
        /// cutoff of 1760 m. These sit inside its pursuit range of 40 km and its disengage range of
        /// 120 km.
        /// </summary>
        private void ConfigureRanges()
        {
            // Firing distance per ship type; attack range and drive cutoff scale from it
            float firingDistance;
            switch (_aiShip.ShipType)
            {
                case AIShipType.Scout:
                    firingDistance = WorldConstants.MetersToWorld(500f);
                    break;
                case AIShipType.Fighter:
                    firingDistance = WorldConstants.MetersToWorld(800f);
                    break;
                case AIShipType.Gunship:
                    firingDistance = WorldConstants.MetersToWorld(1000f);
                    break;
                default:
                    firingDistance = WorldConstants.MetersToWorld(800f);
                    break;
            }

            // A type outside these three cases gets the 800 m firing distance from the first
            // switch, but nothing here sets its four ranges, so they stay at zero.
            switch (_aiShip.ShipType)
            {
                case AIShipType.Scout:
                    // Scout: fast picket, long detection
                    _pursueRange = WorldConstants.MetersToWorld(50000f);
                    _attackRange = firingDistance * 3.5f;
                    _evadeRange = WorldConstants.MetersToWorld(200f);
                    _disengageRange = WorldConstants.MetersToWorld(150000f);
                    break;

                case AIShipType.Fighter:
                    // Fighter: aggressive, closes to engage
                    _pursueRange = WorldConstants.MetersToWorld(40000f);
                    _attackRange = firingDistance * 3.5f;
                    _evadeRange = WorldConstants.MetersToWorld(300f);
                    _disengageRange = WorldConstants.MetersToWorld(120000f);
                    break;

                case AIShipType.Gunship:
                    // Gunship: heavier, widest pursuit
                    _pursueRange = WorldConstants.MetersToWorld(60000f);
                    _attackRange = firingDistance * 3.5f;
                    _evadeRange = WorldConstants.MetersToWorld(400f);
                    _disengageRange = WorldConstants.MetersToWorld(150000f);
                    break;
            }

            // Warp and boost are switched off inside this distance
            _driveDisableRange = firingDistance * 2.2f;
        }

        /// <summary>
        /// The transition is decided before acting, so a state change takes effect in the same
        /// frame, and the new state's Execute sees StateTime at zero.
        /// </summary>
        public void Update(float deltaTime)
        {
            StateTime += deltaTime;
            
            AIState newState = EvaluateStateTransition();
            if (newState != CurrentState)
            {
                TransitionTo(newState);
            }
            
            switch (CurrentState)
            {
                case AIState.Idle:
                    ExecuteIdle(deltaTime);
                    break;
                case AIState.Patrol:
                    ExecutePatrol(deltaTime);
                    break;
                case AIState.Pursue:
                    ExecutePursue(deltaTime);
                    break;
                case AIState.Attack:
                    ExecuteAttack(deltaTime);
                    break;
                case AIState.Evade:
                    ExecuteEvade(deltaTime);
                    break;
            }
        }

        /// <summary>
        /// Checks run in priority order, so Evade beats Attack and Attack beats Pursue. With a
        /// target that sits between pursuit and disengage range, the current state is returned
        /// unchanged, which gives hysteresis. A Fighter already pursuing keeps pursuing out to 120
        /// km, while one that was idle or patrolling at 50 km stays that way.
        /// </summary>
        private AIState EvaluateStateTransition()
        {
            Ship target = _aiShip.Target;
            // With no target, the distance becomes float.MaxValue, so every range test below fails
            // and only the disengage branch can match.
            float distanceToTarget = target != null ? Vector3.Distance(_aiShip.Ship.Position, target.Position) : float.MaxValue;

            // Low health is tested first, so a damaged ship flees even when it has no target.
            if (_aiShip.HealthPercent < EvadeHealthThreshold || (target != null && distanceToTarget < _evadeRange))
                return AIState.Evade;
            
            if (target != null && distanceToTarget < _attackRange)
                return AIState.Attack;
            
            if (target != null && distanceToTarget < _pursueRange)
                return AIState.Pursue;
            
            if (target == null || distanceToTarget > _disengageRange)
            {
                if (PatrolTarget != null)
                    return AIState.Patrol;
                return AIState.Idle;
            }

            return CurrentState;
        }

        /// <summary>
        /// Called by Update and ForceState. It resets StateTime and seeds the random values that
        /// the new state uses.
        /// </summary>
        private void TransitionTo(AIState newState)
        {
            PreviousState = CurrentState;
            CurrentState = newState;
            StateTime = 0f;
            
            if (newState == AIState.Evade)
            {
                // Each axis is uniform from -1 to 1 before normalizing, so the heading points in a
                // random direction.
                _evasionDirection = new Vector3(
                    (float)(_random.NextDouble() - 0.5) * 2f,
                    (float)(_random.NextDouble() - 0.5) * 2f,
                    (float)(_random.NextDouble() - 0.5) * 2f
                );
                _evasionDirection.Normalize();
                // The evasion heading is held for 1 to 3 seconds before ExecuteEvade rerolls it.
                _evasionTimer = 1f + (float)_random.NextDouble() * 2f;
            }
            else if (newState == AIState.Attack)
            {
                // The strafe sign is a coin flip, and its first flip comes after 2 to 5 seconds.
                _strafeDirection = _random.Next(2) == 0 ? 1 : -1;
                _strafeTimer = 2f + (float)_random.NextDouble() * 3f;
            }
        }

        /// <summary>
        /// While faster than 1 m/s, the ship loses 5 percent of its velocity on every call,
        /// whatever deltaTime is. It also turns slowly on a fixed yaw input.
        /// </summary>
        private void ExecuteIdle(float deltaTime)
        {
            ShipController controller = _aiShip.Controller;
            
            if (controller.Speed > WorldConstants.MetersToWorld(1f))
            {
                controller.Velocity *= 0.95f;
            }
            
            controller.ApplyRotation(new Vector3(0, 0.1f, 0), deltaTime);
        }

        /// <summary>
        /// Flies at half thrust. Once within 5 km of the waypoint, it picks a new one up to 25 km
        /// away on X and Z and up to 5 km on Y, measured from its current position, so the patrol
        /// wanders on without end.
        /// </summary>
        private void ExecutePatrol(float deltaTime)
        {
            if (PatrolTarget == null)
            {
                ExecuteIdle(deltaTime);
                return;
            }
            
            FlyToward(PatrolTarget.Value, deltaTime, thrustFactor: 0.5f);
            
            if (Vector3.Distance(_aiShip.Ship.Position, PatrolTarget.Value) < WorldConstants.MetersToWorld(5000f))
            {
                PatrolTarget = _aiShip.Ship.Position + new Vector3(
                    (float)(_random.NextDouble() - 0.5) * WorldConstants.MetersToWorld(50000f),
                    (float)(_random.NextDouble() - 0.5) * WorldConstants.MetersToWorld(10000f),
                    (float)(_random.NextDouble() - 0.5) * WorldConstants.MetersToWorld(50000f)
                );
            }
        }

        /// <summary>
        /// Runs between attack range and pursuit range and leads the target with
        /// CalculateInterceptPoint. If the ship faces away from the target or drifts away from it,
        /// it instead aims at the target's true position, brakes, and forces reverse thrust.
        /// </summary>
        private void ExecutePursue(float deltaTime)
        {
            Ship target = _aiShip.Target;
            if (target == null) return;
            
            ShipController controller = _aiShip.Controller;
            
            // Get direction to target for bank calculation
            Vector3 directionToTarget = target.Position - _aiShip.Ship.Position;
            float distance = directionToTarget.Length();
            Vector3 shipForward = controller.GetForward();
            Vector3 toTargetNormalized = distance > 0.001f ? directionToTarget / distance : Vector3.Zero;
            
            // Check if we've overshot (target is behind us)
            float dotForward = Vector3.Dot(shipForward, toTargetNormalized);
            // Relative velocity along the line to the target: a positive value means the gap is
            // shrinking, and a negative value means it is growing.
            float closingSpeed = Vector3.Dot(controller.Velocity - _aiShip.TargetVelocity, toTargetNormalized);
            // A dotForward below 0.1 means the target is about 84 degrees or more off the nose.
            // The second test catches a Fighter within 5600 m whose gap is growing faster than 500
            // m/s.
            bool needsSlowDown = dotForward < 0.1f || (distance < _attackRange * 2f && closingSpeed < -WorldConstants.MetersToWorld(500f));
            
            // Calculate intercept point
            Vector3 predictedPosition = CalculateInterceptPoint(target.Position, _aiShip.TargetVelocity);

            if (needsSlowDown)
            {
                // If we're too close or overshooting, just fly toward the actual target and slow down
                predictedPosition = target.Position;
            }

            // Thrust logic
            float thrustFactor = 1f;
            if (needsSlowDown)
            {
                thrustFactor = -1f; // Reverse thrust to slow down and turn around
            }
            else if (distance < _attackRange * 1.5f)
            {
                // Thrust eases off inside 1.5 times attack range. With a Fighter's 2800 m attack
                // range, a distance of 3500 m gives (3500 - 2800) / 1400 = 0.5, and at or below
                // 3080 m the factor floors at 0.2.
                thrustFactor = MathHelper.Clamp((distance - _attackRange) / (_attackRange * 0.5f), 0.2f, 1f);
                // Closing speed overrides the ramp: above 2000 m/s the ship reverses at 0.8, and
                // above 1000 m/s it coasts at 0.1.
                if (closingSpeed > WorldConstants.MetersToWorld(2000f))
                {
                    thrustFactor = -0.8f; // Harder braking when closing too fast
                }
                else if (closingSpeed > WorldConstants.MetersToWorld(1000f))
                {
                    thrustFactor = 0.1f; // Coast instead of full stop
                }
            }
            
            // Brake when overshooting or closing too fast
            if (needsSlowDown || closingSpeed > WorldConstants.MetersToWorld(1500f))
            {
                Vector3 currentVelocity = controller.Velocity;
                // The normalize is skipped when the ship is nearly stationary, because a zero
                // vector has no direction.
                if (currentVelocity.LengthSquared() > 1e-12f)
                {
                    currentVelocity.Normalize();
                    float brakeRate = needsSlowDown
                        ? controller.Velocity.Length() * 0.5f
                        : System.MathF.Min(closingSpeed * 0.4f, controller.Velocity.Length() * 0.25f);
                    controller.Velocity -= currentVelocity * brakeRate * deltaTime;
                }
            }
            
            // Drive modes are set before FlyToward applies the normal thrust.
            UpdateDriveModes(distance, closingSpeed, deltaTime);
            FlyToward(predictedPosition, deltaTime, thrustFactor: thrustFactor, forceReverse: needsSlowDown);
        }

        /// <summary>
        /// Holds the target at CombatRange, which is shorter than the attack range: a Fighter
        /// enters Attack below 2800 m but aims to sit at 800 m. Rotation always tracks the target's
        /// current position, not an intercept point.
        /// </summary>
        private void ExecuteAttack(float deltaTime)
        {
            Ship target = _aiShip.Target;
            if (target == null) return;
            
            ShipController controller = _aiShip.Controller;
            
            Vector3 toTarget = target.Position - _aiShip.Ship.Position;
            float distance = toTarget.Length();
            
            if (distance > 0.001f) {
                toTarget /= distance;
            }
            
            RotateToward(target.Position, deltaTime);
            
            float idealDistance = _aiShip.CombatRange;
            float distanceError = distance - idealDistance;
            
            float overshootThreshold = idealDistance * 2f;
            float closeThreshold = idealDistance * 0.75f;
            float comeToStopThreshold = -idealDistance * 0.8f;
            
            float closingSpeed = Vector3.Dot(controller.Velocity - _aiShip.TargetVelocity, toTarget);
            
            // Same slow-down test as in pursuit, except that the drifting-away case applies only
            // inside the ideal distance.
            bool needsSlowDown = Vector3.Dot(controller.GetForward(), toTarget) < 0.1f || 
                                (distance < idealDistance && closingSpeed < -WorldConstants.MetersToWorld(500f));
            
            // Fighter example with an ideal distance of 800 m: full thrust beyond 2400 m, 0.6
            // beyond 1400 m, and full reverse below 160 m. In between, closing faster than 1000
            // m/s gives -0.8, opening faster than 500 m/s gives 0.2, and otherwise thrust stays
            // zero and the ship coasts.
            float thrustNormalized = 0f;
            
            if (needsSlowDown)
            {
                thrustNormalized = -1f;
                Vector3 velocity = controller.Velocity;
                if (velocity.LengthSquared() > 1e-12f)
                {
                    velocity.Normalize();
                    // Removes half the current speed per second along the direction of travel.
                    controller.Velocity -= velocity * (controller.Velocity.Length() * 0.5f) * deltaTime;
                }
            }
            else if (distanceError > overshootThreshold)
            {
                thrustNormalized = 1f;
            }
            else if (distanceError > closeThreshold)
            {
                thrustNormalized = 0.6f;
            }
            else if (distanceError < comeToStopThreshold)
            {
                thrustNormalized = -1f;
            }
            else if (closingSpeed > WorldConstants.MetersToWorld(1000f))
            {
                thrustNormalized = -0.8f;
            }
            else if (closingSpeed < WorldConstants.MetersToWorld(-500f))
            {
                thrustNormalized = 0.2f;
            }
            
            // Whatever thrust was chosen, closing faster than 2000 m/s also bleeds off the smaller
            // of 0.4 times the closing speed and 0.3 times the speed, per second.
            if (closingSpeed > WorldConstants.MetersToWorld(2000f))
            {
                Vector3 currentVelocity = controller.Velocity;
                if (currentVelocity.LengthSquared() > 1e-12f)
                {
                    currentVelocity.Normalize();
                    float brakeRate = System.MathF.Min(closingSpeed * 0.4f, controller.Velocity.Length() * 0.3f);
                    controller.Velocity -= currentVelocity * brakeRate * deltaTime;
                }
            }

            // Strafe direction flips periodically; thrust stays on the forward axis
            // so the ship keeps facing the target.
            _strafeTimer -= deltaTime;
            if (_strafeTimer <= 0)
            {
                _strafeDirection *= -1;
                _strafeTimer = 1.5f + (float)_random.NextDouble() * 2f;
            }
            
            UpdateDriveModes(distance, closingSpeed, deltaTime);
            
            // Z is the thrust axis this class uses for both forward and reverse.
            controller.ApplyThrust(new Vector3(0, 0, thrustNormalized), deltaTime);
        }

        /// <summary>
        /// Update warp/boost drive modes with approach zoning.
        /// Warp: far beyond attack range and near the edge of pursuit range.
        /// Boost: outside most of the attack range while not closing too fast.
        /// Both are off inside the drive-disable range or when closing very fast.
        /// </summary>
        private void UpdateDriveModes(float distance, float closingSpeed, float deltaTime)
        {
            ShipController controller = _aiShip.Controller;
            
            // Emergency: too close or closing too fast → disable all drives
            bool emergencyStop = distance < _driveDisableRange || closingSpeed > WorldConstants.MetersToWorld(3000f);
            // Warp when far away
            bool shouldWarp = !emergencyStop && distance > _pursueRange * 0.8f && distance > _attackRange * 2f;
            // Boost for the approach toward attack range
            bool shouldBoost = !emergencyStop && distance > _attackRange * 0.9f && closingSpeed < WorldConstants.MetersToWorld(6000f);
            
            // SetWarp and SetBoost are called every frame, including with false, so leaving a zone
            // switches the drive off. Fighter example: both drives are off below 1760 m or when
            // closing faster than 3000 m/s. Warp needs more than 32 km and more than 5600 m. Boost
            // needs more than 2520 m and a closing speed under 6000 m/s.
            controller.SetWarp(shouldWarp, deltaTime);
            if (shouldWarp)
            {
                controller.ApplyWarpThrust(deltaTime);
                shouldBoost = false; // Boost disabled during warp approach
            }
            
            controller.SetBoost(shouldBoost, deltaTime);
            if (shouldBoost)
            {
                controller.ApplyBoostThrust(deltaTime);
            }
        }

        /// <summary>
        /// Flees along a heading that is 70 percent away from the target and 30 percent along the
        /// random evasion direction, at full forward thrust toward a waypoint 10 km out. Without a
        /// target, only the random heading is used.
        /// </summary>
        private void ExecuteEvade(float deltaTime)
        {
            Ship target = _aiShip.Target;
            ShipController controller = _aiShip.Controller;
            
            _evasionTimer -= deltaTime;
            if (_evasionTimer <= 0)
            {
                _evasionDirection = new Vector3(
                    (float)(_random.NextDouble() - 0.5) * 2f,
                    (float)(_random.NextDouble() - 0.5) * 2f,
                    (float)(_random.NextDouble() - 0.5) * 2f
                );
                _evasionDirection.Normalize();
                _evasionTimer = 1f + (float)_random.NextDouble() * 2f;
            }
            
            Vector3 evadeDir = _evasionDirection;
            if (target != null)
            {
                Vector3 awayFromTarget = _aiShip.Ship.Position - target.Position;
                if (awayFromTarget.LengthSquared() > 1e-12f)
                {
                    awayFromTarget.Normalize();
                    evadeDir = Vector3.Lerp(awayFromTarget, _evasionDirection, 0.3f);
                    evadeDir.Normalize();
                }
            }
            
            Vector3 evasionWaypoint = _aiShip.Ship.Position + evadeDir * WorldConstants.MetersToWorld(10000f);
            RotateToward(evasionWaypoint, deltaTime);
            controller.ApplyThrust(new Vector3(0, 0, 1f), deltaTime);
            
            // After 5 seconds with health above 40 percent, the ship stores its own position as
            // the patrol target. If EvaluateStateTransition later picks Patrol, ExecutePatrol is
            // then already within 5 km and rolls a fresh waypoint at once.
            if (StateTime > 5f && _aiShip.HealthPercent > 0.4f)
            {
                PatrolTarget = _aiShip.Ship.Position;
            }
        }

        /// <summary>
        /// Always rotates first, then picks thrust from how closely the nose points at the target.
        /// </summary>
        private void FlyToward(Vector3 targetPosition, float deltaTime, float thrustFactor = 1f, bool forceReverse = false)
        {
            RotateToward(targetPosition, deltaTime);
            
            if (forceReverse)
            {
                // Force reverse thrust regardless of angle (e.g. when we overshot)
                _aiShip.Controller.ApplyThrust(new Vector3(0, 0, -1f), deltaTime);
            }
            else
            {
                Vector3 directionToTarget = targetPosition - _aiShip.Ship.Position;
                if (directionToTarget.LengthSquared() > 1e-12f)
                {
                    directionToTarget.Normalize();
                    Vector3 shipForward = _aiShip.Controller.GetForward();
                    float dotForward = Vector3.Dot(shipForward, directionToTarget);
                    
                    // Handle negative thrust factors regardless of angular alignment
                    if (thrustFactor < 0)
                    {
                        _aiShip.Controller.ApplyThrust(new Vector3(0, 0, thrustFactor), deltaTime);
                    }

                    if (dotForward > 0.3f && thrustFactor > 0)
                    {
                        // Forward thrust ramps with alignment. A dot of 0.65 gives (0.65 - 0.3) /
                        // 0.7 = 0.5 times thrustFactor, and any dot from 0.3 to 0.51 floors at 0.3
                        // times.
                        float thrustNormalized = thrustFactor * MathHelper.Clamp((dotForward - 0.3f) / 0.7f, 0.3f, 1f);
                        _aiShip.Controller.ApplyThrust(new Vector3(0, 0, thrustNormalized), deltaTime);
                    }
                    else if (dotForward < -0.3f)
                    {
                        // For a positive factor this reverses at the factor's size, capped at 0.8:
                        // a factor of 1 gives -0.8, and a factor of 0.5 gives -0.5.
                        float reverseThrust = System.MathF.Max(-0.8f, thrustFactor * -1f);
                        _aiShip.Controller.ApplyThrust(new Vector3(0, 0, reverseThrust), deltaTime);
                    }
                    else
                    {
                        // Between the two cones, a positive factor gives a light -0.2 brake while
                        // the rotation catches up.
                        _aiShip.Controller.ApplyThrust(new Vector3(0, 0, thrustFactor < 0 ? thrustFactor : -0.2f), deltaTime);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the nose toward a point using the cross product of the forward and desired
        /// directions, scaled by a per-type rate and clamped on each axis.
        /// </summary>
        private void RotateToward(Vector3 targetPosition, float deltaTime)
        {
            ShipController controller = _aiShip.Controller;
            
            Vector3 directionToTarget = targetPosition - _aiShip.Ship.Position;
            if (directionToTarget.LengthSquared() < 1e-12f)
                return;
            
            directionToTarget.Normalize();
            
            Vector3 currentForward = controller.GetForward();
            Vector3 currentUp = controller.GetUp();
            Vector3 currentRight = controller.GetRight();

            Vector3 turnVector = Vector3.Cross(currentForward, directionToTarget);
            float shipPitchError = Vector3.Dot(turnVector, currentUp);
            // The cross product's parts along up and right give the turn about each axis toward the
            // target. Both are sines of the angle, so they stay within -1 to 1.
            float shipYawError = Vector3.Dot(turnVector, currentRight);
            
            // The rate is 7 for a Scout, 4 for a Gunship and 5 for every other type.
            float angularSpeed = 5f;
            
            switch (_aiShip.ShipType)
            {
                case AIShipType.Scout:
                    angularSpeed = 7f;
                    break;
                case AIShipType.Gunship:
                    angularSpeed = 4f;
                    break;
            }

            // Equals the length of the cross product, the sine of the angle off the nose, so it is
            // small both near the nose and near directly behind.
            float angleError = System.MathF.Sqrt(shipPitchError * shipPitchError + shipYawError * shipYawError);

            // Larger errors turn faster: above 0.1 the rate is 1.5 times, above 0.05 it is normal,
            // and otherwise it is half. Fighter example: an error of 0.2 gives a rate of 7.5, so a
            // yaw error of 0.2 asks for 1.5 and is clamped to 1.
            float rotationRate = angularSpeed;
            if (angleError > 0.1f)
            {
                rotationRate = angularSpeed * 1.5f;
            }
            else if (angleError > 0.05f)
            {
                rotationRate = angularSpeed;
            }
            else
            {
                rotationRate = angularSpeed * 0.5f;
            }

            // The rotation vector is (pitch, yaw, roll) as ApplyRotation takes it, so shipYawError
            // turns about the right axis and shipPitchError about up. Roll is never commanded.
            Vector3 rotation = new Vector3(
                MathHelper.Clamp(shipYawError * rotationRate, -1f, 1f),
                MathHelper.Clamp(shipPitchError * rotationRate, -1f, 1f),
                0
            );
            
            // Below 0.001 no rotation is applied, so an aligned ship's rotation is left untouched.
            if (angleError > 0.001f)
            {
                controller.ApplyRotation(rotation, deltaTime);
            }
        }

        /// <summary>
        /// Leads the target by its velocity times the flight time of a 7000 m/s projectile, capped
        /// at 30 s. At 35 km the flight time is 5 s, so a target moving at 200 m/s is led by 1000
        /// m; the cap applies beyond 210 km.
        /// </summary>
        private Vector3 CalculateInterceptPoint(Vector3 targetPosition, Vector3 targetVelocity)
        {
            float distance = Vector3.Distance(_aiShip.Ship.Position, targetPosition);
            
            // Velocity-aware interception — ships aim at where the target will BE,
            // not where it currently is.
            float avgProjectileSpeed = WorldConstants.MetersToWorld(7000f);

            float timeToIntercept = distance / avgProjectileSpeed;
            timeToIntercept = System.MathF.Min(timeToIntercept, 30f);
            
            return targetPosition + targetVelocity * timeToIntercept;
        }

        /// <summary>
        /// The forced state lasts only while EvaluateStateTransition keeps returning it, so the
        /// next Update may switch straight back. The random setup still runs as in a normal
        /// transition.
        /// </summary>
        public void ForceState(AIState state)
        {
            TransitionTo(state);
        }
    }
}
