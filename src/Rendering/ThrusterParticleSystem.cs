/*
 * Renders a thruster exhaust as camera-facing, additively blended particles. The constructor
 * builds a radial glow texture, and LoadContent must run next: it loads the shader and allocates a
 * vertex buffer and a fixed quad index buffer sized for _maxParticles. Each frame, SetShipSpeed
 * feeds the ship speed into SpawnThrusterBurst, which appends a cone of particles. Update ages,
 * moves and removes particles in the shared list, and Draw copies each particle into four vertices
 * before drawing them with the custom effect. Particle positions are floats relative to the camera
 * position given at spawn time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using StarmadeRemake.Core;
using StarmadeRemake.World;

namespace StarmadeRemake.Rendering
{
    /// <summary>
    /// System for rendering spaceship thruster particles.
    /// Spawns particles when the player is accelerating.
    /// </summary>
    public class ThrusterParticleSystem : IDisposable
    {
        /// <summary>
        /// CPU-side state for one particle; Life counts down to zero and MaxLife keeps the starting
        /// value.
        /// </summary>
        private struct Particle
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public float Life;
            public float MaxLife;
            public float Size;
            public Color Color;
        }
        
        /// <summary>
        /// GPU vertex layout: each of a particle's four vertices carries all its data and differs
        /// only in Corner.
        /// </summary>
        private struct ParticleVertex
        {
            public Vector3 Position;
            public Vector3 Velocity;
            public float Life;
            public float MaxLife;
            public float Size;
            public Color Color;
            public Vector2 Corner;
            
            /// <summary>
            /// Byte offsets follow the field sizes: Vector3 12, float 4, packed Color 4, so the
            /// stride is 48 bytes.
            /// </summary>
            public static readonly VertexDeclaration VertexDeclaration = new VertexDeclaration(
                new VertexElement(0, VertexElementFormat.Vector3, VertexElementUsage.Position, 0),
                new VertexElement(12, VertexElementFormat.Vector3, VertexElementUsage.TextureCoordinate, 0),
                new VertexElement(24, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 1),
                new VertexElement(28, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 2),
                new VertexElement(32, VertexElementFormat.Single, VertexElementUsage.TextureCoordinate, 3),
                new VertexElement(36, VertexElementFormat.Color, VertexElementUsage.Color, 0),
                new VertexElement(40, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate, 4)
            );
        }
        
        private readonly GraphicsDevice _device;
        private readonly List<Particle> _particles = new List<Particle>();
        private readonly Random _random = new Random();
        
        private Texture2D _texture;
        private Effect _particleEffect;
        private DynamicVertexBuffer _dynamicVertexBuffer;
        private IndexBuffer _indexBuffer;
        
        /// <summary>
        /// Caps the particle list and sizes both GPU buffers: 4 vertices and 6 indices per
        /// particle.
        /// </summary>
        private int _maxParticles = 10000;
        /// <summary>
        /// Ship speed in meters per second, set by SetShipSpeed; it scales particle count,
        /// lifetime, size and exhaust speed.
        /// </summary>
        private float _shipSpeedMs = 0f;
        
        /// <summary>
        /// Only the texture is created here; the effect and buffers stay null until LoadContent
        /// runs, and Draw checks for that.
        /// </summary>
        public ThrusterParticleSystem(GraphicsDevice device)
        {
            _device = device;
            _texture = CreateThrustTexture(device, 128);
        }
        
        public void LoadContent(ContentManager content)
        {
            // If the shader fails to load, _particleEffect stays null and Draw returns without
            // drawing anything.
            try
            {
                _particleEffect = content.Load<Effect>("Effects/ParticleShader");
            }
            catch (Exception)
            {
            }
            
            _dynamicVertexBuffer = new DynamicVertexBuffer(
                _device,
                ParticleVertex.VertexDeclaration,
                _maxParticles * 4,
                BufferUsage.WriteOnly
            );
            
            // Every quad's indices are filled in once here; Draw then only rewrites vertex data.
            short[] indices = new short[_maxParticles * 6];
            for (int i = 0; i < _maxParticles; i++)
            {
                int vertexOffset = i * 4;
                int indexOffset = i * 6;
                
                // Corners are ordered (-1,-1), (1,-1), (-1,1), (1,1), so triangles 0-1-2 and 2-1-3
                // cover the whole quad.
                indices[indexOffset + 0] = (short)(vertexOffset + 0);
                indices[indexOffset + 1] = (short)(vertexOffset + 1);
                indices[indexOffset + 2] = (short)(vertexOffset + 2);
                indices[indexOffset + 3] = (short)(vertexOffset + 2);
                indices[indexOffset + 4] = (short)(vertexOffset + 1);
                indices[indexOffset + 5] = (short)(vertexOffset + 3);
            }
            
            _indexBuffer = new IndexBuffer(_device, IndexElementSize.SixteenBits, indices.Length, BufferUsage.WriteOnly);
            _indexBuffer.SetData(indices);
        }
        
        public void SetShipSpeed(float speedWorldUnits)
        {
            // Stored in meters per second because the spawn formulas below use metric constants.
            _shipSpeedMs = WorldConstants.WorldToMeters(speedWorldUnits);
        }
        
        /// <summary>
        /// Spawns a burst of particles for continuous thrust effect.
        /// </summary>
        public void SpawnThrusterBurst(DVector3 worldPos, Vector3 thrustDir, float strength, DVector3 cameraWorldPos)
        {
            // A direction with almost no length cannot be normalized, so the fallback is
            // Vector3.Backward.
            thrustDir = thrustDir.LengthSquared() > 0.0001f ? Vector3.Normalize(thrustDir) : Vector3.Backward;
            
            // Example: speed 0 clamps to 0.5, and 20000 m/s gives 2; with strength 1 that yields
            // 10 or 40 particles.
            float speedFactor = MathHelper.Clamp(_shipSpeedMs / 10000f, 0.5f, 3f);
            int particleCount = (int)(20 * speedFactor * MathHelper.Clamp(strength, 0.3f, 2f));
            
            // Exhaust speed is 50 m/s plus 5% of ship speed; at 20000 m/s that is 1050 m/s before
            // conversion to world units.
            float exhaustSpeed = WorldConstants.MetersToWorld(50f + _shipSpeedMs * 0.05f);
            
            // The cross product with Up is zero when the thrust is vertical, so Right is used
            // instead to build the basis.
            Vector3 right = Vector3.Cross(thrustDir, Vector3.Up);
            if (right.LengthSquared() < 0.001f)
                right = Vector3.Cross(thrustDir, Vector3.Right);
            right.Normalize();
            
            // right, up and thrustDir form an orthonormal frame used to spread particles around
            // the axis.
            Vector3 up = Vector3.Normalize(Vector3.Cross(right, thrustDir));
            
            // The double-precision world position becomes a float offset from the camera.
            Vector3 relativePos = worldPos.ToRelativeVector3(cameraWorldPos);
            
            float maxAngleRad = MathHelper.ToRadians(15f);
            float sizeVariation = 0.05f;
            
            for (int i = 0; i < particleCount; i++)
            {
                // Lifetime is 0.15 to 0.4 seconds, stretched by up to 60% at the top speed factor
                // of 3.
                float life = 0.15f + (float)_random.NextDouble() * 0.25f;
                life *= 1f + speedFactor * 0.2f;
                
                float baseSize = WorldConstants.MetersToWorld(sizeVariation + (float)_random.NextDouble() * 0.15f);
                float size = baseSize * (1f + speedFactor * 0.2f);
                
                // The tangent of an angle up to 15 degrees gives a spread of up to about 0.27.
                float angleFromAxis = (float)Math.Tan((float)(_random.NextDouble() * maxAngleRad));
                float angleAroundAxis = (float)(_random.NextDouble() * MathHelper.TwoPi);
                
                // The square root of a uniform sample pushes more particles toward the edge of the
                // disc, which keeps their density even across it.
                float distanceFactor = (float)Math.Sqrt(_random.NextDouble());
                angleFromAxis *= distanceFactor;
                
                Vector3 randomPerp = (float)Math.Cos(angleAroundAxis) * right + (float)Math.Sin(angleAroundAxis) * up;
                
                float startDistance = 0.1f;
                Vector3 particlePos = relativePos + thrustDir * WorldConstants.MetersToWorld(startDistance);
                // Particles start 0.1 m out along the thrust and are spread sideways by at most
                // about 0.013 m.
                particlePos += randomPerp * WorldConstants.MetersToWorld(angleFromAxis * 0.05f);
                
                float lengthRandom = 0.8f + (float)_random.NextDouble() * 0.4f;
                float lengthForward = exhaustSpeed * lengthRandom;
                // Sideways velocity grows with the particle's spread, so outer particles fan out
                // more.
                float lengthBackward = exhaustSpeed * angleFromAxis * 0.3f;
                
                Vector3 velocity = thrustDir * lengthForward + randomPerp * lengthBackward;
                
                // Alpha is 0.9 to 1.1 times strength. Color times a float scales all four
                // channels, so the color stays white and only its brightness and alpha change; the
                // hue comes from the texture.
                float alpha = (0.9f + (float)_random.NextDouble() * 0.2f) * strength;
                float intensityFactor = MathHelper.Clamp(strength, 0.5f, 1.5f);
                Color color = new Color(1f, 1f, 1f, 1f) * alpha * intensityFactor;
                
                _particles.Add(new Particle
                {
                    Position = particlePos,
                    Velocity = velocity,
                    Life = life,
                    MaxLife = life,
                    Size = size,
                    Color = color
                });
            }
            
            // The oldest particles sit at the front of the list and are dropped first. This keeps
            // Draw's vertex count within the buffer's _maxParticles * 4.
            if (_particles.Count > _maxParticles)
                _particles.RemoveRange(0, _particles.Count - _maxParticles);
        }
        
        public void Update(float dt, DVector3 cameraWorldPos)
        {
            // Walking backwards lets RemoveAt run without skipping the next element.
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                // Particle is a struct, so this is a copy; the write back at the end of the loop
                // is what keeps the changes.
                var particle = _particles[i];
                particle.Life -= dt;
                
                if (particle.Life <= 0)
                {
                    _particles.RemoveAt(i);
                    continue;
                }
                
                // Damping is applied once per call and not scaled by dt, while position and size
                // growth are.
                particle.Velocity *= 0.92f;
                particle.Position += particle.Velocity * dt;
                // Size grows by 10% of dt each call, for example 0.16% at dt = 1/60.
                particle.Size *= (1f + dt * 0.1f);
                
                _particles[i] = particle;
            }
        }
        
        public void Draw(Camera3D camera)
        {
            if (_particles.Count == 0 || _particleEffect == null)
                return;
            
            // The array holds four vertices per particle; the spawn cap keeps it within the
            // dynamic buffer.
            ParticleVertex[] vertices = new ParticleVertex[_particles.Count * 4];
            int vertexIndex = 0;
            
            Vector2[] corners = new Vector2[]
            {
                new Vector2(-1, -1),
                new Vector2(1, -1),
                new Vector2(-1, 1),
                new Vector2(1, 1)
            };
            
            foreach (var particle in _particles)
            {
                for (int c = 0; c < 4; c++)
                {
                    vertices[vertexIndex++] = new ParticleVertex
                    {
                        Position = particle.Position,
                        Velocity = particle.Velocity,
                        Life = particle.Life,
                        MaxLife = particle.MaxLife,
                        Size = particle.Size,
                        Color = particle.Color,
                        Corner = corners[c]
                    };
                }
            }
            
            // Discard lets the driver hand out fresh storage so a buffer still in use is not
            // overwritten.
            if (vertices.Length > 0 && _dynamicVertexBuffer != null)
                _dynamicVertexBuffer.SetData(vertices, 0, vertices.Length, SetDataOptions.Discard);
            
            // Additive blending with depth reads but no depth writes lets overlapping particles
            // brighten each other without hiding one another.
            _device.BlendState = BlendState.Additive;
            _device.DepthStencilState = DepthStencilState.DepthRead;
            _device.RasterizerState = RasterizerState.CullNone;
            _device.SamplerStates[0] = SamplerState.LinearClamp;
            
            if (_particleEffect != null)
            {
                // The null-conditional calls skip any parameter the shader does not declare.
                _particleEffect.Parameters["View"]?.SetValue(camera.ViewMatrix);
                _particleEffect.Parameters["Projection"]?.SetValue(camera.ProjectionMatrix);
                _particleEffect.Parameters["Time"]?.SetValue((float)DateTime.Now.TimeOfDay.TotalSeconds);
                _particleEffect.Parameters["ParticleTexture"]?.SetValue(_texture);
                Vector3 camRight = camera.Right;
                Vector3 camUp = camera.Up;
                // The camera basis vectors and each vertex's Corner are sent to the shader
                // together.
                _particleEffect.Parameters["CameraRight"]?.SetValue(camRight);
                _particleEffect.Parameters["CameraUp"]?.SetValue(camUp);
            }
            
            if (_dynamicVertexBuffer != null && _indexBuffer != null)
            {
                _device.SetVertexBuffer(_dynamicVertexBuffer);
                _device.Indices = _indexBuffer;
            }
            
            // Only draw if we have an effect and buffers
            if (_particleEffect != null && _dynamicVertexBuffer != null && _indexBuffer != null)
            {
                _particleEffect.CurrentTechnique = _particleEffect.Techniques["ParticleRender"];
                foreach (var pass in _particleEffect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // Two triangles per particle, counted from index 0 of the prebuilt quad index
                    // buffer.
                    int validParticleCount = _particles.Count;
                    _device.DrawIndexedPrimitives(
                        PrimitiveType.TriangleList,
                        0,
                        0,
                        validParticleCount * 2
                    );
                }
            }
            
            // Resets device states to fixed defaults rather than restoring whatever they were
            // before the call.
            _device.BlendState = BlendState.Opaque;
            _device.DepthStencilState = DepthStencilState.Default;
            _device.RasterizerState = RasterizerState.CullCounterClockwise;
        }
        
        /// <summary>
        /// Builds a square glow texture: alpha falls off as (1 - d)^3 with normalized distance d
        /// from the center. For example, d = 0.5 gives alpha 0.125.
        /// </summary>
        private static Texture2D CreateThrustTexture(GraphicsDevice device, int size)
        {
            Texture2D texture = new Texture2D(device, size, size);
            Color[] data = new Color[size * size];
            
            Vector2 center = new Vector2(size / 2f, size / 2f);
            float maxRadius = size / 2f;
            
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 pos = new Vector2(x, y);
                    float dist = Vector2.Distance(pos, center) / maxRadius;
                    // Corner pixels lie beyond the inscribed circle; clamping puts them at d = 1,
                    // so they are fully transparent.
                    dist = MathHelper.Clamp(dist, 0f, 1f);
                    
                    float alpha = 1f - dist;
                    alpha = alpha * alpha * alpha;
                    
                    // The tint goes from near-white (1, 0.95, 0.9) at the center to orange (1,
                    // 0.565, 0.34) at the rim, where coreFactor is 0.3.
                    float coreFactor = 1f - (dist * 0.7f);
                    coreFactor = MathHelper.Clamp(coreFactor, 0f, 1f);
                    
                    float r = MathHelper.Lerp(1f, 1f, coreFactor);
                    float g = MathHelper.Lerp(0.4f, 0.95f, coreFactor);
                    float b = MathHelper.Lerp(0.1f, 0.9f, coreFactor);
                    
                    Color color = new Color(r, g, b, alpha);
                    data[y * size + x] = color;
                }
            }
            
            texture.SetData(data);
            return texture;
        }
        
        public void Dispose()
        {
            // Also disposes the effect that came from the ContentManager, and the texture created
            // in the constructor.
            _dynamicVertexBuffer?.Dispose();
            _indexBuffer?.Dispose();
            _texture?.Dispose();
            _particleEffect?.Dispose();
        }
    }
}
