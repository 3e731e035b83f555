/*
 * Tests NetworkManager over loopback UDP: a guest joining a hosted game and exchanging chat, a
 * connect attempt with no host raising OnConnectionFailed, and a host rejecting a plain LiteNetLib
 * peer whose connect data carries another key. FreeUdpPort and PumpUntil are shared helpers;
 * FlightTests imports them statically. Each test takes a fresh port and starts its managers, then
 * advances the exchange only by calling Update through PumpUntil.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using LiteNetLib;
using LiteNetLib.Utils;
using StarmadeRemake.Networking;
using Xunit;

namespace Game.Tests;

public class NetworkTests
{
    internal static int FreeUdpPort()
    {
        // Binding to port 0 lets the OS choose a free port; disposing the socket on return
        // releases it for the test to use.
        using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.Client.LocalEndPoint!).Port;
    }

    /// <summary>Polls the managers until the condition holds or ten seconds pass.</summary>
    internal static bool PumpUntil(Func<bool> condition, params NetworkManager[] managers)
    {
        var clock = Stopwatch.StartNew();
        // Each pass steps every manager by 16 ms, checks the condition, then sleeps 10 ms; the
        // ten-second cap turns a lost message into a failed assertion instead of a hang.
        while (clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            foreach (var manager in managers)
                manager.Update(0.016f);
            if (condition())
                return true;
            Thread.Sleep(10);
        }
        return false;
    }

    [Fact]
    public void ClientJoinsHostedLobbyAndChats()
    {
        int port = FreeUdpPort();
        using var host = new NetworkManager();
        using var client = new NetworkManager();
        host.SetPlayerName("Host");
        client.SetPlayerName("Guest");
        var chat = new List<(int, string)>();
        var clientChat = new List<(int, string)>();
        host.OnChatMessage += (id, text) => chat.Add((id, text));
        client.OnChatMessage += (id, text) => clientChat.Add((id, text));

        Assert.True(host.StartHost(port, galaxySeed: 42));
        Assert.True(client.Connect("127.0.0.1", port));

        // The host counts itself, so a count of 2 means the guest has joined; the host's own id is
        // 0, as its chat line below shows.
        Assert.True(PumpUntil(() => client.IsConnected && client.LocalPlayerId > 0 && host.PlayerCount == 2, host, client));
        Assert.Equal(42, client.GalaxySeed);
        Assert.Contains(host.Players.Values, p => p.Name == "Guest" && p.Id == client.LocalPlayerId);

        client.SendChatMessage("hello");
        Assert.True(PumpUntil(() => chat.Count > 0, host, client));
        host.SendChatMessage("hi");
        Assert.True(PumpUntil(() => clientChat.Contains((0, "hi")), host, client));
        // Both lists hold both messages in send order, so each manager also raises OnChatMessage
        // for the messages it sent itself.
        var expected = new List<(int, string)> { (client.LocalPlayerId, "hello"), (0, "hi") };
        Assert.Equal(expected, chat);
        Assert.Equal(expected, clientChat);
    }

    [Fact]
    public void JoinWithNoHostRaisesConnectionFailed()
    {
        using var client = new NetworkManager();
        string? reason = null;
        client.OnConnectionFailed += r => reason = r;

        // Connect succeeds with nothing listening; the failure arrives later, during Update,
        // through OnConnectionFailed.
        Assert.True(client.Connect("127.0.0.1", FreeUdpPort()));
        Assert.True(PumpUntil(() => reason != null, client));
    }

    [Fact]
    public void HostRefusesConnectionWithAnotherKey()
    {
        int port = FreeUdpPort();
        using var host = new NetworkManager();
        Assert.True(host.StartHost(port, galaxySeed: 7));

        var listener = new EventBasedNetListener();
        bool rejected = false;
        listener.PeerDisconnectedEvent += (_, info) => rejected = info.Reason == DisconnectReason.ConnectionRejected;
        var stranger = new NetManager(listener);
        Assert.True(stranger.Start());
        try
        {
            var writer = new NetDataWriter();
            // The first string is the key the host compares; a different one gets the peer
            // rejected.
            writer.Put("SomeOtherGame_v1");
            writer.Put("Stranger");
            stranger.Connect("127.0.0.1", port, writer);

            // The stranger's NetManager is not among PumpUntil's managers, so the condition polls
            // its events itself.
            Assert.True(PumpUntil(() => { stranger.PollEvents(); return rejected; }, host));
            Assert.Equal(1, host.PlayerCount);
        }
        finally
        {
            stranger.Stop();
        }
    }
}
