/*
 * Runs a LiteNetLib session in which one instance hosts and relays while the others connect as
 * clients, keeping a table of players keyed by integer ID in step across them. StartHost or
 * Connect creates the NetManager and sets the role. Update must then be called every frame,
 * because its PollEvents call delivers the listener callbacks that accept connections, track
 * departures and dispatch received packets. Every packet on the wire is one PacketType byte
 * followed by the packet's own serialization, written through a single shared NetDataWriter.
 * Clients send only to the host, which takes the sender ID from the connection, applies the packet
 * locally and forwards it to every other connected peer. Results reach the game through the public
 * events, and Disconnect or Dispose returns the instance to the idle role.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using Microsoft.Xna.Framework;
using StarmadeRemake.Networking.Packets;

namespace StarmadeRemake.Networking
{
    /// <summary>
    /// Central network manager for multiplayer functionality.
    /// Handles both client and host roles; the host relays packets between clients.
    /// </summary>
    public class NetworkManager : INetEventListener, IDisposable
    {
        // Network configuration
        public const int DefaultPort = 27015;
        /// <summary>
        /// Counts the host's own entry, since the host is stored in _players too, so
        /// OnConnectionRequest admits at most seven remote clients.
        /// </summary>
        public const int MaxPlayers = 8;
        /// <summary>
        /// Sent as the first string of every connection request, and OnConnectionRequest rejects
        /// any request whose first string differs, so both sides must use the same value.
        /// </summary>
        public const string GameKey = "StarmadeRemake_v1";

        // Core components
        private NetManager _netManager;
        /// <summary>
        /// Player table keyed by player ID. On the host it holds its own entry at key 0 plus one
        /// entry per accepted peer. On a client it is rebuilt from JoinAccept and then updated by
        /// join and disconnect packets.
        /// </summary>
        private readonly Dictionary<int, NetworkedPlayer> _players = new();
        private NetworkRole _role = NetworkRole.None;
        private ConnectionState _connectionState = ConnectionState.Disconnected;

        // Local player info
        private int _localPlayerId = -1;
        private string _localPlayerName = "Player";

        // Game state
        private int _galaxySeed;
        private float _gameTime;
        /// <summary>
        /// Next ID the host hands out. It only grows while hosting, so an ID is not reused after
        /// its player leaves, and BecomeHost resets it to one past the highest key.
        /// </summary>
        private int _nextPlayerId = 1; // Host uses 0, clients get assigned IDs

        // Pending host migration
        private bool _hostMigrationPending;
        /// <summary>
        /// Seconds left before PerformHostMigration runs; Update counts it down only while
        /// _hostMigrationPending is set.
        /// </summary>
        private float _hostMigrationTimer;
        private const float HostMigrationTimeout = 5f;

        // Time synchronization
        private float _serverTimeOffset;
        private const int MaxTimeSamples = 10;
        /// <summary>
        /// Most recent (local, server) time pairs, capped at MaxTimeSamples, from which
        /// UpdateServerTimeOffset averages the offset.
        /// </summary>
        private readonly Queue<(float localTime, float serverTime)> _timeSamples = new();

        // Packet serialization buffers
        private readonly NetDataWriter _writer = new();
        private readonly NetDataReader _reader = new();

        /// <summary>
        /// Event fired when a player joins (host) or is confirmed joined (client)
        /// </summary>
        public event Action<NetworkedPlayer> OnPlayerJoined;

        /// <summary>
        /// Event fired when a player leaves
        /// </summary>
        public event Action<NetworkedPlayer> OnPlayerLeft;

        /// <summary>
        /// Event fired when a chat message is received
        /// </summary>
        public event Action<int, string> OnChatMessage;

        /// <summary>
        /// Event fired when connection fails
        /// </summary>
        public event Action<string> OnConnectionFailed;

        /// <summary>
        /// Event fired when successfully connected
        /// </summary>
        public event Action OnConnected;

        /// <summary>
        /// Event fired when disconnected
        /// </summary>
        public event Action OnDisconnected;

        /// <summary>
        /// Event fired when remote player state is received
        /// </summary>
        public event Action<NetworkedPlayer> OnPlayerStateReceived;

        /// <summary>
        /// Event fired when ship block change is received
        /// </summary>
        public event Action<int, int, Vector3, ushort> OnShipBlockChanged;

        /// <summary>
        /// Event fired when host migration occurs
        /// </summary>
        public event Action<int> OnHostMigration;

        /// <summary>
        /// Event fired when game starts
        /// </summary>
        public event Action<int> OnGameStart;

        /// <summary>
        /// Event fired when full ship data is received (for joining players)
        /// </summary>
        public event Action<int, byte[]> OnShipDataReceived;

        #region Properties

        public NetworkRole Role => _role;
        public ConnectionState State => _connectionState;
        /// <summary>
        /// True both for a client whose connection has completed and for a host, but not while a
        /// client is still Connecting.
        /// </summary>
        public bool IsConnected => _connectionState == ConnectionState.Connected || _connectionState == ConnectionState.Hosting;
        public bool IsHost => _role == NetworkRole.Host;
        public bool IsClient => _role == NetworkRole.Client;
        public bool IsMultiplayer => _role != NetworkRole.None;
        public int LocalPlayerId => _localPlayerId;
        public string LocalPlayerName => _localPlayerName;
        public int GalaxySeed => _galaxySeed;
        public float GameTime => _gameTime;
        public float ServerTimeOffset => _serverTimeOffset;
        public IReadOnlyDictionary<int, NetworkedPlayer> Players => _players;
        public int PlayerCount => _players.Count;

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets the local player name
        /// </summary>
        public void SetPlayerName(string name)
        {
            // Null, empty or whitespace-only input falls back to "Player", and anything else is
            // trimmed, so "  Nova " becomes "Nova". The name is read when StartHost adds the host
            // entry or when Connect sends the request, so set it before those calls.
            _localPlayerName = string.IsNullOrWhiteSpace(name) ? "Player" : name.Trim();
        }

        /// <summary>
        /// Starts hosting a server
        /// </summary>
        public bool StartHost(int port = DefaultPort, int galaxySeed = 0)
        {
            // A second StartHost or Connect while a role is active returns false and leaves the
            // current session untouched; call Disconnect first.
            if (_role != NetworkRole.None)
                return false;

            // The instance itself is passed as the listener, so every LiteNetLib event lands in
            // the INetEventListener methods below. UpdateTime is in milliseconds, and a peer that
            // stays silent for the 10000 ms DisconnectTimeout is dropped.
            _netManager = new NetManager(this)
            {
                AutoRecycle = true,
                UpdateTime = 15, // 15ms = ~66 tick rate
                DisconnectTimeout = 10000
            };

            // If the port cannot be bound, the manager is discarded and role and state stay at
            // None and Disconnected.
            if (!_netManager.Start(port))
            {
                _netManager = null;
                return false;
            }

            _role = NetworkRole.Host;
            _connectionState = ConnectionState.Hosting;
            // A seed of 0 means none was given, so a random one is drawn; any other value is used
            // as is.
            _galaxySeed = galaxySeed != 0 ? galaxySeed : new Random().Next();
            _gameTime = 0;
            _localPlayerId = 0; // Host is always player 0

            // Add self as player
            var hostPlayer = new NetworkedPlayer(0, _localPlayerName, isLocal: true);
            // The host's entry has no Peer, which is how the relay loops and TryGetPeerPlayerId
            // skip it.
            _players[0] = hostPlayer;

            return true;
        }

        /// <summary>
        /// Connects to a server
        /// </summary>
        public bool Connect(string address, int port = DefaultPort)
        {
            if (_role != NetworkRole.None)
                return false;

            _netManager = new NetManager(this)
            {
                AutoRecycle = true,
                UpdateTime = 15,
                DisconnectTimeout = 10000
            };

            // Start without a port binds any free local port, since a client only needs an
            // outgoing socket.
            if (!_netManager.Start())
            {
                _netManager = null;
                return false;
            }

            _role = NetworkRole.Client;
            // The state stays Connecting until OnPeerConnected. A true return only means the
            // attempt was started; a failure arrives later through OnPeerDisconnected.
            _connectionState = ConnectionState.Connecting;

            // Send connection request with game key
            _writer.Reset();
            // Order matters: OnConnectionRequest reads the key first and the name second from this
            // same data.
            _writer.Put(GameKey);
            _writer.Put(_localPlayerName);
            _netManager.Connect(address, port, _writer);

            return true;
        }

        /// <summary>
        /// Disconnects from the current session
        /// </summary>
        public void Disconnect()
        {
            if (_netManager != null)
            {
                // Send disconnect notification
                if (_role == NetworkRole.Host)
                {
                    // Only the host announces its departure, under its own ID 0. This must run
                    // before _netManager is stopped and cleared, because BroadcastPacket does
                    // nothing once _netManager is null.
                    BroadcastPacket(new PlayerDisconnectPacket { PlayerId = _localPlayerId }, DeliveryMethod.ReliableOrdered);
                }

                _netManager.Stop();
                _netManager = null;
            }

            // Everything is reset even when no manager existed, and OnDisconnected fires in both
            // cases, so calling Disconnect twice raises the event twice.
            _players.Clear();
            _role = NetworkRole.None;
            _connectionState = ConnectionState.Disconnected;
            _localPlayerId = -1;
            OnDisconnected?.Invoke();
        }

        /// <summary>
        /// Updates network state - call every frame
        /// </summary>
        public void Update(float deltaTime)
        {
            // LiteNetLib delivers connection, disconnect, latency and receive callbacks from
            // PollEvents, so nothing arrives unless Update is called.
            _netManager?.PollEvents();

            // Update game time
            if (IsHost)
            {
                // Only the host advances game time. Clients take theirs from JoinAccept and
                // GameStart packets. This value is the timestamp put on outgoing player state.
                _gameTime += deltaTime;
            }

            // Handle host migration timeout
            if (_hostMigrationPending)
            {
                // Example: with the 5 second timeout and 0.016 s frames, migration runs on the
                // 313th Update after the timer was set.
                _hostMigrationTimer -= deltaTime;
                if (_hostMigrationTimer <= 0)
                {
                    PerformHostMigration();
                }
            }
        }

        /// <summary>
        /// Performs host migration - elects new host from existing players
        /// </summary>
        private void PerformHostMigration()
        {
            // Cleared first so Update does not run the migration again on the next frame.
            _hostMigrationPending = false;

            // Find the player with lowest ID
            int newHostId = int.MaxValue;
            // Picks the lowest ID among remote entries; the local entry is skipped here and
            // compared separately below.
            foreach (var player in _players.Values)
            {
                if (!player.IsLocal && player.Id < newHostId)
                {
                    newHostId = player.Id;
                }
            }

            // If we have lowest ID (or no other players), become host
            if (_localPlayerId < newHostId || newHostId == int.MaxValue)
            {
                // Example: local ID 2 with remote IDs 3 and 5 gives newHostId 3, so this instance
                // becomes host; with a remote ID 1 it stays a client. When no remote entries
                // remain, newHostId stays int.MaxValue and this instance becomes host alone.
                BecomeHost();
            }

            // The argument is evaluated after BecomeHost has moved _localPlayerId to 0, so it
            // reports 0 when this instance took over.
            OnHostMigration?.Invoke(_localPlayerId < newHostId ? _localPlayerId : newHostId);
        }

        /// <summary>
        /// Converts this instance to a host
        /// </summary>
        private void BecomeHost()
        {
            // An instance that is already hosting has nothing to change.
            if (_role == NetworkRole.Host)
                return;

            _role = NetworkRole.Host;
            _connectionState = ConnectionState.Hosting;

            // Take over ID 0 by host convention
            if (_localPlayerId != 0)
            {
                // Move to ID 0
                var oldPlayer = _players.GetValueOrDefault(0);
                if (oldPlayer != null)
                {
                    _players.Remove(0);
                    _players[_localPlayerId] = oldPlayer;
                }

                // Re-add ourselves as 0
                var localPlayer = _players[_localPlayerId];
                // By host convention the host's own entry sits at key 0, so the local entry is
                // rekeyed there and _localPlayerId follows it.
                _players.Remove(_localPlayerId);
                _players[0] = localPlayer;
                _localPlayerId = 0;
            }

            // Fresh IDs start above every existing key so none collides; keys {0, 3, 7} give 8.
            _nextPlayerId = _players.Keys.Max() + 1;
        }

        /// <summary>
        /// Updates server time offset based on packet timestamp
        /// </summary>
        public void UpdateServerTimeOffset(float localTime, float serverTime)
        {
            // Each call adds one sample and drops the oldest beyond MaxTimeSamples, so the offset
            // is a moving average over at most 10 samples.
            _timeSamples.Enqueue((localTime, serverTime));
            while (_timeSamples.Count > MaxTimeSamples)
                _timeSamples.Dequeue();

            if (_timeSamples.Count > 0)
            {
                float sum = 0;
                foreach (var sample in _timeSamples)
                    sum += sample.serverTime - sample.localTime;
                // Example: samples (10.0, 10.5) and (11.0, 11.3) give differences 0.5 and 0.3, an
                // offset of 0.4.
                _serverTimeOffset = sum / _timeSamples.Count;
            }
        }

        /// <summary>
        /// Gets estimated server time for interpolation
        /// </summary>
        public float GetEstimatedServerTime(float localTime)
        {
            // With an offset of 0.4, local time 20.0 maps to an estimated server time of 20.4;
            // before any sample the offset is 0 and local time is returned unchanged.
            return localTime + _serverTimeOffset;
        }

        #endregion

        #region Packet Sending

        /// <summary>
        /// Broadcasts a packet to all connected clients
        /// </summary>
        public void BroadcastPacket<T>(T packet, DeliveryMethod deliveryMethod) where T : INetPacket
        {
            // Does nothing when no session is running. SendToAll reaches every connected peer,
            // which on a client is only the host.
            if (_netManager == null) return;

            _writer.Reset();
            // Wire layout shared by every send path: one PacketType byte, then the packet body,
            // which OnNetworkReceive reads back in the same order. The shared writer is reset
            // first, so each packet is built and sent before anything else writes to it.
            _writer.Put((byte)packet.PacketType);
            packet.Serialize(_writer);

            _netManager.SendToAll(_writer, deliveryMethod);
        }

        /// <summary>
        /// Sends a packet to a specific peer
        /// </summary>
        public void SendPacket<T>(NetPeer peer, T packet, DeliveryMethod deliveryMethod) where T : INetPacket
        {
            // Writes the same type-byte-plus-body layout as BroadcastPacket into the shared
            // writer, with the caller supplying the peer.
            _writer.Reset();
            _writer.Put((byte)packet.PacketType);
            packet.Serialize(_writer);

            peer.Send(_writer, deliveryMethod);
        }

        /// <summary>
        /// Sends a packet to the host
        /// </summary>
        public void SendToHost<T>(T packet, DeliveryMethod deliveryMethod) where T : INetPacket
        {
            // A host has no single upstream peer, so this sends only as a client. There the host
            // is the manager's first peer, because Connect opens a single connection.
            if (_netManager == null || !IsClient) return;

            var hostPeer = _netManager.FirstPeer;
            if (hostPeer != null)
                SendPacket(hostPeer, packet, deliveryMethod);
        }

        /// <summary>
        /// Sends local player state to all players
        /// </summary>
        public void SendPlayerState(Vector3 position, Quaternion rotation, Vector3 velocity, byte thrusterState, int currentStarSeed)
        {
            var packet = new PlayerStatePacket
            {
                PlayerId = _localPlayerId,
                Position = position,
                Rotation = rotation,
                Velocity = velocity,
                ThrusterState = thrusterState,
                Timestamp = _gameTime,
                CurrentStarSeed = currentStarSeed
            };

            // Update local player state
            if (_players.TryGetValue(_localPlayerId, out var localPlayer))
            {
                // Keeps the local entry current. On the host, JoinAccept packets built for later
                // joiners read position, rotation and star seed from these entries.
                localPlayer.Position = position;
                localPlayer.Rotation = rotation;
                localPlayer.Velocity = velocity;
                localPlayer.CurrentStarSeed = currentStarSeed;
            }

            // The host broadcasts directly while a client sends to the host, which relays it; with
            // no role only the local entry changes.
            if (IsHost)
            {
                BroadcastPacket(packet, DeliveryMethod.Unreliable);
            }
            else if (IsClient)
            {
                SendToHost(packet, DeliveryMethod.Unreliable);
            }
        }

        /// <summary>
        /// Sends a chat message
        /// </summary>
        public void SendChatMessage(string message)
        {
            var packet = new ChatMessagePacket
            {
                PlayerId = _localPlayerId,
                Message = message
            };

            if (IsHost)
            {
                BroadcastPacket(packet, DeliveryMethod.ReliableOrdered);
            }
            else if (IsClient)
            {
                SendToHost(packet, DeliveryMethod.ReliableOrdered);
            }
            // Raised locally for the sender as well, because the host's relay skips the peer a
            // message came from and the host's own broadcast does not come back to it. It fires
            // even with no role.
            OnChatMessage?.Invoke(_localPlayerId, message);
        }

        /// <summary>
        /// Sends ship block change notification
        /// </summary>
        public void SendShipBlockChange(Vector3 blockPosition, ushort blockTypeId)
        {
            var packet = new ShipBlockChangePacket
            {
                PlayerId = _localPlayerId,
                BlockPosition = blockPosition,
                BlockTypeId = blockTypeId
            };

            // Block changes use reliable ordered delivery, so each change arrives in the order
            // sent. The sender does not raise OnShipBlockChanged for its own change.
            if (IsHost)
            {
                BroadcastPacket(packet, DeliveryMethod.ReliableOrdered);
            }
            else if (IsClient)
            {
                SendToHost(packet, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>
        /// Sends warp initiation
        /// </summary>
        public void SendWarpInitiate(int targetStarSeed, Vector3 targetPosition)
        {
            var packet = new WarpPacket
            {
                PlayerId = _localPlayerId,
                IsComplete = false,
                TargetStarSeed = targetStarSeed,
                TargetPosition = targetPosition
            };

            // Starting a warp only marks the player as warping on receivers; the position changes
            // when SendWarpComplete arrives.
            if (IsHost)
            {
                BroadcastPacket(packet, DeliveryMethod.ReliableOrdered);
            }
            else if (IsClient)
            {
                SendToHost(packet, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>
        /// Sends warp completion notification
        /// </summary>
        public void SendWarpComplete(int arrivedStarSeed, Vector3 position)
        {
            // IsComplete true makes receivers move the player to the arrived star and position and
            // clear the warping flag.
            var packet = new WarpPacket
            {
                PlayerId = _localPlayerId,
                IsComplete = true,
                TargetStarSeed = arrivedStarSeed,
                TargetPosition = position
            };

            if (IsHost)
            {
                BroadcastPacket(packet, DeliveryMethod.ReliableOrdered);
            }
            else if (IsClient)
            {
                SendToHost(packet, DeliveryMethod.ReliableOrdered);
            }
        }

        /// <summary>
        /// Triggers game start (host only)
        /// </summary>
        public void SendGameStart(int startingStarSeed)
        {
            // Only the host starts the game; clients learn of it in HandleGameStart.
            if (!IsHost) return;

            var packet = new GameStartPacket
            {
                GalaxySeed = _galaxySeed,
                GameTime = _gameTime,
                StartingStarSeed = startingStarSeed
            };

            // Set all players to start at starting star
            foreach (var player in _players.Values)
            {
                // The host updates its own table here because its broadcast does not return to it;
                // clients do the same in HandleGameStart.
                player.CurrentStarSeed = startingStarSeed;
            }

            BroadcastPacket(packet, DeliveryMethod.ReliableOrdered);
        }

        /// <summary>
        /// Sends serialized ship data to the other players (for joining)
        /// </summary>
        public void SendShipData(byte[] serializedShipData)
        {
            var packet = new ShipFullSyncPacket
            {
                PlayerId = _localPlayerId,
                ShipData = serializedShipData
            };

            // The host relays a client's ship data to the others but not back to the original
            // sender.
            if (IsHost)
            {
                BroadcastPacket(packet, DeliveryMethod.ReliableOrdered);
            }
            else if (IsClient)
            {
                SendToHost(packet, DeliveryMethod.ReliableOrdered);
            }
        }

        #endregion

        #region INetEventListener Implementation

        /// <summary>
        /// Fires for the outgoing connection on a client; on the host, joins are handled in
        /// OnConnectionRequest.
        /// </summary>
        public void OnPeerConnected(NetPeer peer)
        {
            if (!IsHost && IsClient)
            {
                _connectionState = ConnectionState.Connected;
                OnConnected?.Invoke();
            }
        }

        public void OnPeerDisconnected(NetPeer peer, DisconnectInfo disconnectInfo)
        {
            if (IsHost)
            {
                // Find and remove the player
                NetworkedPlayer leftPlayer = null;
                // Matches the departing peer to its entry. Remove is followed at once by break, so
                // the dictionary is not enumerated after it changes.
                foreach (var kvp in _players)
                {
                    if (kvp.Value.Peer == peer)
                    {
                        leftPlayer = kvp.Value;
                        _players.Remove(kvp.Key);
                        break;
                    }
                }

                if (leftPlayer != null)
                {
                    // Clients drop the entry when they receive this packet; the host's own table
                    // was already updated above.
                    BroadcastPacket(new PlayerDisconnectPacket { PlayerId = leftPlayer.Id },
                        DeliveryMethod.ReliableOrdered);
                    OnPlayerLeft?.Invoke(leftPlayer);
                }
            }
            else if (IsClient)
            {
                // Check if host disconnected - trigger host migration
                bool isHostDisconnect = false;
                // Migration starts only when the entry at ID 0 holds this peer and the table has
                // more than one entry; otherwise the client drops back to idle.
                foreach (var player in _players.Values)
                {
                    if (player.Peer == peer && player.Id == 0)
                    {
                        isHostDisconnect = true;
                        break;
                    }
                }

                if (isHostDisconnect && _players.Count > 1)
                {
                    // Start host migration process
                    _hostMigrationPending = true;
                    _hostMigrationTimer = HostMigrationTimeout;
                    // The old host's entry is removed now so PerformHostMigration does not count
                    // it when electing.
                    _players.Remove(0);
                }
                else
                {
                    _connectionState = ConnectionState.Disconnected;
                    _role = NetworkRole.None;
                    _players.Clear();
                    OnDisconnected?.Invoke();
                    // ConnectionFailed is the reason LiteNetLib reports when a connection was
                    // never established, so it is raised as a failure on top of OnDisconnected.
                    if (disconnectInfo.Reason == DisconnectReason.ConnectionFailed)
                        OnConnectionFailed?.Invoke("no answer from host");
                }
            }
        }

        public void OnNetworkError(System.Net.IPEndPoint endPoint, System.Net.Sockets.SocketError socketError)
        {
        }

        public void OnNetworkReceive(NetPeer peer, NetPacketReader reader, byte channelNumber,
            DeliveryMethod deliveryMethod)
        {
            try
            {
                // The first byte selects the handler, matching the layout written by
                // BroadcastPacket and SendPacket. Any exception while reading or handling is
                // caught, so a malformed packet is dropped and the session goes on.
                var packetType = (PacketType)reader.GetByte();
                HandlePacket(peer, packetType, reader);
            }
            catch (Exception)
            {
            }
        }

        public void OnNetworkReceiveUnconnected(System.Net.IPEndPoint remoteEndPoint, NetPacketReader reader,
            UnconnectedMessageType messageType)
        {
            // Not used for this game
        }

        /// <summary>
        /// Stores the latest latency LiteNetLib reports on the entry holding this peer.
        /// </summary>
        public void OnNetworkLatencyUpdate(NetPeer peer, int latency)
        {
            // Update player latency for interpolation
            foreach (var player in _players.Values)
            {
                if (player.Peer == peer)
                {
                    player.Latency = latency;
                    break;
                }
            }
        }

        public void OnConnectionRequest(ConnectionRequest request)
        {
            // Only a host accepts connections; requests reaching a client are rejected.
            if (!IsHost)
            {
                request.Reject();
                return;
            }

            // The count includes the host's entry, so with 7 clients already joined the next
            // request is rejected.
            if (_players.Count >= MaxPlayers)
            {
                request.Reject();
                return;
            }

            // Read connection data
            var data = request.Data;
            // Read in the order Connect wrote them: game key, then player name.
            string gameKey = data.GetString();
            string playerName = data.GetString();

            if (gameKey != GameKey)
            {
                request.Reject();
                return;
            }

            // Accept connection
            var peer = request.Accept();
            // IDs come from a counter, so a client that rejoins gets a new ID.
            int playerId = _nextPlayerId++;

            // Create player entry
            var newPlayer = new NetworkedPlayer(playerId, playerName, isLocal: false)
            {
                Peer = peer
            };
            _players[playerId] = newPlayer;

            // Send join accept with all players
            var acceptPacket = new JoinAcceptPacket
            {
                AssignedPlayerId = playerId,
                GalaxySeed = _galaxySeed,
                GameTime = _gameTime
            };

            // The list includes the new player itself, which lets the client find its own entry by
            // AssignedPlayerId.
            foreach (var player in _players.Values)
            {
                acceptPacket.Players.Add(new JoinAcceptPacket.PlayerInfo
                {
                    Id = player.Id,
                    Name = player.Name,
                    CurrentStarSeed = player.CurrentStarSeed,
                    Position = player.Position,
                    Rotation = player.Rotation
                });
            }

            // JoinAccept goes to the new peer before PlayerJoined goes to the others, both
            // reliable ordered.
            SendPacket(peer, acceptPacket, DeliveryMethod.ReliableOrdered);

            // Notify other players
            var joinedPacket = new PlayerJoinedPacket
            {
                PlayerId = playerId,
                PlayerName = playerName
            };

            foreach (var player in _players.Values)
            {
                // Skips the host's own entry, which has no peer, and the new player, who already
                // learned of itself from JoinAccept.
                if (player.Peer != null && player.Peer != peer)
                {
                    SendPacket(player.Peer, joinedPacket, DeliveryMethod.ReliableOrdered);
                }
            }

            // On the host this event fires on acceptance; on clients it fires from
            // HandlePlayerJoined.
            OnPlayerJoined?.Invoke(newPlayer);
        }

        #endregion

        #region Packet Handlers

        private void HandlePacket(NetPeer peer, PacketType type, NetPacketReader reader)
        {
            // JoinAccept, PlayerJoined and GameStart only come from the host, so a host ignores
            // them; types not listed are dropped.
            switch (type)
            {
                case PacketType.JoinAccept:
                    if (!IsHost)
                        HandleJoinAccept(reader);
                    break;

                case PacketType.PlayerJoined:
                    if (!IsHost)
                        HandlePlayerJoined(reader);
                    break;

                case PacketType.PlayerDisconnect:
                    HandlePlayerDisconnect(reader);
                    break;

                case PacketType.GameStart:
                    if (!IsHost)
                        HandleGameStart(reader);
                    break;

                case PacketType.PlayerState:
                    HandlePlayerState(peer, reader);
                    break;

                case PacketType.ShipBlockChange:
                    HandleShipBlockChange(peer, reader);
                    break;

                case PacketType.ChatMessage:
                    HandleChatMessage(peer, reader);
                    break;

                case PacketType.ShipFullSync:
                    HandleShipFullSync(peer, reader);
                    break;

                case PacketType.Warp:
                    HandleWarp(peer, reader);
                    break;
            }
        }

        private void HandleJoinAccept(NetPacketReader reader)
        {
            var packet = new JoinAcceptPacket();
            packet.Deserialize(reader);

            // Adopts the ID, seed and clock the host assigned; the local entry is the one whose ID
            // equals AssignedPlayerId.
            _localPlayerId = packet.AssignedPlayerId;
            _galaxySeed = packet.GalaxySeed;
            _gameTime = packet.GameTime;

            // Initialize all players
            _players.Clear();
            // The table is replaced wholesale, so earlier entries are discarded, and no join event
            // fires for these players.
            foreach (var info in packet.Players)
            {
                var player = new NetworkedPlayer(info.Id, info.Name, info.Id == _localPlayerId)
                {
                    CurrentStarSeed = info.CurrentStarSeed,
                    Position = info.Position,
                    Rotation = info.Rotation
                };
                _players[info.Id] = player;
            }
        }

        private void HandleGameStart(NetPacketReader reader)
        {
            var packet = new GameStartPacket();
            packet.Deserialize(reader);

            // The clock is resynchronized to the host's game time at start.
            _gameTime = packet.GameTime;

            // Set all players to start at starting star
            foreach (var player in _players.Values)
            {
                player.CurrentStarSeed = packet.StartingStarSeed;
            }

            OnGameStart?.Invoke(packet.StartingStarSeed);
        }

        private void HandlePlayerJoined(NetPacketReader reader)
        {
            var packet = new PlayerJoinedPacket();
            packet.Deserialize(reader);

            // A join for an ID already in the table is ignored, so a repeated packet does not
            // raise OnPlayerJoined twice.
            if (!_players.ContainsKey(packet.PlayerId))
            {
                var player = new NetworkedPlayer(packet.PlayerId, packet.PlayerName, isLocal: false);
                _players[packet.PlayerId] = player;
                OnPlayerJoined?.Invoke(player);
            }
        }

        private void HandlePlayerDisconnect(NetPacketReader reader)
        {
            // The host tracks departures through its own peer connections
            if (IsHost)
                return;

            var packet = new PlayerDisconnectPacket();
            packet.Deserialize(reader);

            // An unknown ID, including one already removed, does nothing.
            if (_players.TryGetValue(packet.PlayerId, out var player))
            {
                _players.Remove(packet.PlayerId);
                OnPlayerLeft?.Invoke(player);
            }
        }

        private void HandlePlayerState(NetPeer peer, NetPacketReader reader)
        {
            var packet = new PlayerStatePacket();
            packet.Deserialize(reader);

            if (IsHost)
            {
                // On the host the sender's ID comes from its connection and overwrites whatever
                // PlayerId the packet carried; packets from a peer with no entry are dropped.
                if (!TryGetPeerPlayerId(peer, out int senderId))
                    return;
                packet.PlayerId = senderId;
            }

            if (_players.TryGetValue(packet.PlayerId, out var player))
            {
                player.Position = packet.Position;
                player.Rotation = packet.Rotation;
                player.Velocity = packet.Velocity;
                player.ThrusterState = packet.ThrusterState;
                player.LastUpdateTime = packet.Timestamp;
                player.CurrentStarSeed = packet.CurrentStarSeed;

                // On a client the packet's own PlayerId selects the entry, since it arrives from
                // the host.
                OnPlayerStateReceived?.Invoke(player);
            }

            // Relay to other clients if host
            if (IsHost && packet.PlayerId != _localPlayerId)
            {
                // The packet, carrying the sender ID set above, is reserialized for each recipient
                // because the shared writer is reset per send. The sender's peer and the host's
                // entry are skipped.
                foreach (var otherPlayer in _players.Values)
                {
                    if (otherPlayer.Peer != null && otherPlayer.Peer != peer)
                    {
                        _writer.Reset();
                        _writer.Put((byte)PacketType.PlayerState);
                        packet.Serialize(_writer);
                        otherPlayer.Peer.Send(_writer, DeliveryMethod.Unreliable);
                    }
                }
            }
        }

        private void HandleChatMessage(NetPeer peer, NetPacketReader reader)
        {
            var packet = new ChatMessagePacket();
            packet.Deserialize(reader);

            if (IsHost)
            {
                if (!TryGetPeerPlayerId(peer, out int senderId))
                    return;
                packet.PlayerId = senderId;
            }

            // Fires on the host for messages from clients and on clients for messages the host
            // sent or relayed.
            OnChatMessage?.Invoke(packet.PlayerId, packet.Message);

            // Relay to other clients if host
            if (IsHost)
            {
                foreach (var player in _players.Values)
                {
                    if (player.Peer != null && player.Peer != peer)
                    {
                        _writer.Reset();
                        _writer.Put((byte)PacketType.ChatMessage);
                        packet.Serialize(_writer);
                        player.Peer.Send(_writer, DeliveryMethod.ReliableOrdered);
                    }
                }
            }
        }

        private void HandleShipBlockChange(NetPeer peer, NetPacketReader reader)
        {
            var packet = new ShipBlockChangePacket();
            packet.Deserialize(reader);

            if (IsHost)
            {
                if (!TryGetPeerPlayerId(peer, out int senderId))
                    return;
                packet.PlayerId = senderId;
            }

            // A constant 0 is passed as the second argument.
            OnShipBlockChanged?.Invoke(packet.PlayerId, 0, packet.BlockPosition, packet.BlockTypeId);

            // Relay to other clients if host
            if (IsHost)
            {
                // Relays the block change, with the sender ID set above, to every connected peer
                // except the one it came from.
                foreach (var player in _players.Values)
                {
                    if (player.Peer != null && player.Peer != peer)
                    {
                        _writer.Reset();
                        _writer.Put((byte)PacketType.ShipBlockChange);
                        packet.Serialize(_writer);
                        player.Peer.Send(_writer, DeliveryMethod.ReliableOrdered);
                    }
                }
            }
        }

        private void HandleShipFullSync(NetPeer peer, NetPacketReader reader)
        {
            var packet = new ShipFullSyncPacket();
            packet.Deserialize(reader);

            if (IsHost)
            {
                if (!TryGetPeerPlayerId(peer, out int senderId))
                    return;
                packet.PlayerId = senderId;
            }

            OnShipDataReceived?.Invoke(packet.PlayerId, packet.ShipData);

            // Relay to other clients if host
            if (IsHost && packet.PlayerId != _localPlayerId)
            {
                foreach (var player in _players.Values)
                {
                    // Excludes both the sending peer and any entry with the sender's ID.
                    if (player.Peer != null && player.Peer != peer && player.Id != packet.PlayerId)
                    {
                        _writer.Reset();
                        _writer.Put((byte)PacketType.ShipFullSync);
                        packet.Serialize(_writer);
                        player.Peer.Send(_writer, DeliveryMethod.ReliableOrdered);
                    }
                }
            }
        }

        private void HandleWarp(NetPeer peer, NetPacketReader reader)
        {
            var packet = new WarpPacket();
            packet.Deserialize(reader);

            if (IsHost)
            {
                if (!TryGetPeerPlayerId(peer, out int senderId))
                    return;
                packet.PlayerId = senderId;
            }

            // Update player's warp state
            if (_players.TryGetValue(packet.PlayerId, out var player))
            {
                // A completed warp moves the player and clears the flag. A started one records
                // only the target star, leaving position and current star as they were.
                if (packet.IsComplete)
                {
                    player.CurrentStarSeed = packet.TargetStarSeed;
                    player.Position = packet.TargetPosition;
                    player.IsWarping = false;
                }
                else
                {
                    player.IsWarping = true;
                    player.WarpTargetStarSeed = packet.TargetStarSeed;
                }
            }

            // Relay to other clients if host
            if (IsHost)
            {
                foreach (var p in _players.Values)
                {
                    if (p.Peer != null && p.Peer != peer)
                    {
                        _writer.Reset();
                        _writer.Put((byte)PacketType.Warp);
                        packet.Serialize(_writer);
                        p.Peer.Send(_writer, DeliveryMethod.ReliableOrdered);
                    }
                }
            }
        }

        /// <summary>
        /// Finds the player ID assigned to a connected peer
        /// </summary>
        private bool TryGetPeerPlayerId(NetPeer peer, out int playerId)
        {
            // Linear scan over all entries; entries without a peer, such as the host's own, never
            // match.
            foreach (var player in _players.Values)
            {
                if (player.Peer != null && player.Peer == peer)
                {
                    playerId = player.Id;
                    return true;
                }
            }

            // With no matching entry, -1 is returned along with false.
            playerId = -1;
            return false;
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // Disposing ends any session through Disconnect, which also raises OnDisconnected.
            Disconnect();
        }

        #endregion
    }
}
