/*
 * Roles a peer takes in a networked session, and its connection states.
 */
namespace StarmadeRemake.Networking;

public enum NetworkRole
{
    None,
    Host,
    Client
}

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected,
    Hosting
}
