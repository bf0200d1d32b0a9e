/*
 * Each test gets a fresh Scene from a field initializer, redirects Console into a StringWriter and
 * runs one frame. Dispose then destroys every scene object, signs Steam out and restores the
 * console. Host and JoinDorasLobby bring the game to a signed-in host or client. Logged counts log
 * lines, so tests check state through Scene's reflection accessors as well as what was logged.
 */
using System;
using System.IO;
using System.Linq;
using Steamworks;
using Steamworks.Data;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

/// <summary>
/// One test a job of shared/DESIGN.md, each in the example's scene, destroyed after it. The
/// stand-ins keep static state, so the tests share this class and run one at a time.
/// </summary>
public class JobTests : IDisposable
{
    static readonly Friend Ann = new Friend(76561198000000002, "Ann");
    static readonly Friend Dora = new Friend(76561198000000005, "Dora");

    readonly TextWriter console = Console.Out;
    readonly StringWriter log = new StringWriter();
    /// <summary>
    /// Field initializers run before the constructor body, so anything the Scene constructor writes
    /// goes to the real console, not to log.
    /// </summary>
    readonly Scene scene = new Scene();

    public JobTests()
    {
        Console.SetOut(log);
        PlayerLoop.Step(0.25f);
    }

    public void Dispose()
    {
        scene.Dispose();
        Console.SetOut(console);
    }

    /// <summary>
    /// Signing in comes first, because HostStartsOnlyWhenSignedIn shows StartHost doing nothing
    /// without it.
    /// </summary>
    Lobby Host()
    {
        SteamClient.SignIn(76561198000000001, "Host");
        scene.Game.StartHost();
        return scene.Game.CurrentLobby.Value;
    }

    Lobby JoinDorasLobby(int _maxMembers)
    {
        // This signs in with the same id and name Host uses, then raises the overlay join request
        // for Dora's lobby.
        SteamClient.SignIn(76561198000000001, "Host");
        var lobby = new Lobby(Dora, _maxMembers);
        SteamFriends.RaiseJoinRequested(lobby, Dora.Id);
        return lobby;
    }

    int Logged(string _text)
    {
        return log.ToString().Split('\n').Count(line => line.Contains(_text));
    }

    [Fact]
    public void HostStartsOnlyWhenSignedIn()
    {
        scene.Network.LogLevel = LogLevel.Developer;
        scene.Game.StartHost();
        Assert.False(scene.Network.IsHost);
        Assert.Null(scene.Game.CurrentLobby);
        Assert.Equal(1.0f, scene.Buttons.alpha);

        Lobby lobby = Host();
        // This is counted at the Developer level set above; the line appears once per started
        // host, as the count of 2 after the restart shows.
        Assert.Equal(1, Logged("[UNET] Server Started"));
        Assert.True(scene.Network.IsHost);
        Assert.Equal(0ul, scene.Transport.targetSteamId);
        Assert.True(lobby.FriendsOnly && lobby.Joinable);
        Assert.Equal(SteamClient.SteamId, lobby.GameServer);
        Assert.Equal("Host", scene.Slots.Single().playerCardText.text);
        Assert.True(scene.Player(0).IsOwner);
        Assert.Equal(0.0f, scene.Buttons.alpha);

        scene.Game.Disconnect();
        Host();
        Assert.Equal(2, Logged("[UNET] Server Started"));
    }

    [Fact]
    public void FriendJoiningGetsCardInNextSlot()
    {
        Host().RaiseMemberJoined(Ann);
        Assert.Equal(2, scene.Cards.childCount);
        Assert.Equal("Ann", scene.Slots[1].playerCardText.text);
        // The second slot gets client id 1, its index in Slots.
        Assert.Equal(1ul, scene.Slots[1].clientId);
    }

