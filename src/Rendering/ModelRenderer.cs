/*
 * Draws XNA/MonoGame Model objects, either static ones posed by their own absolute bone transforms
 * or animated ones posed by the matrices an AnimatedModel supplies. Every mesh is placed with its
 * bone matrix times the caller's world matrix, plus the camera's view and projection. DrawModel
 * and DrawAnimatedModel write matrices, an optional tint and lighting copied from a template
 * BasicEffect onto the model's own effects, then draw. The two WithEffect methods instead push one
 * caller-supplied Effect through every mesh part and issue indexed draws themselves. Settings
 * written to the model's BasicEffects are never restored, so later draws of the same model inherit
 * them.
 */
using StarmadeRemake.Animation;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Rendering
{
    // Helper to render .NET XNA Model objects with BasicEffect and our Camera3D matrices
    public static class ModelRenderer
    {
        /// <summary>
        /// Each mesh is handled in two steps: first every effect on the mesh is configured, then
        /// either mesh.Draw renders with those effects or, when overrideTextureWithCustom is set
        /// and customEffect carries a texture, each part is drawn by hand with that texture forced
        /// on. With tint and customEffect both null, only the matrices change.
        /// </summary>
        public static void DrawModel(Model model, Matrix world, Camera3D camera, Color? tint = null, BasicEffect customEffect = null, bool overrideTextureWithCustom = false)
        {
            if (model == null) return;
            // One absolute matrix per bone, root-to-bone already combined, so a mesh's
            // ParentBone.Index picks its full transform; the array is rebuilt on every call.
            Matrix[] bones = new Matrix[model.Bones.Count];
            model.CopyAbsoluteBoneTransformsTo(bones);

            foreach (var mesh in model.Meshes)
            {
                // Row-vector order applies the bone transform first, then world: a bone
                // translating by (0,2,0) under a world that scales by 3 puts the mesh origin at
                // (0,6,0).
                Matrix meshWorld = bones[mesh.ParentBone.Index] * world;
                foreach (var effect in mesh.Effects)
                {
                    // BasicEffect gets matrices, tint and lighting; any other effect implementing
                    // IEffectMatrices gets only matrices; an effect matching neither is left
                    // untouched and keeps whatever matrices it already held.
                    if (effect is BasicEffect be)
                    {
                        be.World = meshWorld;
                        be.View = camera.ViewMatrix;
                        be.Projection = camera.ProjectionMatrix;

                        // Apply tint as diffuse color; take alpha from the tint when provided
                        if (tint.HasValue)
                        {
                            Color t = tint.Value;
                            // ToVector3 scales each channel by 1/255, so Color(255,128,0,128)
                            // gives DiffuseColor (1, 0.502, 0), and the next line sets Alpha to
                            // 128/255, about 0.502.
                            be.DiffuseColor = t.ToVector3();
                            be.Alpha = t.A / 255f;
                        }

                        // If custom effect provided, copy lighting parameters and other relevant properties
                        if (customEffect != null)
                        {
                            // Only the lighting fields below are copied, so the template's own
                            // diffuse, emissive and specular material colours never reach the
                            // model.
                            if (customEffect.LightingEnabled)
                            {
                                be.LightingEnabled = true;
                                be.PreferPerPixelLighting = customEffect.PreferPerPixelLighting;
                                be.DirectionalLight0.Enabled = customEffect.DirectionalLight0.Enabled;
                                be.DirectionalLight0.Direction = customEffect.DirectionalLight0.Direction;
                                be.DirectionalLight0.DiffuseColor = customEffect.DirectionalLight0.DiffuseColor;
                                be.DirectionalLight0.SpecularColor = customEffect.DirectionalLight0.SpecularColor;
                                be.DirectionalLight1.Enabled = customEffect.DirectionalLight1.Enabled;
                                be.DirectionalLight1.Direction = customEffect.DirectionalLight1.Direction;
                                be.DirectionalLight1.DiffuseColor = customEffect.DirectionalLight1.DiffuseColor;
                                be.DirectionalLight1.SpecularColor = customEffect.DirectionalLight1.SpecularColor;
                                be.DirectionalLight2.Enabled = customEffect.DirectionalLight2.Enabled;
                                be.DirectionalLight2.Direction = customEffect.DirectionalLight2.Direction;
                                be.DirectionalLight2.DiffuseColor = customEffect.DirectionalLight2.DiffuseColor;
                                be.DirectionalLight2.SpecularColor = customEffect.DirectionalLight2.SpecularColor;
                                be.AmbientLightColor = customEffect.AmbientLightColor;
                                be.SpecularPower = customEffect.SpecularPower;
                            }
                            else
                            {
                                // Any non-null customEffect therefore decides the lighting state,
                                // unlike DrawAnimatedModel, which leaves lighting unchanged when
                                // the template has it off.
                                be.LightingEnabled = false;
                            }

                            if (overrideTextureWithCustom && customEffect.Texture != null)
                            {
                                be.TextureEnabled = true;
                                be.Texture = customEffect.Texture;
                                // Runs after the tint block, so the template's Alpha replaces any
                                // alpha the tint set.
                                be.Alpha = customEffect.Alpha;
                            }
                        }
                    }
                    else if (effect is IEffectMatrices em)
                    {
                        // No tint or lighting is applied on this branch.
                        em.World = meshWorld;
                        em.View = camera.ViewMatrix;
                        em.Projection = camera.ProjectionMatrix;
                    }
                }

                // If override requested and we have a custom effect (with texture), draw manually so we can override the model's effect/technique.
                if (overrideTextureWithCustom && customEffect != null && customEffect.Texture != null)
                {
                    // Manual path: mesh.Draw is bypassed so each part draws through its own
                    // BasicEffect with the template texture forced; a part whose effect is not a
                    // BasicEffect is not drawn in this branch.
                    foreach (var part in mesh.MeshParts)
                    {
                        Effect effectToUse = part.Effect;
                        // Ensure it's a BasicEffect we can force texture onto
                        if (effectToUse is BasicEffect bfx)
                        {
                            // Force texture and set world/view/projection
                            bfx.TextureEnabled = true;
                            bfx.Texture = customEffect.Texture;
                            bfx.World = meshWorld;
                            bfx.View = camera.ViewMatrix;
                            bfx.Projection = camera.ProjectionMatrix;
                            // If a custom lighting BasicEffect was provided, apply its lighting params
                            if (customEffect.LightingEnabled)
                            {
                                // Unlike the effects loop above, a template with lighting off
                                // leaves this part's lighting as it was rather than switching it
                                // off.
                                bfx.LightingEnabled = true;
                                bfx.PreferPerPixelLighting = customEffect.PreferPerPixelLighting;
                                bfx.DirectionalLight0.Enabled = customEffect.DirectionalLight0.Enabled;
                                bfx.DirectionalLight0.Direction = customEffect.DirectionalLight0.Direction;
                                bfx.DirectionalLight0.DiffuseColor = customEffect.DirectionalLight0.DiffuseColor;
                                bfx.DirectionalLight0.SpecularColor = customEffect.DirectionalLight0.SpecularColor;
                                bfx.DirectionalLight1.Enabled = customEffect.DirectionalLight1.Enabled;
                                bfx.DirectionalLight1.Direction = customEffect.DirectionalLight1.Direction;
                                bfx.DirectionalLight1.DiffuseColor = customEffect.DirectionalLight1.DiffuseColor;
                                bfx.DirectionalLight1.SpecularColor = customEffect.DirectionalLight1.SpecularColor;
                                bfx.DirectionalLight2.Enabled = customEffect.DirectionalLight2.Enabled;
                                bfx.DirectionalLight2.Direction = customEffect.DirectionalLight2.Direction;
                                bfx.DirectionalLight2.DiffuseColor = customEffect.DirectionalLight2.DiffuseColor;
                                bfx.DirectionalLight2.SpecularColor = customEffect.DirectionalLight2.SpecularColor;
                                bfx.AmbientLightColor = customEffect.AmbientLightColor;
                                bfx.SpecularPower = customEffect.SpecularPower;
                            }

                            // Apply uploads the properties set above to the device, so all of them
                            // must be written before it; the vertex and index buffers are bound
                            // again inside every pass.
                            foreach (EffectPass pass in bfx.CurrentTechnique.Passes)
                            {
                                pass.Apply();
                                var gd = effectToUse.GraphicsDevice;
                                gd.SetVertexBuffer(part.VertexBuffer);
                                gd.Indices = part.IndexBuffer;
                                // With TriangleList each primitive takes three indices from
                                // StartIndex on, each offset by VertexOffset: StartIndex 60 and
                                // PrimitiveCount 10 read indices 60 to 89.
                                gd.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, part.StartIndex, part.PrimitiveCount);
                            }
                        }
                    }
                }
                else
                {
                    // Default path: each part is drawn with its own effect as configured in the
                    // loop above.
                    mesh.Draw();
                }
            }
        }

        // Draw a model by explicitly applying a provided Effect (useful for Effect/.fx pipelines)
        public static void DrawModelWithEffect(Model model, Matrix world, Camera3D camera, Effect effect, Texture2D overrideTexture = null)
        {
            // Every part is drawn with the single caller-supplied effect; the model's own
            // BasicEffects are consulted only to find a texture. A null model or effect draws
            // nothing.
            if (model == null || effect == null) return;

            Matrix[] bones = new Matrix[model.Bones.Count];
            model.CopyAbsoluteBoneTransformsTo(bones);

            foreach (var mesh in model.Meshes)
            {
                foreach (var part in mesh.MeshParts)
                {
                    // Depends only on the mesh, so every part of one mesh gets the same world
                    // matrix.
                    Matrix meshWorld = bones[mesh.ParentBone.Index] * world;

                    // Common semantic value setting
                    var worldParam = effect.Parameters["World"];
                    var viewParam = effect.Parameters["View"];
                    var projParam = effect.Parameters["Projection"];
                    // A name the effect lacks yields null, which the ?. calls and null checks
                    // below skip, so a shader may declare any subset of these five parameters.
                    var worldInvTransParam = effect.Parameters["WorldInverseTranspose"];
                    var textureParam = effect.Parameters["Texture"];

                    // If effect is a BasicEffect (pipeline fallback), configure it properly
                    if (effect is BasicEffect basicEffect)
                    {
                        // overrideTexture is ignored on this branch; a passed-in BasicEffect keeps
                        // its own texture and lighting settings.
                        basicEffect.World = meshWorld;
                        basicEffect.View = camera.ViewMatrix;
                        basicEffect.Projection = camera.ProjectionMatrix;
                        // BasicEffect handles lighting and texture internally
                    }
                    else
                    {
                        // Effect-based path (HLSL custom effect)
                        worldParam?.SetValue(meshWorld);
                        viewParam?.SetValue(camera.ViewMatrix);
                        projParam?.SetValue(camera.ProjectionMatrix);

                        if (worldInvTransParam != null)
                        {
                            // The inverse-transpose keeps normals perpendicular under non-uniform
                            // scale: a world that doubles x yields a normal matrix that halves x.
                            Matrix invWorld = Matrix.Transpose(Matrix.Invert(meshWorld));
                            worldInvTransParam.SetValue(invWorld);
                        }

                        // Texture: prefer overrideTexture, else pick first texture-bearing effect on the mesh-part
                        Texture2D textureToUse = overrideTexture;
                        if (textureToUse == null)
                        {
                            // Prefer mesh part's BasicEffect texture (part.Effect) if present
                            if (part.Effect is BasicEffect partBasic && partBasic.Texture != null)
                                textureToUse = partBasic.Texture;
                            else
                            {
                                // Otherwise try the mesh's shared effects
                                foreach (var eff in mesh.Effects)
                                {
                                    if (eff is BasicEffect be && be.Texture != null)
                                    {
                                        textureToUse = be.Texture;
                                        break;
                                    }
                                }
                            }
                        }

                        // When no texture was found or the shader has no Texture parameter nothing
                        // is written, so the parameter keeps whatever value an earlier part or
                        // call left in it.
                        if (textureToUse != null && textureParam != null)
                        {
                            textureParam.SetValue(textureToUse);
                        }

                        // Technique: try to set a reasonably-named technique
                        try
                        {
                            // The technique is looked up again for every part. A missing one
                            // gives null, and the effect keeps its current technique.
                            effect.CurrentTechnique = effect.Techniques["ModelRendering"] ?? effect.CurrentTechnique;
                        }
                        catch
                        {
                            // ignore if not available
                        }
                    }

                    // Runs for both branches; every pass redraws the same part with the parameters
                    // just set for it.
                    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        pass.Apply();
                        var gd = effect.GraphicsDevice;
                        gd.SetVertexBuffer(part.VertexBuffer);
                        gd.Indices = part.IndexBuffer;
                        gd.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, part.StartIndex, part.PrimitiveCount);
                    }
                }
            }
        }

        // Draw an AnimatedModel (model + bone transforms). Uses animated bone transforms and tints
        public static void DrawAnimatedModel(StarmadeRemake.Animation.AnimatedModel animatedModel, Matrix world, Camera3D camera, Color? tint = null, BasicEffect customEffect = null)
        {
            // The same effect setup as DrawModel's effects loop, but BoneTransforms is indexed by
            // ParentBone.Index, so it must hold one matrix per model bone in the model's bone
            // order. There is no texture override and no manual draw path.
            if (animatedModel == null) return;

            var model = animatedModel.Model;
            // Used as given: no bone transforms are computed here, so the pose drawn is whatever
            // these matrices hold at call time.
            var bones = animatedModel.BoneTransforms;

            foreach (var mesh in model.Meshes)
            {
                Matrix meshWorld = bones[mesh.ParentBone.Index] * world;
                foreach (var effect in mesh.Effects)
                {
                    if (effect is BasicEffect be)
                    {
                        be.World = meshWorld;
                        be.View = camera.ViewMatrix;
                        be.Projection = camera.ProjectionMatrix;

                        if (tint.HasValue)
                        {
                            Color t = tint.Value;
                            be.DiffuseColor = t.ToVector3();
                            be.Alpha = t.A / 255f;
                        }

                        // Lighting is only ever switched on here; a null template or one with
                        // lighting off leaves each BasicEffect's lighting as earlier draws left
                        // it.
                        if (customEffect != null && customEffect.LightingEnabled)
                        {
                            be.LightingEnabled = true;
                            be.PreferPerPixelLighting = customEffect.PreferPerPixelLighting;
                            be.DirectionalLight0.Enabled = customEffect.DirectionalLight0.Enabled;
                            be.DirectionalLight0.Direction = customEffect.DirectionalLight0.Direction;
                            be.DirectionalLight0.DiffuseColor = customEffect.DirectionalLight0.DiffuseColor;
                            be.DirectionalLight0.SpecularColor = customEffect.DirectionalLight0.SpecularColor;
                            be.DirectionalLight1.Enabled = customEffect.DirectionalLight1.Enabled;
                            be.DirectionalLight1.Direction = customEffect.DirectionalLight1.Direction;
                            be.DirectionalLight1.DiffuseColor = customEffect.DirectionalLight1.DiffuseColor;
                            be.DirectionalLight1.SpecularColor = customEffect.DirectionalLight1.SpecularColor;
                            be.DirectionalLight2.Enabled = customEffect.DirectionalLight2.Enabled;
                            be.DirectionalLight2.Direction = customEffect.DirectionalLight2.Direction;
                            be.DirectionalLight2.DiffuseColor = customEffect.DirectionalLight2.DiffuseColor;
                            be.DirectionalLight2.SpecularColor = customEffect.DirectionalLight2.SpecularColor;
                            be.AmbientLightColor = customEffect.AmbientLightColor;
                            be.SpecularPower = customEffect.SpecularPower;
                        }
                    }
                    else if (effect is IEffectMatrices em)
                    {
                        em.World = meshWorld;
                        em.View = camera.ViewMatrix;
                        em.Projection = camera.ProjectionMatrix;
                    }
                }

                // Renders every part of the mesh with the effects just configured.
                mesh.Draw();
            }
        }

        public static void DrawAnimatedModelWithEffect(StarmadeRemake.Animation.AnimatedModel animatedModel, Matrix world, Camera3D camera, Effect effect, Texture2D overrideTexture = null)
        {
            // Mirrors DrawModelWithEffect, using animatedModel.BoneTransforms in place of freshly
            // copied bone matrices.
            if (animatedModel == null || effect == null) return;

            var model = animatedModel.Model;
            var bones = animatedModel.BoneTransforms;

            foreach (var mesh in model.Meshes)
            {
                foreach (var part in mesh.MeshParts)
                {
                    Matrix meshWorld = bones[mesh.ParentBone.Index] * world;

                    var worldParam = effect.Parameters["World"];
                    var viewParam = effect.Parameters["View"];
                    var projParam = effect.Parameters["Projection"];
                    var worldInvTransParam = effect.Parameters["WorldInverseTranspose"];
                    var textureParam = effect.Parameters["Texture"];

                    if (effect is BasicEffect basicEffect)
                    {
                        basicEffect.World = meshWorld;
                        basicEffect.View = camera.ViewMatrix;
                        basicEffect.Projection = camera.ProjectionMatrix;
                    }
                    else
                    {
                        worldParam?.SetValue(meshWorld);
                        viewParam?.SetValue(camera.ViewMatrix);
                        projParam?.SetValue(camera.ProjectionMatrix);

                        if (worldInvTransParam != null)
                        {
                            // The same normal matrix as in DrawModelWithEffect, recomputed for
                            // each part.
                            Matrix invWorld = Matrix.Transpose(Matrix.Invert(meshWorld));
                            worldInvTransParam.SetValue(invWorld);
                        }

                        // Choose texture to bind, prefer explicit override, otherwise the part's BasicEffect texture
                        Texture2D textureToUse = overrideTexture;
                        if (textureToUse == null)
                        {
                            // Unlike DrawModelWithEffect, the search stops at the part's own
                            // BasicEffect and does not scan the mesh's other effects.
                            if (part.Effect is BasicEffect partBasic && partBasic.Texture != null)
                                textureToUse = partBasic.Texture;
                        }

                        if (textureToUse != null && textureParam != null)
                        {
                            textureParam.SetValue(textureToUse);
                        }

                        try
                        {
                            // Reselected for every part; when no technique has this name the
                            // current one stays, and any exception from the lookup is swallowed so
                            // drawing continues.
                            effect.CurrentTechnique = effect.Techniques["ModelRendering"] ?? effect.CurrentTechnique;
                        }
                        catch { }
                    }

                    foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                    {
                        // All parameter writes above must come before Apply for this part's values
                        // to reach the device.
                        pass.Apply();
                        var gd = effect.GraphicsDevice;
                        gd.SetVertexBuffer(part.VertexBuffer);
                        gd.Indices = part.IndexBuffer;
                        // Draws PrimitiveCount triangles from StartIndex, each index offset by
                        // VertexOffset, exactly as in the other manual draw loops.
                        gd.DrawIndexedPrimitives(PrimitiveType.TriangleList, part.VertexOffset, part.StartIndex, part.PrimitiveCount);
                    }
                }
            }
        }
    }
}
