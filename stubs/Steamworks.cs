// Stand-in for Facepunch.Steamworks (Steamworks, Steamworks.Data): a local lobby service for one
// signed-in user. Host side, what Steam and other users do: SteamClient.SignIn and Shutdown,
// new Friend, new Lobby (a friend's lobby), Lobby.RaiseMemberJoined and RaiseMemberLeft,
// SteamMatchmaking.RaiseInvite and SteamFriends.RaiseJoinRequested. Tasks complete at once.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator ulong(SteamId _id) => _id.Value;
        public static implicit operator SteamId(ulong _value) => new SteamId { Value = _value };

        public override string ToString() => Value.ToString();
    }

    public struct Friend
    {
        public SteamId Id;
        public string Name;

        public Friend(SteamId _id, string _name)
        {
            Id = _id;
            Name = _name;
        }
    }

    public static class SteamClient
    {
        public static bool IsValid { get; private set; }
        public static string Name { get; private set; }
        public static SteamId SteamId { get; private set; }

        public static void SignIn(SteamId _id, string _name)
        {
            SteamId = _id;
            Name = _name;
            IsValid = true;
        }

        public static void Shutdown()
        {
            IsValid = false;
        }
    }

    public static class SteamMatchmaking
    {
        public static Action<Result, Lobby> OnLobbyCreated;
        public static Action<Lobby> OnLobbyEntered;
        public static Action<Lobby, uint, ushort, SteamId> OnLobbyGameCreated;
        public static Action<Friend, Lobby> OnLobbyInvite;
        public static Action<Lobby, Friend> OnLobbyMemberJoined;
        public static Action<Lobby, Friend> OnLobbyMemberLeave;

        public static Task<Lobby?> CreateLobbyAsync(int _maxMembers)
        {
            // Both callbacks run inside this call, before it returns; in Facepunch.Steamworks they
            // come later through Steam's callback dispatch.
            var lobby = new Lobby(new Friend(SteamClient.SteamId, SteamClient.Name), _maxMembers);
            OnLobbyCreated?.Invoke(Result.OK, lobby);
            OnLobbyEntered?.Invoke(lobby);
            return Task.FromResult<Lobby?>(lobby);
        }

        public static void RaiseInvite(Friend _friend, Lobby _lobby)
        {
            OnLobbyInvite?.Invoke(_friend, _lobby);
        }
    }

    public static class SteamFriends
    {
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;

        //One pixel wide and two high: the id's low four bytes are the top row, its high four the bottom
        public static Task<Image?> GetLargeAvatarAsync(SteamId _id)
        {
            return Task.FromResult<Image?>(new Image { Width = 1, Height = 2, Data = BitConverter.GetBytes(_id.Value) });
        }

        public static void RaiseJoinRequested(Lobby _lobby, SteamId _friendId)
        {
            OnGameLobbyJoinRequested?.Invoke(_lobby, _friendId);
        }
    }
}

namespace Steamworks.Data
{
    public enum Result
    {
        OK
    }

    public enum RoomEnter
    {
        Success,
        Full
    }

    public struct Color
    {
        public byte r, g, b, a;
    }

    public struct Image
    {
        public uint Width, Height;
        public byte[] Data;

        public Color GetPixel(int _x, int _y)
        {
            int i = (_y * (int)Width + _x) * 4;
            return new Color { r = Data[i], g = Data[i + 1], b = Data[i + 2], a = Data[i + 3] };
        }
    }

    public struct Lobby
    {
        //Shared by every copy of the lobby, so what was set stays readable
        class State
        {
            public Friend owner;
            public int maxMembers;
            public List<Friend> members = new List<Friend>();
            public bool friendsOnly, joinable;
            public SteamId gameServer;
        }

        readonly State state;

        public Lobby(Friend _owner, int _maxMembers)
        {
            state = new State { owner = _owner, maxMembers = _maxMembers };
            state.members.Add(_owner);
        }

        public Friend Owner => state.owner;
        public IEnumerable<Friend> Members => state.members.ToArray();
        public bool FriendsOnly => state.friendsOnly;
        public bool Joinable => state.joinable;
        public SteamId GameServer => state.gameServer;

        /// <summary>
        /// This and SetJoinable always return true here; in Facepunch.Steamworks the result is
        /// Steam's answer.
        /// </summary>
        public bool SetFriendsOnly()
        {
            state.friendsOnly = true;
            return true;
        }

        public bool SetJoinable(bool _joinable)
        {
            state.joinable = _joinable;
            return true;
        }

        public void SetGameServer(SteamId _steamServer)
        {
            state.gameServer = _steamServer;
            // Raised at once for this user only, with IP and port fixed at 0; in
            // Facepunch.Steamworks Steam sends this callback to the lobby's members.
            SteamMatchmaking.OnLobbyGameCreated?.Invoke(this, 0, 0, _steamServer);
        }

        public Task<RoomEnter> Join()
        {
            // Full is decided only from the member count here; in Facepunch.Steamworks Steam
            // decides the join.
            if (state.members.Count >= state.maxMembers)
                return Task.FromResult(RoomEnter.Full);

            state.members.Add(new Friend(SteamClient.SteamId, SteamClient.Name));
            SteamMatchmaking.OnLobbyEntered?.Invoke(this);
            return Task.FromResult(RoomEnter.Success);
        }

        public void Leave()
        {
            ulong user = SteamClient.SteamId;
            state.members.RemoveAll(member => member.Id == user);
        }

        public void RaiseMemberJoined(Friend _friend)
        {
            state.members.Add(_friend);
            SteamMatchmaking.OnLobbyMemberJoined?.Invoke(this, _friend);
        }

        public void RaiseMemberLeft(Friend _friend)
        {
            state.members.Remove(_friend);
            SteamMatchmaking.OnLobbyMemberLeave?.Invoke(this, _friend);
        }
    }
}
