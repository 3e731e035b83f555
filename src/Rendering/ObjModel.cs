/*
 * Reads Wavefront OBJ text line by line into separate lists of positions, normals, texture
 * coordinates and faces, where each face corner is a (position, texcoord, normal) index triple.
 * Each face is then fanned into triangles. Every corner goes through GetOrAddVertex, which reuses
 * the vertex already built for an identical triple or appends a new one. The finished vertex and
 * index lists are uploaded to a VertexBuffer and a 32-bit IndexBuffer, and the triangle count is
 * recorded in PrimitiveCount.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace StarmadeRemake.Rendering;

/// <summary>
/// A Wavefront .OBJ model split across a VertexBuffer + IndexBuffer.
/// The vertex format is VertexPositionNormalTexture. Only enough of the OBJ
/// format is supported for typical hand-authored meshes (v / vn / vt / f).
/// </summary>
public class ObjModel
{
    /// <summary>
    /// Both buffers stay null until Load fills them; Load is the only code here that sets them.
    /// </summary>
    public VertexBuffer? VertexBuffer { get; private set; }
    public IndexBuffer? IndexBuffer { get; private set; }
    /// <summary>
    /// Triangle count of the index buffer, computed as indices / 3.
    /// </summary>
    public int PrimitiveCount { get; private set; }

    /// <summary>
    /// Load a .OBJ file from disk. Positions/normals/texcoords are parsed
    /// literally; triangles are rebuilt as a flat indexed list. Missing normals
    /// are filled with an up-vector so lighting doesn't NaN.
    /// </summary>
    public static ObjModel Load(GraphicsDevice device, string filePath)
    {
        // The file stream is disposed when this method returns, after the stream overload has read
        // it to the end.
        using var stream = File.OpenRead(filePath);
        return Load(device, stream);
    }

    /// <summary>
    /// Load an .OBJ from a stream (useful for embedded resources).
    /// </summary>
    public static ObjModel Load(GraphicsDevice device, Stream stream)
    {
        var model = new ObjModel();

        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var texCoords = new List<Vector2>();
        var faces = new List<(int v, int vt, int vn)[]>();

        // Disposing the StreamReader also closes the underlying stream, so the stream overload
        // takes ownership of whatever stream it receives.
        using (var reader = new StreamReader(stream))
        {
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                line = line.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("#"))
                    continue;

                // Only space characters separate tokens. Other keywords such as o, g, usemtl or s
                // match no case and are ignored.
                var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;

                switch (parts[0])
                {
                    case "v":
                        // Lines with too few values are dropped. With the invariant culture,
                        // float.Parse expects a dot as decimal separator and throws
                        // FormatException on a malformed number.
                        if (parts.Length >= 4)
                            positions.Add(new Vector3(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture)));
                        break;
                    case "vn":
                        if (parts.Length >= 4)
                            normals.Add(new Vector3(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture)));
                        break;
                    case "vt":
                        if (parts.Length >= 3)
                            texCoords.Add(new Vector2(float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture)));
                        break;
                    case "f":
                        // Needs at least three vertex tokens, so a point or line element is
                        // dropped here.
                        if (parts.Length >= 4)
                        {
                            var faceVerts = new List<(int, int, int)>();
                            for (int j = 1; j < parts.Length; j++)
                            {
                                // OBJ supports "v/vt/vn" with optional empty components.
                                var idxParts = parts[j].Split('/');
                                // OBJ indices are one-based, so 1 becomes 0, and a missing
                                // texcoord or normal is recorded as -1. For example, "5//2" gives
                                // (4, -1, 1) and "7" gives (6, -1, -1).
                                int vi = int.Parse(idxParts[0]) - 1;
                                int ti = idxParts.Length > 1 && !string.IsNullOrEmpty(idxParts[1])
                                    ? int.Parse(idxParts[1]) - 1
                                    : -1;
                                int ni = idxParts.Length > 2 && !string.IsNullOrEmpty(idxParts[2])
                                    ? int.Parse(idxParts[2]) - 1
                                    : -1;
                                faceVerts.Add((vi, ti, ni));
                            }
                            faces.Add(faceVerts.ToArray());
                        }
                        break;
                }
            }
        }

        // Build vertex + index arrays. Every face is triangle-fanned so N>3
        // faces still produce valid triangles.
        var vertexList = new List<VertexPositionNormalTexture>();
        var indices = new List<int>();
        // Maps each distinct (v, vt, vn) triple to its slot in vertexList, so a corner shared by
        // several faces is stored once. The same position with a different normal or texcoord
        // becomes a separate vertex.
        var vertexMap = new Dictionary<(int v, int vt, int vn), int>();

        foreach (var face in faces)
        {
            if (face.Length < 3) continue;
            // Fan triangulation: a quad a b c d yields (a, b, c) and (a, c, d), and a pentagon
            // yields three triangles that all share the first corner.
            for (int i = 1; i < face.Length - 1; i++)
            {
                int i0 = GetOrAddVertex(face[0], positions, normals, texCoords, vertexList, vertexMap);
                int i1 = GetOrAddVertex(face[i], positions, normals, texCoords, vertexList, vertexMap);
                int i2 = GetOrAddVertex(face[i + 1], positions, normals, texCoords, vertexList, vertexMap);
                indices.Add(i0);
                indices.Add(i1);
                indices.Add(i2);
            }
        }

        model.VertexBuffer = new VertexBuffer(device, typeof(VertexPositionNormalTexture), vertexList.Count, BufferUsage.WriteOnly);
        model.VertexBuffer.SetData(vertexList.ToArray());

        model.IndexBuffer = new IndexBuffer(device, IndexElementSize.ThirtyTwoBits, indices.Count, BufferUsage.WriteOnly);
        model.IndexBuffer.SetData(indices.ToArray());

        // An N-sided face contributes N - 2 triangles, so a file of two quads gives 12 indices and
        // a PrimitiveCount of 4.
        model.PrimitiveCount = indices.Count / 3;

        return model;
    }

    /// <summary>
    /// Returns the vertexList index for the triple, creating the vertex on first use. An index that
    /// is negative (such as -1 for an absent component) or past the end of its list falls back to a
    /// zero position, an up normal or a zero texcoord.
    /// </summary>
    private static int GetOrAddVertex(
        (int v, int vt, int vn) key,
        List<Vector3> vertices,
        List<Vector3> normals,
        List<Vector2> texCoords,
        List<VertexPositionNormalTexture> vertexList,
        Dictionary<(int, int, int), int> vertexMap)
    {
        if (vertexMap.TryGetValue(key, out var index))
            return index;

        Vector3 position = key.v >= 0 && key.v < vertices.Count ? vertices[key.v] : Vector3.Zero;
        Vector3 normal = key.vn >= 0 && key.vn < normals.Count ? normals[key.vn] : Vector3.Up;
        Vector2 texCoord = key.vt >= 0 && key.vt < texCoords.Count ? texCoords[key.vt] : Vector2.Zero;
        // A normal written in the file as an all-zero vector is also replaced by up.
        if (normal == Vector3.Zero) normal = Vector3.Up;

        // The new index is the vertex's position in vertexList; the index buffer is thirty-two-bit,
        // so meshes past 65535 vertices keep their indices.
        int newIndex = vertexList.Count;
        vertexList.Add(new VertexPositionNormalTexture(position, normal, texCoord));
        vertexMap[key] = newIndex;
        return newIndex;
    }

    /// <summary>
    /// The null-conditional calls skip any buffer that was never created.
    /// </summary>
    public void Dispose()
    {
        VertexBuffer?.Dispose();
        IndexBuffer?.Dispose();
    }

    private struct ObjVertex
    {
        public Vector3 Position;
        public Vector3 Normal;
        public Vector2 TexCoord;
    }
}
