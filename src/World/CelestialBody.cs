using System;
using Microsoft.Xna.Framework;
using StarmadeRemake.Core;

namespace StarmadeRemake.World
{
    public readonly struct CelestialBodyState
    {
        public CelestialBodyState(Vector3 position, float orbitalAngle, float rotationAngle)
        {
            Position = position;
            OrbitalAngle = orbitalAngle;
            RotationAngle = rotationAngle;
        }

        public Vector3 Position { get; }
        public float OrbitalAngle { get; }
        public float RotationAngle { get; }
    }

    public class CelestialBody
    {
        private float _radius;

        // Position as DVector3 for universe positioning
        public DVector3 WorldPosition { get; set; } = DVector3.Zero;

        // Position converted to Vector3 (for rendering relative to nearby objects)
        public Vector3 Position
        {
            get => WorldPosition.ToVector3();
            set => WorldPosition = new DVector3(value);
        }

        public string Id { get; set; } = "";
        public string Name { get; set; } = "Unknown";
        public CelestialBodyType BodyType { get; set; }
        public float Radius
        {
            get => _radius;
            set
            {
                _radius = value;
            }
        }

        public double Mass { get; set; }
        public Color PrimaryColor { get; set; } = Color.Gray;
        public Color SecondaryColor { get; set; } = Color.DarkGray;
        public Color GlowColor { get; set; } = Color.Transparent;
        public float GlowIntensity { get; set; } = 0f;  // 0-1 for visualization
        public CelestialBody? Parent { get; set; }  // Reference to parent body (for orbiting)
        public float OrbitalRadius { get; set; } = 0f;
        public float OrbitalPeriod { get; set; } = 0f;
        public float OrbitalAngle { get; set; } = 0f;
        public float OrbitalInclination { get; set; } = 0f;
        /// <summary>
        /// One full turn takes 86400 units of deltaTime × timeScale.
        /// </summary>
        public float RotationPeriod { get; set; } = 86400f;
        public float RotationAngle { get; set; } = 0f;
        public float AxialTilt { get; set; } = 0f;

        // Ring properties (for Saturn-like planets)
        public bool HasRings { get; set; } = false;
        public float RingInnerRadius { get; set; } = 0f;
        public float RingOuterRadius { get; set; } = 0f;
        public Color RingColor { get; set; } = new Color(200, 180, 150, 100);

        // Light properties (for star-like objects)
        public bool EmitsLight { get; set; } = false;
        public float LightIntensity { get; set; } = 1f;

        // Landing properties
        public bool CanLand { get; set; } = false;
        public VoxelPlanet? VoxelPlanet { get; set; }  // Reference to voxel planet data
        public MeshPlanet? MeshPlanet { get; set; }    // Reference to mesh planet data

        // Resource content (for asteroids)
        public ResourceType? ResourceContent { get; set; }
        public int ResourceAmount { get; set; } = 0;
        /// <summary>
        /// Only a body with a resource type can be depleted; with a null type this stays false
        /// whatever the amount.
        /// </summary>
        public bool IsDepleted => ResourceContent != null && ResourceAmount <= 0;

        // Description
        public string Description { get; set; } = "";

        // Update orbital position and self-rotation
        public virtual void Update(float deltaTime, float timeScale = 1.0f)
        {
            // Reads the parent's position at call time, so if the parent was already updated this
            // frame the child orbits its new position.
            Vector3 parentPos = Parent?.Position ?? Vector3.Zero;
            var nextState = CalculateNextState(deltaTime, timeScale, parentPos);
            ApplyState(nextState);
        }

        /// <summary>
        /// Reads fields but writes none, so a caller can work out every body's next state before
        /// applying any. Without a parent or with OrbitalPeriod &lt;= 0 the position is kept as is,
        /// and with RotationPeriod &lt;= 0 there is no spin.
        /// </summary>
        public CelestialBodyState CalculateNextState(float deltaTime, float timeScale, Vector3 parentPosition)
        {
            float nextOrbitalAngle = OrbitalAngle;
            float nextRotationAngle = RotationAngle;
            Vector3 nextPosition = Position;

            // Update orbital position
            if (Parent != null && OrbitalPeriod > 0)
            {
                // One step adds 2π/OrbitalPeriod × deltaTime × timeScale radians, so OrbitalPeriod
                // is in the same time unit as deltaTime; period 100, deltaTime 0.5, timeScale 2
                // gives 0.0628 rad.
                nextOrbitalAngle += 2 * MathF.PI / OrbitalPeriod * deltaTime * timeScale;
                // The remainder keeps the sign of its left side, so a negative step leaves the
                // angle in (-2π, 0] rather than wrapping it to positive.
                nextOrbitalAngle %= 2 * MathF.PI;

                // Apply orbital inclination
                float x = OrbitalRadius * MathF.Cos(nextOrbitalAngle);
                float z = OrbitalRadius * MathF.Sin(nextOrbitalAngle);
                float y = OrbitalRadius * MathF.Sin(OrbitalInclination) * MathF.Sin(nextOrbitalAngle);

                // Position relative to parent
                nextPosition = parentPosition + new Vector3(x, y, z);
            }

            // Update self-rotation
            if (RotationPeriod > 0)
            {
                nextRotationAngle += 2 * MathF.PI / RotationPeriod * deltaTime * timeScale;
                nextRotationAngle %= 2 * MathF.PI;
            }

            return new CelestialBodyState(nextPosition, nextOrbitalAngle, nextRotationAngle);
        }

        public void ApplyState(CelestialBodyState state)
        {
            // Goes through Position only when the body moved, so a body that did not move keeps
            // its double-precision WorldPosition.
            if (state.Position != Position)
                Position = state.Position;
            OrbitalAngle = state.OrbitalAngle;
            RotationAngle = state.RotationAngle;
        }

        // Get the transformation matrix for rendering
        public Matrix GetWorldMatrix()
        {
            // Create rotation matrix (Y axis with axial tilt)
            Matrix rotation = Matrix.CreateRotationY(RotationAngle) * Matrix.CreateRotationX(AxialTilt);

            // Scale and translate
            return rotation * Matrix.CreateScale(Radius) * Matrix.CreateTranslation(Position);
        }

        // Get distance from a point to the body's surface
        public float GetDistanceToSurface(Vector3 point)
        {
            // Negative when the point lies inside the radius.
            return Vector3.Distance(point, Position) - Radius;
        }

        // Get distance from a point to the body's center
        public float GetDistanceToCenter(Vector3 point)
        {
            return Vector3.Distance(point, Position);
        }
    }
}
