using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.Core;

/// <summary>
/// One saved game as SaveManager writes it to JSON: the ship's blocks, place and heading, where
/// it is in the galaxy, and the inventory.
/// </summary>
public class SaveData
{
    /// <summary>
    /// Empty rather than null, so a new save always serializes a name.
    /// </summary>
    public string SaveName { get; set; } = "";
    public DateTime SaveTime { get; set; }
    public Vector3SaveData ShipPosition { get; set; } = new();
    public QuaternionSaveData ShipRotation { get; set; } = new();
    /// <summary>
    /// Nullable with no default, unlike the other vectors, so a save without velocity loads it as
    /// null.
    /// </summary>
    public Vector3SaveData? ShipVelocity { get; set; }
    public Vector3SaveData GalaxyPosition { get; set; } = new();
    public string ActiveStarName { get; set; } = "";
    public int ActiveStarSeed { get; set; }
    public List<ChunkSaveData> ShipChunks { get; set; } = new();
    public Dictionary<string, int> Inventory { get; set; } = new();
}

/// <summary>
/// Settable floats and a parameterless constructor let the JSON serializer rebuild it.
/// </summary>
public class Vector3SaveData
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    public Vector3SaveData() { }

    public Vector3SaveData(Vector3 v)
    {
        X = v.X;
        Y = v.Y;
        Z = v.Z;
    }

    public Vector3 ToVector3() => new Vector3(X, Y, Z);
}

public class QuaternionSaveData
{
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
    /// <summary>
    /// Defaults to 1 so a rotation missing from the JSON loads as identity, not the all-zero
    /// quaternion.
    /// </summary>
    public float W { get; set; } = 1f;

    public QuaternionSaveData() { }

    public QuaternionSaveData(Quaternion q)
    {
        X = q.X;
        Y = q.Y;
        Z = q.Z;
        W = q.W;
    }

    public Quaternion ToQuaternion() => new Quaternion(X, Y, Z, W);
}
