// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): this peer as host or client, with no
// connection of its own. Host side: NetworkManager.RaiseClientDisconnected.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Unity.Netcode
{
    public enum LogLevel
    {
        Developer,
        Normal,
        Error
    }

    public enum NetworkVariableReadPermission
    {
        Everyone
    }

    public enum NetworkVariableWritePermission
    {
        Owner
    }

    public class ServerRpcAttribute : Attribute
    {
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
    }

    public abstract class NetworkTransport : MonoBehaviour
    {
    }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public LogLevel LogLevel = LogLevel.Normal;
        public bool IsHost { get; private set; }
        public bool IsClient { get; private set; }
        public ulong LocalClientId { get; private set; }

        public event Action OnServerStarted;
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;

        private void Awake()
        {
            Singleton = this;
        }

        public bool StartHost()
        {
            IsHost = IsClient = true;
            LocalClientId = 0;
            OnServerStarted?.Invoke();
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public bool StartClient()
        {
            if (NetworkConfig.NetworkTransport == null)
                return false;

            // The client connects at once and keeps local id 0, the host's; in Netcode the server
            // must approve the client and assigns its id.
            IsClient = true;
            OnClientConnectedCallback?.Invoke(LocalClientId);
            return true;
        }

        public void Shutdown(bool _discardMessageQueue = false)
        {
            // Only the flags reset and the argument is ignored; Netcode's Shutdown also ends the
            // session.
            IsHost = IsClient = false;
        }

        //As when the connection to that client (0: the host) is lost
        public void RaiseClientDisconnected(ulong _clientId)
        {
            OnClientDisconnectCallback?.Invoke(_clientId);
        }
    }

    public class NetworkObject : MonoBehaviour
    {
        public ulong OwnerClientId { get; private set; }

        public void SpawnWithOwnership(ulong _clientId)
        {
            //Only the server spawns; here the host is the only server
            if (!NetworkManager.Singleton.IsHost)
                throw new InvalidOperationException("Only the server can spawn network objects");

            OwnerClientId = _clientId;
            foreach (var behaviour in gameObject.components.OfType<NetworkBehaviour>().ToArray())
                behaviour.OnNetworkSpawn();
        }
    }

    public abstract class NetworkBehaviour : MonoBehaviour
    {
        public ulong OwnerClientId => GetComponent<NetworkObject>().OwnerClientId;
        public bool IsOwner => OwnerClientId == NetworkManager.Singleton.LocalClientId;

        public virtual void OnNetworkSpawn()
        {
        }
    }

    public class NetworkVariable<T>
    {
        T value;
        public Action<T, T> OnValueChanged;

        public NetworkVariable(T _value, NetworkVariableReadPermission _readPermission, NetworkVariableWritePermission _writePermission)
        {
            // Both permissions are ignored here; in Netcode they limit who may read and who may
            // set the value.
            value = _value;
        }

        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value))
                    return;

                T previous = this.value;
                this.value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}
