/*
 * Synchronises one player's ship state: position, rotation, velocity, a thruster byte, a timestamp
 * and the current star seed. Serialize and Deserialize share a fixed field order with no length or
 * version prefix, so any new field must be appended to both in the same place.
 */
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Player/ship state synchronization.
/// </summary>
public class PlayerStatePacket : INetPacket
{
    public PacketType PacketType => PacketType.PlayerState;
    public int PlayerId { get; set; }
    public Vector3 Position { get; set; }
    public Quaternion Rotation { get; set; }
    public Vector3 Velocity { get; set; }
    public byte ThrusterState { get; set; }
    public float Timestamp { get; set; }
    public int CurrentStarSeed { get; set; }
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        writer.Put(Position.X); writer.Put(Position.Y); writer.Put(Position.Z);
        // The quaternion goes out as X, Y, Z, W, which matches the argument order of the
        // Quaternion constructor on the read side.
        writer.Put(Rotation.X); writer.Put(Rotation.Y); writer.Put(Rotation.Z); writer.Put(Rotation.W);
        writer.Put(Velocity.X); writer.Put(Velocity.Y); writer.Put(Velocity.Z);
        writer.Put(ThrusterState);
        writer.Put(Timestamp);
        writer.Put(CurrentStarSeed);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        PlayerId = reader.GetInt();
        Position = new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
        Rotation = new Quaternion(reader.GetFloat(), reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
        Velocity = new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
        ThrusterState = reader.GetByte();
        Timestamp = reader.GetFloat();
        CurrentStarSeed = reader.GetInt();
    }
}
