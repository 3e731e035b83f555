/*
 * Announces another player's arrival by id and display name. The id is written as an int before
 * the string, and Deserialize reads them back in that order.
 */
using LiteNetLib.Utils;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Notification when another player joins.
/// </summary>
public class PlayerJoinedPacket : INetPacket
{
    public PacketType PacketType => PacketType.PlayerJoined;
    public int PlayerId { get; set; }
    public string PlayerName { get; set; } = "";
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        writer.Put(PlayerName);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        PlayerId = reader.GetInt();
        PlayerName = reader.GetString();
    }
}
