/*
 * Links Steam lobbies from Facepunch Steamworks to Unity Netcode and tracks lobby members as
 * player slots with UI cards. Hosting starts a Netcode host and then creates a lobby; joining goes
 * through a Steam join request, and entering the lobby starts a Netcode client aimed at the
 * owner's Steam id. Member join and leave events update slots: a leave sets AwaitReconnect, which
 * runs the ConnectionTimeout coroutine here, and when it runs out the slot goes back to an invite
 * card. Disconnect leaves the lobby, destroys the cards, clears the slots and shuts Netcode down.
 */
using System.Collections;
using System.Collections.Generic;
using Netcode.Transports.Facepunch;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using Unity.Netcode;
using TMPro;
using UnityEngine.UI;
using System.Linq;


public class GameNetworkManager : MonoBehaviour
{
    //Instance
    public static GameNetworkManager Singleton
    {
        get; private set;
    }

    //Refereneces
    [SerializeField] TMP_Text membersList;
    [SerializeField] GameObject memberItem;
    [SerializeField] Transform memberItemSpawnLocation;
    [SerializeField] CharacterInfoDictionary Characters;
    /// <summary>
    /// Slot records; a filled slot's clientId is its list index, and an emptied slot's clientId is
    /// maxMembers, which marks it for reuse by AddPlayerData.
    /// </summary>
    [SerializeField] List<PlayerNetworkData> playerData = new List<PlayerNetworkData>();
    [SerializeField] CanvasGroup buttonCanvas = null;
    /// <summary>
    /// Lobby size passed to CreateLobbyAsync, and also the clientId value that marks an empty slot.
    /// </summary>
    int maxMembers = 4;

    //Variables
    public Lobby? CurrentLobby { get; private set; }
    FacepunchTransport transport = default;
    /// <summary>
    /// Netcode's client id for the host; a disconnect with this id tears the whole session down.
    /// </summary>
    static ulong UNET_HOST_CLIENT_ID = 0;

    #region Unity Messages

    private void Awake()
    {
        //Instance Init
        if (!Singleton)
            Singleton = this;
        else
        {
            // A duplicate removes its own GameObject and returns before DontDestroyOnLoad, so only
            // the first instance persists across scenes.
            Destroy(gameObject);
            return;
        }

        DontDestroyOnLoad(gameObject);
    }
    private void Start()
    {
        // A direct cast throws if another transport type is configured, so the null check below
        // only catches a missing transport.
        transport = (FacepunchTransport)NetworkManager.Singleton.NetworkConfig.NetworkTransport;
        // Client connect and disconnect callbacks are not hooked here; StartClient adds them and
        // OnClientDisconnected removes them.
        NetworkManager.Singleton.OnServerStarted += OnServerStarted;

        //Transport
        if (transport == null)
            Debug.LogError("Could not locate FacepunchTransport!", this);

        //Steam Callbacks
        SteamMatchmaking.OnLobbyCreated += OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered += OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated += OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite += OnLobbyInvite;

        SteamFriends.OnGameLobbyJoinRequested += OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined += OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave += OnLobbyMemberLeave;

        for (int i = 0; i < maxMembers; i++)
        {
            PlayerNetworkData placeholderData = new PlayerNetworkData();
            placeholderData.steamId = 0;
            placeholderData.steamName = "Empty";
            placeholderData.steamAvatar = null;
            placeholderData.clientId = (ulong)i;
        }
    }

    /// <summary>
    /// Steam handlers are removed first because they do not depend on NetworkManager; the Netcode
    /// removals are skipped once it has been destroyed, and removing a handler that was never added
    /// does nothing.
    /// </summary>
    private void OnDestroy()
    {
        //Steam Callbacks
        SteamMatchmaking.OnLobbyCreated -= OnLobbyCreated;
        SteamMatchmaking.OnLobbyEntered -= OnLobbyEntered;
        SteamMatchmaking.OnLobbyGameCreated -= OnLobbyGameCreated;
        SteamMatchmaking.OnLobbyInvite -= OnLobbyInvite;

        SteamFriends.OnGameLobbyJoinRequested -= OnGameLobbyJoinRequested;
        SteamMatchmaking.OnLobbyMemberJoined -= OnLobbyMemberJoined;
        SteamMatchmaking.OnLobbyMemberLeave -= OnLobbyMemberLeave;

        if (!NetworkManager.Singleton)
            return;

        //NetworkManager
        NetworkManager.Singleton.OnServerStarted -= OnServerStarted;
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;
    }

