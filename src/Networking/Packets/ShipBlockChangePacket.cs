/*
 * Reports one block being placed or removed on a player's ship. The block position is sent as
 * three ints and the block type as an unsigned short.
 */
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Ship block placement/removal.
/// </summary>
public class ShipBlockChangePacket : INetPacket
{
    public PacketType PacketType => PacketType.ShipBlockChange;
    public int PlayerId { get; set; }
    public Vector3 BlockPosition { get; set; }
    public ushort BlockTypeId { get; set; }
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        // The cast truncates toward zero, so a coordinate of 2.7 goes out as 2 and -2.7 goes out
        // as -2.
        writer.Put((int)BlockPosition.X);
        writer.Put((int)BlockPosition.Y);
        writer.Put((int)BlockPosition.Z);
        writer.Put(BlockTypeId);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        PlayerId = reader.GetInt();
        BlockPosition = new Vector3(reader.GetInt(), reader.GetInt(), reader.GetInt());
        BlockTypeId = reader.GetUShort();
    }
}
