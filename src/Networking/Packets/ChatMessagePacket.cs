/*
 * Carries one chat line with its sender's id. Serialize writes the id and then the text, and
 * Deserialize must read them back in that same order.
 */
using LiteNetLib.Utils;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Chat message.
/// </summary>
public class ChatMessagePacket : INetPacket
{
    public PacketType PacketType => PacketType.ChatMessage;
    public int PlayerId { get; set; }
    public string Message { get; set; } = "";
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        writer.Put(Message);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        PlayerId = reader.GetInt();
        Message = reader.GetString();
    }
}
