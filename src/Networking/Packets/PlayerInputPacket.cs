/*
 * Carries one player's control input: thrust and rotation as three floats each, then a warp flag
 * and a timestamp, in the same order on both sides.
 */
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Player input sent to server.
/// </summary>
public class PlayerInputPacket : INetPacket
{
    public PacketType PacketType => PacketType.PlayerInput;
    public int PlayerId { get; set; }
    public Vector3 ThrustInput { get; set; }
    public Vector3 RotationInput { get; set; }
    public bool IsWarping { get; set; }
    public float Timestamp { get; set; }
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        // Vectors are flattened to X, Y, Z floats because the writer takes scalars. Deserialize
        // rebuilds them with Vector3 constructors, whose arguments evaluate left to right to match
        // this order.
        writer.Put(ThrustInput.X); writer.Put(ThrustInput.Y); writer.Put(ThrustInput.Z);
        writer.Put(RotationInput.X); writer.Put(RotationInput.Y); writer.Put(RotationInput.Z);
        writer.Put(IsWarping);
        writer.Put(Timestamp);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        PlayerId = reader.GetInt();
        ThrustInput = new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
        RotationInput = new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
        IsWarping = reader.GetBool();
        Timestamp = reader.GetFloat();
    }
}
