using Microsoft.Xna.Framework;
using StarmadeRemake.Networking;
using Xunit;
using static Game.Tests.NetworkTests;

namespace Game.Tests;

public class FlightTests
{
    /// <summary>
    /// Flight sends SendWarpInitiate when an interstellar warp starts and SendWarpComplete when
    /// it ends. The other side must see the player leave its system while warping and come back
    /// at the arrival star afterwards.
    /// </summary>
    [Fact]
    public void WarpNewsMarksThePlayerWarpingThenArrived()
    {
        int port = FreeUdpPort();
        using var host = new NetworkManager();
        using var client = new NetworkManager();
        Assert.True(host.StartHost(port, galaxySeed: 42));
        Assert.True(client.Connect("127.0.0.1", port));
        Assert.True(PumpUntil(() => client.LocalPlayerId > 0 && host.PlayerCount == 2, host, client));

        var traveller = host.Players[client.LocalPlayerId];
        client.SendPlayerState(Vector3.Zero, Quaternion.Identity, Vector3.Zero, 0, 100);
        Assert.True(PumpUntil(() => traveller.CurrentStarSeed == 100, host, client));
        Assert.True(traveller.IsInSameSystem(100));

        client.SendWarpInitiate(200, new Vector3(5, 0, 0));
        Assert.True(PumpUntil(() => traveller.IsWarping, host, client));
        Assert.Equal(200, traveller.WarpTargetStarSeed);
        Assert.False(traveller.IsInSameSystem(100));

        var arrival = new Vector3(10, 20, 30);
        client.SendWarpComplete(200, arrival);
        Assert.True(PumpUntil(() => !traveller.IsWarping, host, client));
        Assert.Equal(200, traveller.CurrentStarSeed);
        Assert.Equal(arrival, traveller.Position);
        Assert.True(traveller.IsInSameSystem(200));

        // The host's own warp reaches the client the other way round.
        var hostSeenByClient = client.Players[0];
        host.SendWarpInitiate(300, Vector3.Zero);
        Assert.True(PumpUntil(() => hostSeenByClient.IsWarping, host, client));
        host.SendWarpComplete(300, Vector3.Zero);
        Assert.True(PumpUntil(() => !hostSeenByClient.IsWarping && hostSeenByClient.CurrentStarSeed == 300, host, client));
    }
}
