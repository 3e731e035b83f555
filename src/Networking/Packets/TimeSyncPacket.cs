/*
 * Carries game time, galactic time and a client timestamp as three floats. Serialize and
 * Deserialize use the same fixed order, and the payload holds no player id.
 */
using LiteNetLib.Utils;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Server time synchronization.
/// </summary>
public class TimeSyncPacket : INetPacket
{
    public PacketType PacketType => PacketType.TimeSync;
    public float GameTime { get; set; }
    public float GalacticTime { get; set; }
    public float ClientTimestamp { get; set; }
    
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(GameTime);
        writer.Put(GalacticTime);
        writer.Put(ClientTimestamp);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        GameTime = reader.GetFloat();
        GalacticTime = reader.GetFloat();
        ClientTimestamp = reader.GetFloat();
    }
}
