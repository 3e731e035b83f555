using LiteNetLib.Utils;

namespace StarmadeRemake.Networking.Packets;

/// <summary>
/// Signals that all players are ready and the game should start.
/// Contains synchronized world seed for deterministic generation.
/// </summary>
public class GameStartPacket : INetPacket
{
    public PacketType PacketType => PacketType.GameStart;
    
    /// <summary>
    /// World seed for deterministic galaxy generation.
    /// All players must use the same seed to see the same galaxy.
    /// </summary>
    public int GalaxySeed { get; set; }
    
    /// <summary>
    /// Initial game time (synchronized across all players).
    /// </summary>
    public float GameTime { get; set; }
    
    /// <summary>
    /// Starting star seed for all players (usually same system).
    /// </summary>
    public int StartingStarSeed { get; set; }
    
    /// <summary>
    /// Order is seed, time, starting star; Deserialize must read the same order.
    /// </summary>
    public void Serialize(NetDataWriter writer)
    {
        writer.Put(GalaxySeed);
        writer.Put(GameTime);
        writer.Put(StartingStarSeed);
    }
    
    public void Deserialize(NetDataReader reader)
    {
        // All three values are 4 bytes, so a reordering would still parse but would swap meanings
        // without error.
        GalaxySeed = reader.GetInt();
        GameTime = reader.GetFloat();
        StartingStarSeed = reader.GetInt();
    }
}
