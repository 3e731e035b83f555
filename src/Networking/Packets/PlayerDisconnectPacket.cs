/*
 * Tells peers that a player left. Its only payload is that player's id, written and read as one
 * int.
 */
using LiteNetLib.Utils;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Notification when a player disconnects.
/// </summary>
public class PlayerDisconnectPacket : INetPacket
{
    public PacketType PacketType => PacketType.PlayerDisconnect;
    public int PlayerId { get; set; }
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(PlayerId);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        PlayerId = reader.GetInt();
    }
}