    [Fact]
    public void FriendReturningWithinTimeoutKeepsSlot()
    {
        Lobby lobby = Host();
        lobby.RaiseMemberJoined(Ann);
        lobby.RaiseMemberLeft(Ann);
        PlayerNetworkData slot = scene.Slots[1];
        // A member who leaves keeps the slot, with the avatar dimmed to half alpha.
        Assert.Equal(0.5f, slot.playerCardAvatar.color.a);

        // Ten seconds, or 40 frames, is within the timeout, which SlotFreedAfterTimeoutIsReused
        // places between 15 and 15.25 s.
        Scene.Frames(10.0f);
        lobby.RaiseMemberJoined(Ann);
        Scene.Frames(10.0f);
        Assert.Equal(1.0f, slot.playerCardAvatar.color.a);
        Assert.Equal(PlayerNetworkData.PlayerConnectionStatus.Connected, slot.ConnectionStatus);
        Assert.Equal("Ann", slot.playerCardText.text);
        Assert.Equal(1ul, slot.clientId);
        Assert.Equal(2, scene.Slots.Count);
    }

    [Fact]
    public void SlotFreedAfterTimeoutIsReused()
    {
        Lobby lobby = Host();
        lobby.RaiseMemberJoined(Ann);
        lobby.RaiseMemberJoined(new Friend(76561198000000003, "Bob"));
        lobby.RaiseMemberLeft(Ann);
        // After 60 frames, or 15 s, Ann's card is still there; one more frame replaces it with
        // [INVITE].
        Scene.Frames(15.0f);
        Assert.Equal("Ann", scene.Slots[1].playerCardText.text);
        PlayerLoop.Step(0.25f);
        Assert.Equal("[INVITE]", scene.Slots[1].playerCardText.text);

        lobby.RaiseMemberJoined(new Friend(76561198000000004, "Cid"));
        // Cid fills the freed slot 1, so there are still three slots: the host, Cid and Bob.
        Assert.Equal(3, scene.Slots.Count);
        Assert.Equal("Cid", scene.Slots[1].playerCardText.text);
        Assert.Equal(1ul, scene.Slots[1].clientId);
    }

    [Fact]
    public void OverlayJoinEntersFriendsLobbyUnlessFull()
    {
        // Dora's lobby already counts Dora, so with room for one the join comes back Full and
        // nothing changes.
        JoinDorasLobby(1);
        Assert.Null(scene.Game.CurrentLobby);
        Assert.Empty(scene.Slots);
        Assert.False(scene.Network.IsClient);

        JoinDorasLobby(4);
        Assert.Equal(Dora.Id, scene.Game.CurrentLobby.Value.Owner.Id);
        Assert.Equal(new[] { "Dora", "Host" }, scene.Slots.Select(slot => slot.playerCardText.text));
        Assert.True(scene.Network.IsClient);
        Assert.Equal((ulong)Dora.Id, scene.Transport.targetSteamId);
        Assert.Equal(0.0f, scene.Buttons.alpha);
    }

    [Fact]
    public void HostDropDisconnectAndQuitLeaveEverything()
    {
        void AssertLeft(Lobby _lobby)
        {
            Assert.DoesNotContain(_lobby.Members, member => member.Id == SteamClient.SteamId);
            Assert.Empty(scene.Slots);
            Assert.Equal(0, scene.Cards.childCount);
            Assert.Equal(1.0f, scene.Buttons.alpha);
            Assert.False(scene.Network.IsClient);
        }

        Lobby lobby = JoinDorasLobby(4);
        scene.Network.RaiseClientDisconnected(0);
        Assert.Equal(1, Logged("[UNET] Host has disconnected!"));
        AssertLeft(lobby);

        lobby = Host();
        scene.Game.Disconnect();
        AssertLeft(lobby);

        lobby = Host();
        Application.Quit();
        AssertLeft(lobby);
    }

