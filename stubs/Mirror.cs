// Stand-in for the Mirror networking library, which cannot be had here: a host and remote clients in
// one process, joined by a loopback transport. Both connection limits are kept: NetworkServer's and the
// transport server's own.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public class NetworkIdentity : MonoBehaviour
    {
        public ulong sceneId;
        public NetworkConnectionToClient connectionToClient;
    }

    public class NetworkConnectionToClient
    {
        public readonly int connectionId;
        public NetworkIdentity identity;

        public NetworkConnectionToClient(int networkConnectionId) { connectionId = networkConnectionId; }

        /// <summary>
        /// Removes the connection and destroys its player at once; in Mirror, Disconnect only asks
        /// the transport, and the cleanup follows its disconnect callback.
        /// </summary>
        public void Disconnect() => NetworkServer.RemoveConnection(this);
    }

    public abstract class NetworkAuthenticator : MonoBehaviour
    {
        public virtual void OnStartServer() { }
    }

    public abstract class Transport : MonoBehaviour
    {
        public static Transport active;
        public abstract void ServerStart();
        public abstract void ServerDisconnect(int connectionId);
        public abstract void ServerStop();
    }

    /// <summary>Stand-in only: remote clients in the same process.</summary>
    public class LoopbackTransport : Transport
    {
        public class Server
        {
            public int maxConnections;
            public readonly HashSet<int> clients = new HashSet<int>();
        }

        Server server;
        int _nextId = 1;

        public override void ServerStart() => server = new Server { maxConnections = NetworkManager.singleton.maxConnections };
        public override void ServerStop() => server = null;
        public override void ServerDisconnect(int connectionId) => server?.clients.Remove(connectionId);

        /// <summary>A remote client connects: its connection on the server, or null when it was refused
        /// or dropped.</summary>
        public NetworkConnectionToClient ClientConnect()
        {
            if (server == null) return null;
            if (server.clients.Count >= server.maxConnections)
            {
                Debug.LogWarning("[Loopback] server full (" + server.maxConnections + "), connection refused");
                return null;
            }
            int id = _nextId++;
            server.clients.Add(id);
            return NetworkServer.OnTransportConnected(id);
        }
    }

    public static class NetworkClient
    {
        public static bool active;
    }

    public static class NetworkServer
    {
        public static bool active;
        public static int maxConnections;
        public static readonly Dictionary<int, NetworkConnectionToClient> connections = new Dictionary<int, NetworkConnectionToClient>();
        /// <summary>Interest management; the stand-in has none.</summary>
        public static object aoi;

        internal static NetworkConnectionToClient OnTransportConnected(int connectionId)
        {
            if (connections.Count >= maxConnections)
            {
                Debug.LogWarning("Server full (" + maxConnections + "), kicked client " + connectionId);
                Transport.active.ServerDisconnect(connectionId);
                return null;
            }
            var conn = new NetworkConnectionToClient(connectionId);
            connections[connectionId] = conn;
            // Adds the player as soon as the transport connects; in Mirror the authenticator runs
            // first, and the player is added only when the client asks for one.
            NetworkManager.singleton.OnServerAddPlayer(conn);
            return connections.ContainsKey(connectionId) ? conn : null;
        }

        public static void AddPlayerForConnection(NetworkConnectionToClient conn, GameObject player)
        {
            // Only links identity and connection both ways; Mirror's version also spawns the
            // object for clients and returns whether it succeeded.
            conn.identity = player.GetComponent<NetworkIdentity>();
            conn.identity.connectionToClient = conn;
        }

        internal static void RemoveConnection(NetworkConnectionToClient conn)
        {
            if (!connections.Remove(conn.connectionId)) return;
            if (Transport.active != null) Transport.active.ServerDisconnect(conn.connectionId);
            if (conn.identity != null) Object.DestroyImmediate(conn.identity.gameObject);
        }
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;

        public int maxConnections = 100;
        public NetworkAuthenticator authenticator;
        public Transport transport;
        public string onlineScene = "Game", offlineScene = "MainMenu";
        string _loadingScene;

        public virtual void Awake()
        {
            singleton = this;
            DontDestroyOnLoad(gameObject);
            Transport.active = transport;
            SceneManager.sceneLoaded += (scene, mode) =>
            {
                if (scene.name != _loadingScene) return;
                _loadingScene = null;
                OnServerSceneChanged(scene.name);
                var host = new NetworkConnectionToClient(0);
                NetworkServer.connections[0] = host;
                OnServerAddPlayer(host);
            };
        }

        /// <summary>Server and client in one: the online scene loads on the next frame, then the host's
        /// own connection is added.</summary>
        public void StartHost()
        {
            NetworkServer.active = true;
            NetworkServer.maxConnections = maxConnections;
            transport.ServerStart();
            NetworkClient.active = true;
            if (authenticator != null) authenticator.OnStartServer();
            _loadingScene = onlineScene;
            SceneManager.LoadScene(onlineScene);
        }

        public void StopHost()
        {
            foreach (var conn in new List<NetworkConnectionToClient>(NetworkServer.connections.Values)) conn.Disconnect();
            NetworkServer.active = NetworkClient.active = false;
            transport.ServerStop();
            SceneManager.LoadScene(offlineScene);
        }

        public virtual void OnServerSceneChanged(string sceneName) { }
        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn) { }
    }
}
