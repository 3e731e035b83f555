/*
 * Builds and reads the reply that accepts a joining client: the client's assigned id, the shared
 * galaxy seed and game time, then one record per known player. Serialize and Deserialize walk the
 * same field order, and the player list is prefixed by a one-byte count. The private helpers write
 * vectors as three floats and quaternions as four, in X, Y, Z, W order.
 */
using System.Collections.Generic;
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Server's acceptance of client join.
/// </summary>
public class JoinAcceptPacket : INetPacket
{
    public PacketType PacketType => PacketType.JoinAccept;
    public int AssignedPlayerId { get; set; }
    public int GalaxySeed { get; set; }
    public float GameTime { get; set; }
    public List<PlayerInfo> Players { get; } = new();
    
    public struct PlayerInfo
    {
        public int Id;
        public string Name;
        public int CurrentStarSeed;
        public Vector3 Position;
        public Quaternion Rotation;
    }
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(AssignedPlayerId);
        writer.Put(GalaxySeed);
        writer.Put(GameTime);
        
        // The player count goes out as one byte ahead of the records, so Deserialize knows how
        // many to read.
        writer.Put((byte)Players.Count);
        foreach (var player in Players)
        {
            writer.Put(player.Id);
            writer.Put(player.Name);
            writer.Put(player.CurrentStarSeed);
            WriteVector3(writer, player.Position);
            WriteQuaternion(writer, player.Rotation);
        }
    }
    
    public void Deserialize(NetDataReader reader)
    {
        AssignedPlayerId = reader.GetInt();
        GalaxySeed = reader.GetInt();
        GameTime = reader.GetFloat();
        
        int count = reader.GetByte();
        // Clearing first means that reusing an instance replaces the previous list rather than
        // appending to it.
        Players.Clear();
        for (int i = 0; i < count; i++)
        {
            // Object initializer members are evaluated in textual order, so these reads follow the
            // same sequence Serialize wrote.
            Players.Add(new PlayerInfo
            {
                Id = reader.GetInt(),
                Name = reader.GetString(),
                CurrentStarSeed = reader.GetInt(),
                Position = ReadVector3(reader),
                Rotation = ReadQuaternion(reader)
            });
        }
    }
    
    private static void WriteVector3(NetDataWriter writer, Vector3 v)
    {
        writer.Put(v.X);
        writer.Put(v.Y);
        writer.Put(v.Z);
    }
    
    private static Vector3 ReadVector3(NetDataReader reader)
    {
        return new Vector3(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
    }
    
    private static void WriteQuaternion(NetDataWriter writer, Quaternion q)
    {
        writer.Put(q.X);
        writer.Put(q.Y);
        writer.Put(q.Z);
        writer.Put(q.W);
    }
    
    private static Quaternion ReadQuaternion(NetDataReader reader)
    {
        return new Quaternion(reader.GetFloat(), reader.GetFloat(), reader.GetFloat(), reader.GetFloat());
    }
}