    /// <summary>
    /// Quitting goes through Disconnect so the Steam lobby is left and Netcode is shut down.
    /// </summary>
    private void OnApplicationQuit()
    {
        Disconnect();
    }

    #endregion
    #region NetworkManager

    private void OnServerStarted()
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("[UNET] Server Started", this);
    }

    private void OnClientConnected(ulong clientId)
    {
        buttonCanvas.alpha = 0.0f;

        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log($"[UNET] Client {clientId} Connected", this);
    }
    private void OnClientDisconnected(ulong clientId)
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log($"[UNET] Client {clientId} Disconnected", this);

        //Unsubscribe from callbacks
        buttonCanvas.alpha = 1.0f;
        // Both callbacks are removed so a later StartClient, which adds them again, does not
        // register them twice.
        NetworkManager.Singleton.OnClientConnectedCallback -= OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback -= OnClientDisconnected;

        //Return to a base state potentially
        if (clientId == UNET_HOST_CLIENT_ID)
        {
            // Losing client 0 means the host is gone, so this peer leaves the lobby and shuts down
            // too.
            Debug.LogWarning("[UNET] Host has disconnected!");
            Disconnect();
        }
    }

    /// <summary>
    /// Picks the prefab by client id, e.g. clientId 2 takes playerObjects[2]; an id past the array
    /// end throws. Spawning with ownership makes that client the owner, which PlayerNetwork checks.
    /// OnLobbyEntered calls it directly on the host.
    /// </summary>
    [ServerRpc]
    void SpawnPlayerRpc(ulong clientId)
    {
        var player = Instantiate(Characters.playerObjects[clientId], Vector3.zero, Quaternion.identity);
        player.GetComponent<NetworkObject>().SpawnWithOwnership(clientId);
    }

    #endregion
    #region Steam

    private void OnLobbyCreated(Result _result, Lobby _lobby)
    {
        if (_result != Result.OK)
        {
            // LogLevel runs Developer, Normal, Error, Nothing, so this check logs at every level
            // except Nothing.
            if (NetworkManager.Singleton.LogLevel <= LogLevel.Error)
                Debug.LogError($"[Steam] Lobby could not be created! {_result}", this);
            return;
        }

        // Friends-only and joinable lets friends enter through invites; the owner's Steam id is
        // set as the lobby's game server, which Steam reports to members through
        // OnLobbyGameCreated.
        _lobby.SetFriendsOnly();
        _lobby.SetJoinable(true);
        _lobby.SetGameServer(_lobby.Owner.Id);

        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("[Steam] Lobby Created by " + _lobby.Owner.Name, this);
    }

    /// <summary>
    /// Runs for the host after creating its lobby and for a client after joining. Every current
    /// member, this peer included, gets a slot, and only the host spawns a prefab for each. A
    /// client then starts Netcode with the owner's Steam id as the peer to connect to.
    /// </summary>
    private void OnLobbyEntered(Lobby _lobby)
    {
        //Handle player spawning
        foreach (Friend member in _lobby.Members)
        {
            var data = AddPlayerData(member.Name, member.Id);
            // Only the server spawns players; a client entering a lobby is not one yet.
            if (NetworkManager.Singleton.IsHost)
                SpawnPlayerRpc(data.clientId);
        }

        //Handle UNET
        if (NetworkManager.Singleton.IsHost)
            return;
        StartClient(_lobby.Owner.Id);
    }


    /// <summary>
    /// A member whose Steam id already has a slot is treated as returning: setting Connected makes
    /// a running ConnectionTimeout stop on its next frame, and the card's first RawImage goes back
    /// to full opacity. Anyone else gets a new or reused slot.
    /// </summary>
    private void OnLobbyMemberJoined(Lobby _lobby, Friend _friend)
    {
        foreach (var data in playerData)
        {
            if (data.steamId == _friend.Id)
            {
                if (NetworkManager.Singleton.LogLevel == LogLevel.Normal)
                    Debug.Log("[Steam] " + _friend.Name + " Reconnected");
                data.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Connected);

                RawImage image = data.playerCard.GetComponentInChildren<RawImage>();
                UnityEngine.Color c = image.color;
                c.a = 1.0f;
                image.color = c;

                return;
            }
        }

        if (NetworkManager.Singleton.LogLevel == LogLevel.Normal)
            Debug.Log("[Steam] " + _friend.Name + " Connected");

        AddPlayerData(_friend.Name, _friend.Id);
    }

    /// <summary>
    /// The matching slot is kept, not removed: AwaitReconnect starts the timeout countdown and the
    /// card is dimmed to half opacity until the member returns or time runs out. A member with no
    /// slot is ignored.
    /// </summary>
    private void OnLobbyMemberLeave(Lobby _lobby, Friend _friend)
    {
        //Handle player dropouts
        if (NetworkManager.Singleton.LogLevel == LogLevel.Normal)
            Debug.Log("[Steam] " + _friend.Name + " Disconnected");

        foreach (var data in playerData)
        {
            if (data.steamId == _friend.Id)
            {
                data.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.AwaitReconnect);

                RawImage image = data.playerCard.GetComponentInChildren<RawImage>();
                UnityEngine.Color c = image.color;
                c.a = 0.5f;
                image.color = c;
                return;
            }
        }
    }

    private void OnLobbyGameCreated(Lobby _lobby, uint _ip, ushort _port, SteamId _steamId)
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("[Steam] Game Joined", this);
    }

    private void OnLobbyInvite(Friend _friend, Lobby _lobby)
    {
        Debug.Log("You got an invite from " + _friend.Name, this);
    }

    /// <summary>
    /// Raised when the user accepts a join through Steam. A successful Join leads Steam to raise
    /// OnLobbyEntered, which starts the Netcode client; on failure the lobby is not stored.
    /// </summary>
    private async void OnGameLobbyJoinRequested(Lobby _lobby, SteamId _friendSteamId)
    {
        RoomEnter joinedLobby = await _lobby.Join();
        if (joinedLobby != RoomEnter.Success)
        {
            if (NetworkManager.Singleton.LogLevel <= LogLevel.Error)
                Debug.LogError($"[Steam] Could not join lobby! \n Code: {joinedLobby}", this);
            return;
        }

        CurrentLobby = _lobby;
    }

    #endregion

    /// <summary>
    /// RetrieveAvatar is async void, so steamAvatar is filled only once the Steam request
    /// completes.
    /// </summary>
    public PlayerNetworkData AddPlayerData(string _steamName, ulong _steamId)
    {
        var data = new PlayerNetworkData();
        data.steamName = _steamName;
        data.steamId = _steamId;
        data.RetrieveAvatar();

        //Search for open slot
        int i = 0;
        // i counts slots passed over; the first slot whose clientId equals maxMembers is refilled
        // with its own index. Example with maxMembers 4 and clientIds 0, 4, 2: the second slot
        // matches, i is 1, so the new record gets clientId 1.
        foreach (var slotData in playerData)
        {
            if (slotData.clientId != (ulong)maxMembers)
            {
                i++;
                continue;
            }

            data.clientId = (ulong)i;
            // The returned record is not the one stored: the slot keeps its own record and card,
            // and only its fields are overwritten.
            SetPlayerData(slotData, data);
            return data;
        }

        //Spawn new PlayerCard
        data.clientId = (ulong)i;
        data.playerCard = Instantiate(memberItem, memberItemSpawnLocation);
        data.playerCardText = data.playerCard.transform.GetComponentInChildren<TMP_Text>();
        data.playerCardAvatar = data.playerCard.transform.GetComponentInChildren<RawImage>();
        data.playerCardText.text = data.steamName;
        data.playerCardAvatar.texture = data.steamAvatar;

        playerData.Add(data);


        return data;
    }

    /// <summary>
    /// Overwrites an existing slot in place so its card is reused. The slot fetches its own avatar
    /// for the new Steam id, while the card is given newData's texture. ConnectionStatus is
    /// assigned directly, so SetPlayerConnectionStatus's switch does not run for this change.
    /// </summary>
    public void SetPlayerData(PlayerNetworkData oldData, PlayerNetworkData newData)
    {
        oldData.steamId = newData.steamId;
        oldData.steamName = newData.steamName;
        oldData.RetrieveAvatar();
        oldData.clientId = newData.clientId;

        oldData.playerCardText.text = newData.steamName;
        oldData.playerCardAvatar.texture = newData.steamAvatar;
        UnityEngine.Color c = oldData.playerCardAvatar.color;
        c.a = 1.0f;
        oldData.playerCardAvatar.color = c;

        oldData.ConnectionStatus = PlayerNetworkData.PlayerConnectionStatus.Connected;
    }

    /// <summary>
    /// Drops the record from the list only; its card GameObject stays in the scene.
    /// </summary>
    public void RemovePlayerData(PlayerNetworkData data)
    {
        playerData.Remove(data);
    }

    /// <summary>
    /// Resets a slot so AddPlayerData can reuse it, with clientId set to maxMembers as the free
    /// marker. The card stays, showing the invite text with its avatar texture cleared. Reached
    /// from SetPlayerConnectionStatus when a timeout expires.
    /// </summary>
    public void EmptyPlayerData(PlayerNetworkData data)
    {
        data.clientId = (ulong)maxMembers;
        data.steamId = 0;
        data.steamName = null;
        data.steamAvatar = null;
        data.timeoutTimer = 0.0f;

        data.playerCardText.text = "[INVITE]";
        data.playerCardAvatar.texture = data.steamAvatar;
    }

    #region UNET

    /// <summary>
    /// Steam must be running; the Netcode host starts before the lobby is requested, and creating
    /// the lobby raises OnLobbyCreated and also OnLobbyEntered for this host.
    /// </summary>
    public async void StartHost()
    {
        if (!SteamClient.IsValid)
        {
            if (NetworkManager.Singleton.LogLevel <= LogLevel.Error)
                Debug.LogError($"[Steam] Failed to start Host, Invalid Client!", this);
            return;
        }

        NetworkManager.Singleton.StartHost();

        CurrentLobby = await SteamMatchmaking.CreateLobbyAsync(maxMembers);

        buttonCanvas.alpha = 0.0f;
    }

    /// <summary>
    /// Callbacks are added before StartClient so the connect event is not missed, and targetSteamId
    /// is set first because the transport reads it when the client starts. If Netcode fails to
    /// start, the menu is shown again.
    /// </summary>
    public void StartClient(SteamId _steamId)
    {
        buttonCanvas.alpha = 0.0f;
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnected;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnected;

        transport.targetSteamId = _steamId;
        if (NetworkManager.Singleton.StartClient())
        {
            if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
                Debug.Log($"Joined Steam Lobby: {_steamId}\n as Steam Client: {SteamClient.Name}", this);
        }
        else
        {
            if (NetworkManager.Singleton.LogLevel <= LogLevel.Error)
                Debug.LogError($"[UNET] Failed to start Client", this);
            buttonCanvas.alpha = 1.0f;
        }
    }

    /// <summary>
    /// Can run when nothing is active: CurrentLobby may be null and the list empty. Shutdown(true)
    /// also drops queued Netcode messages.
    /// </summary>
    public void Disconnect()
    {
        if (NetworkManager.Singleton.LogLevel == LogLevel.Developer)
            Debug.Log("Disconnect Called", this);

        // Leaving the lobby and clearing slots and their cards before Shutdown.
        CurrentLobby?.Leave();
        foreach (var data in playerData)
            Destroy(data.playerCard);
        playerData.Clear();
        buttonCanvas.alpha = 1.0f;

        // Skips Shutdown if NetworkManager has already been destroyed.
        if (!NetworkManager.Singleton)
            return;

        NetworkManager.Singleton.Shutdown(true);
    }
    #endregion
    #region TimeOut
    /// <summary>
    /// Counts down from maxTimoutSeconds by each frame's deltaTime, publishing the remaining time
    /// in timeoutTimer. A return to Connected ends it early; otherwise, once the count drops below
    /// zero, the slot becomes Disconnected and is emptied. At 60 frames per second the default 15
    /// seconds lasts about 900 frames.
    /// </summary>
    public IEnumerator ConnectionTimeout(PlayerNetworkData data)
    {
        for (float timeoutCounter = data.maxTimoutSeconds; timeoutCounter >= 0.0f; timeoutCounter -= Time.deltaTime)
        {
            data.timeoutTimer = timeoutCounter;
            if (data.ConnectionStatus == PlayerNetworkData.PlayerConnectionStatus.Connected)
            {
                //Break back to normal from Coroutine
                yield break;
            }

            yield return null;
        }
        data.SetPlayerConnectionStatus(PlayerNetworkData.PlayerConnectionStatus.Disconnected);

    }
    #endregion

}