    [Fact]
    public void OnlyOwnedPlayerMovesWithInput()
    {
        Host();
        PlayerNetwork owned = scene.Player(0);
        //Client 1's player, as the host spawns it
        var other = UnityEngine.Object.Instantiate(owned.gameObject, Vector3.zero, Quaternion.identity).GetComponent<PlayerNetwork>();
        other.GetComponent<NetworkObject>().SpawnWithOwnership(1);
        Assert.NotNull(owned.GetComponent<PlayerInput>());
        Assert.Null(other.GetComponent<PlayerInput>());

        var right = new InputAction.CallbackContext(new Vector2(1.0f, 0.0f));
        owned.OnMove(right);
        other.OnMove(right);
        // Four frames of 0.25 s pass; the copy belongs to client 1, not to local id 0, so the same
        // input must not move it.
        Scene.Frames(1.0f);
        Assert.Equal(3.0f, owned.transform.position.x);
        Assert.Equal(0.0f, other.transform.position.x);
    }

    [Fact]
    public void KeyTSetsSharedRandomNumber()
    {
        Host();
        PlayerLoop.Step(0.25f);
        Assert.Equal(0, Logged("0; randomNumber:"));

        //Random.Range may draw the starting value 1, which changes nothing
        for (int i = 0; i < 10 && Logged("0; randomNumber:") == 0; i++)
        {
            Input.Press(KeyCode.T);
            PlayerLoop.Step(0.25f);
        }
        Assert.Equal(1, Logged("0; randomNumber:"));
    }

    [Fact]
    public void GetStatGivesAssetValueOrLogsMissing()
    {
        var stats = ScriptableObject.CreateInstance<Stats>();
        // A missing stat gives 0 and logs an error instead of throwing.
        Assert.Equal(0.0f, stats.GetStat(Stat.MoveSpeed));
        Assert.Equal(1, Logged("Error: No stat value found for MoveSpeed"));

        stats.stats.Add(Stat.MoveSpeed, 3.0f);
        Assert.Equal(3.0f, stats.GetStat(Stat.MoveSpeed));
        // This copies the pairs into the lists; Clear then empties only the dictionary, and
        // OnAfterDeserialize rebuilds it from the lists.
        stats.stats.OnBeforeSerialize();
        stats.stats.Clear();
        stats.stats.OnAfterDeserialize();
        Assert.Equal(3.0f, stats.GetStat(Stat.MoveSpeed));
    }

    [Fact]
    public void AvatarBecomesFlippedScaledTexture()
    {
        var data = new PlayerNetworkData { steamId = Ann.Id };
        data.RetrieveAvatar();
        Image image = SteamFriends.GetLargeAvatarAsync(Ann.Id).Result.Value;
        // Steam rows run top to bottom and texture rows bottom to top, so with Height 2 row 0 is
        // checked at texture row 1. Each byte b becomes b / 255, so 255 gives 1.
        for (int row = 0; row < image.Height; row++)
        {
            var p = image.GetPixel(0, row);
            var expected = new UnityEngine.Color(p.r / 255.0f, p.g / 255.0f, p.b / 255.0f, p.a / 255.0f);
            Assert.Equal(expected, data.steamAvatar.GetPixel(0, (int)image.Height - 1 - row));
        }
    }

    [Fact]
    public void ClientIdBySteamIdIsSlotsClientId()
    {
        Host().RaiseMemberJoined(Ann);
        Assert.Equal(1, scene.Slots[1].GetClientIdBySteamId(Ann.Id));
    }

    [Fact]
    public void OnlyFirstPlayerInputManagerStays()
    {
        PlayerInputManager first = PlayerInputManager.instance;
        var second = new GameObject("PlayerInputManager").AddComponent<PlayerInputManager>();
        Assert.True(first);
        // The second manager's GameObject is destroyed, so its implicit bool is false.
        Assert.False(second.gameObject);
        Assert.Same(first, PlayerInputManager.instance);
    }

    [Fact]
    public void InviteAndGameServerAreLogged()
    {
        scene.Network.LogLevel = LogLevel.Developer;
        Host();
        Assert.Equal(1, Logged("[Steam] Game Joined"));

        SteamMatchmaking.RaiseInvite(Dora, new Lobby(Dora, 4));
        Assert.Equal(1, Logged("You got an invite from Dora"));
    }
}
