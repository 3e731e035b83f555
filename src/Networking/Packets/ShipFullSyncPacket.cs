/*
 * Carries a player's whole ship as one opaque byte array for initial sync. The array is written
 * with a length prefix so Deserialize can read exactly that many bytes back.
 */
using System;
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;
using StarmadeRemake.Voxels;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Full ship block data for initial sync.
/// </summary>
public class ShipFullSyncPacket : INetPacket
{
    public PacketType PacketType => PacketType.ShipFullSync;
    public int PlayerId { get; set; }
    public byte[] ShipData { get; set; } = Array.Empty<byte>();
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(PlayerId);
        writer.PutBytesWithLength(ShipData);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        PlayerId = reader.GetInt();
        ShipData = reader.GetBytesWithLength();
    }
}
