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
    /// Shock effects for a ship flying fast close to a planet's surface. Around the speed of sound
    /// a vapour cone clings to the nose, and each time the ship breaks the sound barrier a shock
    /// ring is left behind in the air and spreads out.
    /// </summary>
    public class SonicBoomRenderer
    {
        /// <summary>
        /// A shock ring stays where the barrier was broken, in world space, facing the way the
        /// ship's nose pointed at that moment.
        /// </summary>
        private struct ShockRing
        {
            public DVector3 Position;
            public Quaternion Rotation;
            public float Radius;
            public float GrowthRate;
            public float Life;
            public float MaxLife;
        }

        /// <summary>
        /// The threshold is the speed of sound at sea level, 343 m/s. The cone is strongest at
        /// Mach 1 and gone 0.3 Mach either side of it.
        /// </summary>
        private const float SpeedOfSoundMs = 343f;
        private const float ConeMachBand = 0.3f;
        /// <summary>
        /// A new boom needs the ship to drop below Mach 0.95 first, so hovering right at the
        /// barrier does not fire one every frame.
        /// </summary>
        private const float RearmMach = 0.95f;
        private const float RingLife = 1.2f;
        private const int Segments = 48;

        private readonly GraphicsDevice _device;
        private readonly List<ShockRing> _rings = new List<ShockRing>();

        private BasicEffect? _effect;
        private VertexPositionColor[] _coneVertices = Array.Empty<VertexPositionColor>();
        private short[] _coneIndices = Array.Empty<short>();
        private VertexPositionColor[] _ringVertices = Array.Empty<VertexPositionColor>();
        private short[] _ringIndices = Array.Empty<short>();

        // Ship pose of the last Update, which the cone is drawn at
        private DVector3 _shipWorldPos;
        private Quaternion _shipRotation = Quaternion.Identity;
        private float _shipSize;
        private float _mach;
        private float _coneIntensity;
        private bool _boomFired;

        public SonicBoomRenderer(GraphicsDevice device)
        {
            _device = device;
        }

        /// <summary>
        /// No effect file exists for the shock: a vertex-coloured BasicEffect draws it, so nothing
        /// is read from content. The cone and ring are unit meshes scaled at draw time.
        /// </summary>
        public void LoadContent(ContentManager content)
        {
            _effect = new BasicEffect(_device)
            {
                VertexColorEnabled = true,
                LightingEnabled = false,
                TextureEnabled = false
            };

            // Cone: tip at the origin, opening along -Z to radius 1 at z = -1. The mist is
            // thickest at 70% of the length and thins out to the tip and the open edge.
            (_coneVertices, _coneIndices) = BuildBands(Segments,
                new[] { 0f, 0.7f, 1f },
                new[] { 0f, -0.7f, -1f },
                new[] { new Color(230, 240, 255) * 0.1f, new Color(230, 240, 255), Color.Transparent });

            // Ring: a flat band of radius 1 in the XY plane, bright in the middle, soft at both
            // edges.
            (_ringVertices, _ringIndices) = BuildBands(Segments,
                new[] { 0.8f, 0.92f, 1f },
                new[] { 0f, 0f, 0f },
                new[] { Color.Transparent, Color.White, Color.Transparent });
        }

        public void Update(DVector3 shipWorldPos, Quaternion shipRotation, float shipMaxDimension, float speed,
            DVector3 cameraWorldPos, float deltaTime, bool nearSurface)
        {
            _shipWorldPos = shipWorldPos;
            _shipRotation = shipRotation;
            _shipSize = shipMaxDimension;
            _mach = WorldConstants.WorldToMeters(speed) / SpeedOfSoundMs;

            // Breaking the barrier near the surface leaves a shock ring behind
            if (!nearSurface || _mach < RearmMach)
            {
                _boomFired = false;
            }
            else if (_mach >= 1f && !_boomFired)
            {
                _boomFired = true;
                _rings.Add(new ShockRing
                {
                    Position = shipWorldPos,
                    Rotation = shipRotation,
                    Radius = shipMaxDimension * 0.5f,
                    GrowthRate = shipMaxDimension * 6f,
                    Life = RingLife,
                    MaxLife = RingLife
                });
            }

            // The vapour cone only forms in the dense air near the surface, around Mach 1
            float target = nearSurface ? MathHelper.Clamp(1f - MathF.Abs(_mach - 1f) / ConeMachBand, 0f, 1f) : 0f;
            // A camera inside the ship (first person) sees the cone fade, so the mist does not
            // fill the view; the chase camera at 1.5 ship lengths sees it in full.
            float cameraDistance = (float)DVector3.Distance(cameraWorldPos, shipWorldPos);
            if (shipMaxDimension > 0f)
                target *= MathHelper.Clamp(cameraDistance / shipMaxDimension, 0f, 1f);
            _coneIntensity = MathHelper.Lerp(_coneIntensity, target, MathHelper.Clamp(deltaTime * 6f, 0f, 1f));

            // Iterating backwards lets RemoveAt run without skipping the ring that shifts into
            // slot i.
            for (int i = _rings.Count - 1; i >= 0; i--)
            {
                var ring = _rings[i];
                ring.Life -= deltaTime;
                if (ring.Life <= 0f)
                {
                    _rings.RemoveAt(i);
                    continue;
                }
                ring.Radius += ring.GrowthRate * deltaTime;
                _rings[i] = ring;
            }
        }

        public void Draw(Camera3D camera)
        {
            if (_effect == null || (_rings.Count == 0 && _coneIntensity < 0.01f))
                return;

            _effect.View = camera.ViewMatrix;
            _effect.Projection = camera.ProjectionMatrix;

            // Additive and depth-read like the thruster particles: terrain and hull hide the
            // shock, but the shock hides nothing.
            _device.BlendState = BlendState.Additive;
            _device.DepthStencilState = DepthStencilState.DepthRead;
            _device.RasterizerState = RasterizerState.CullNone;

            if (_coneIntensity >= 0.01f)
            {
                // The cone's half-angle is the Mach angle asin(1/M): a flat collar at Mach 1 that
                // narrows as the ship goes faster. Its open edge keeps 0.9 ship lengths of radius
                // and its length follows from the angle.
                float machAngle = MathF.Asin(1f / MathF.Max(_mach, 1f));
                float radius = _shipSize * 0.9f;
                float length = MathF.Max(radius / MathF.Tan(machAngle), _shipSize * 0.01f);
                // The ship's nose is local +Z; the cone starts half a ship length ahead of the
                // centre.
                Vector3 nose = Vector3.Transform(Vector3.UnitZ, _shipRotation) * (_shipSize * 0.5f);
                _effect.World = Matrix.CreateScale(radius, radius, length)
                    * Matrix.CreateFromQuaternion(_shipRotation)
                    * Matrix.CreateTranslation(_shipWorldPos.ToRelativeVector3(camera.WorldPosition) + nose);
                _effect.Alpha = _coneIntensity * 0.6f;
                DrawMesh(_effect, _coneVertices, _coneIndices);
            }

            foreach (var ring in _rings)
            {
                _effect.World = Matrix.CreateScale(ring.Radius)
                    * Matrix.CreateFromQuaternion(ring.Rotation)
                    * Matrix.CreateTranslation(ring.Position.ToRelativeVector3(camera.WorldPosition));
                _effect.Alpha = ring.Life / ring.MaxLife;
                DrawMesh(_effect, _ringVertices, _ringIndices);
            }

            _device.BlendState = BlendState.Opaque;
            _device.DepthStencilState = DepthStencilState.Default;
            _device.RasterizerState = RasterizerState.CullCounterClockwise;
        }

        private void DrawMesh(BasicEffect effect, VertexPositionColor[] vertices, short[] indices)
        {
            foreach (var pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                _device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList,
                    vertices, 0, vertices.Length, indices, 0, indices.Length / 3);
            }
        }

        /// <summary>
        /// Builds circles of the given number of segments around the Z axis, one per entry
        /// (radius, z, colour), and joins each circle to the next with a band of quads. Flight's
        /// warp ring is built the same way.
        /// </summary>
        internal static (VertexPositionColor[] Vertices, short[] Indices) BuildBands(int segments, float[] radii, float[] depths, Color[] colors)
        {
            var vertices = new VertexPositionColor[radii.Length * segments];
            for (int r = 0; r < radii.Length; r++)
            {
                for (int i = 0; i < segments; i++)
                {
                    float angle = i * MathHelper.TwoPi / segments;
                    vertices[r * segments + i] = new VertexPositionColor(
                        new Vector3(MathF.Cos(angle) * radii[r], MathF.Sin(angle) * radii[r], depths[r]), colors[r]);
                }
            }

            var indices = new short[(radii.Length - 1) * segments * 6];
            int n = 0;
            for (int r = 0; r < radii.Length - 1; r++)
            {
                for (int i = 0; i < segments; i++)
                {
                    // The modulo closes each band back onto its first point.
                    short a = (short)(r * segments + i);
                    short b = (short)(r * segments + (i + 1) % segments);
                    short c = (short)(a + segments);
                    short d = (short)(b + segments);
                    indices[n++] = a; indices[n++] = b; indices[n++] = c;
                    indices[n++] = c; indices[n++] = b; indices[n++] = d;
                }
            }
            return (vertices, indices);
        }
    }
}
