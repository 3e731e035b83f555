/*
 * Describes a player's warp: whether it has finished, the destination star seed and a target
 * position, written in that fixed order.
 */
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Warp state notification.
/// </summary>
public class WarpPacket : INetPacket
{
    public PacketType PacketType => PacketType.Warp;
    public int PlayerId { get; set; }
    public bool IsComplete { get; set; }
    public int TargetStarSeed { get; set; }
    public Vector3 TargetPosition { get; set; }
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        writer.Put(IsComplete);
        writer.Put(TargetStarSeed);
        // The target position is split into three floats. Deserialize reads them into a new
        // Vector3 in X, Y, Z order, since constructor arguments evaluate left to right.
        writer.Put(TargetPosition.X);
        writer.Put(TargetPosition.Y);
        writer.Put(TargetPosition.Z);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        PlayerId = reader.GetInt();
        IsComplete = reader.GetBool();
        TargetStarSeed = reader.GetInt();
        TargetPosition = new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
    }
}
