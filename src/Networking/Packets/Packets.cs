/*
 * Defines the contract every network packet implements: it reports its PacketType and writes and
 * reads its own fields through LiteNetLib's data writer and reader.
 */
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.Networking.Packets;

public interface INetPacket
{
    PacketType PacketType { get; }
    void Serialize(NetDataWriter writer);
    void Deserialize(NetDataReader reader);
}

/// <summary>
/// Byte-backed, with codes grouped in tens by category and none defined at zero.
/// </summary>
public enum PacketType : byte
{
    // Connection
    JoinRequest = 1,
    JoinAccept = 2,
    PlayerJoined = 3,
    PlayerDisconnect = 4,
    GameStart = 5,
    
    // Movement
    PlayerState = 10,
    PlayerInput = 11,
    
    // Building
    ShipBlockChange = 20,
    ShipFullSync = 21,
    
    // Warp
    Warp = 30,
    
    // Chat
    ChatMessage = 40,
    
    // Sync
    TimeSync = 50
}
