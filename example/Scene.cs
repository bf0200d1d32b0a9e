/*
 * Wires the objects in an order the scripts rely on. Adding NetworkManager runs its Awake, which
 * sets Singleton. GameNetworkManager's Awake runs before its private fields are filled through
 * reflection, whereas Start runs only at the first PlayerLoop.Step, after they are set.
 */
using System.Collections.Generic;
using System.Reflection;
using Netcode.Transports.Facepunch;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// The scene as Unity loads it, built in code: its objects, the prefabs (assets that the loop
/// doesn't run) and GameNetworkManager's serialized fields as the scene sets them. The tests reuse
/// it.
/// </summary>
public class Scene : System.IDisposable
{
    public readonly NetworkManager Network;
    public readonly FacepunchTransport Transport;
    public readonly CanvasGroup Buttons;
    public readonly Transform Cards;
    public readonly GameNetworkManager Game;

    public Scene()
    {
        var network = new GameObject("NetworkManager");
        Transport = network.AddComponent<FacepunchTransport>();
        Network = network.AddComponent<NetworkManager>();
        // StartClient returns false while the transport is null.
        Network.NetworkConfig.NetworkTransport = Transport;

        Buttons = new GameObject("Buttons").AddComponent<CanvasGroup>();
        Cards = new GameObject("Members").transform;

        //Member card prefab
        var card = GameObject.CreatePrefab("MemberCard");
        AddChild<TMP_Text>(card, "Name");
        AddChild<RawImage>(card, "Avatar");

        //One player prefab per member slot
        var characters = ScriptableObject.CreateInstance<CharacterInfoDictionary>();
        characters.playerObjects = new GameObject[4];
        for (int i = 0; i < characters.playerObjects.Length; i++)
        {
            // As a prefab asset, this gets no Awake from AddComponent, and the frame loop never
            // runs it.
            var player = characters.playerObjects[i] = GameObject.CreatePrefab("Player");
            player.AddComponent<NetworkObject>();
            player.AddComponent<PlayerNetwork>();
            player.AddComponent<PlayerInput>();
        }

        // Awake runs here, before the SetField calls below, so it sees these fields unset.
        Game = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        SetField("memberItem", card);
        SetField("memberItemSpawnLocation", Cards);
        SetField("Characters", characters);
        SetField("buttonCanvas", Buttons);

        // This is created last; the tests expect any later PlayerInputManager to destroy its own
        // GameObject and leave this one as instance.
        new GameObject("PlayerInputManager").AddComponent<PlayerInputManager>();
    }

    /// <summary>
    /// GameNetworkManager's member slots, each with its card.
    /// </summary>
    public List<PlayerNetworkData> Slots => (List<PlayerNetworkData>)Field("playerData").GetValue(Game);

    public PlayerNetwork Player(ulong _ownerClientId)
    {
        // Gives null when no spawned player has that owner.
        return System.Array.Find(Object.FindObjectsOfType<PlayerNetwork>(), p => p.OwnerClientId == _ownerClientId);
    }

    public static void Frames(float _seconds)
    {
        // Steps of 0.25 s run until the total reaches the given time: 1.0 gives four frames, 16.0
        // gives sixty-four, and 0.3 gives two.
        for (float time = 0.0f; time < _seconds; time += 0.25f)
            PlayerLoop.Step(0.25f);
    }

    public void Dispose()
    {
        // Destroy also removes children and their components; ones reached again later are already
        // false and are skipped.
        foreach (var gameObject in Object.FindObjectsOfType<GameObject>())
            Object.Destroy(gameObject);
        SteamClient.Shutdown();
    }

    static void AddChild<T>(GameObject _prefab, string _name) where T : Component, new()
    {
        var child = GameObject.CreatePrefab(_name);
        child.transform.parent = _prefab.transform;
        child.AddComponent<T>();
    }

    static FieldInfo Field(string _name)
    {
        return typeof(GameNetworkManager).GetField(_name, BindingFlags.Instance | BindingFlags.NonPublic);
    }

    void SetField(string _name, object _value)
    {
        Field(_name).SetValue(Game, _value);
    }
}
