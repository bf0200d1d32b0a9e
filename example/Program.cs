/*
 * Drives GameNetworkManager only through host-side Steam and Netcode calls and PlayerLoop frames,
 * so every change in Show's output comes from the game's own event handlers.
 */
using System;
using Steamworks;
using Steamworks.Data;
using UnityEngine;
using UnityEngine.InputSystem;

//Loads the scene, then plays one session as its players would, printing the lobby UI after each step
using var scene = new Scene();
// The first frame sends Start to every behaviour, after the Scene constructor has set
// GameNetworkManager's fields.
PlayerLoop.Step(0.25f);

SteamClient.SignIn(76561198000000001, "Host");
scene.Game.StartHost();
Show("Host");

Lobby lobby = scene.Game.CurrentLobby.Value;
var ann = new Friend(76561198000000002, "Ann");
var bob = new Friend(76561198000000003, "Bob");
lobby.RaiseMemberJoined(ann);
lobby.RaiseMemberJoined(bob);
Show("Ann and Bob join");

lobby.RaiseMemberLeft(ann);
Show("Ann leaves");
// This is twenty frames of 0.25 s; the tests show that a left slot is cleared only after more than
// 15 s away.
Scene.Frames(5.0f);
lobby.RaiseMemberJoined(ann);
Show("Ann returns after 5 s");

lobby.RaiseMemberLeft(bob);
// This is sixty-four frames, past that timeout, so Bob's slot is freed before Cid arrives.
Scene.Frames(16.0f);
Show("Bob stays away for 16 s");
lobby.RaiseMemberJoined(new Friend(76561198000000004, "Cid"));
Show("Cid joins");

//The host's player: one second of moving right, then key T
PlayerNetwork player = scene.Player(0);
player.OnMove(new InputAction.CallbackContext(new Vector2(1.0f, 0.0f)));
// This is four frames of 0.25 s; the tests expect x = 3 after this second of input.
Scene.Frames(1.0f);
player.OnMove(new InputAction.CallbackContext(new Vector2(0.0f, 0.0f)));
Console.WriteLine($"Host's player at x = {player.transform.position.x}");
Input.Press(KeyCode.T);
PlayerLoop.Step(0.25f);

var stats = ScriptableObject.CreateInstance<Stats>();
stats.stats.Add(Stat.MoveSpeed, 3.0f);
Console.WriteLine($"Stats MoveSpeed: {stats.GetStat(Stat.MoveSpeed)}");

scene.Game.Disconnect();
Show("Disconnect");

//As a client in a friend's lobby
var dora = new Friend(76561198000000005, "Dora");
var dorasLobby = new Lobby(dora, 4);
SteamMatchmaking.RaiseInvite(dora, dorasLobby);
// The lobby has room for four and holds only Dora, so the game enters it as a client.
SteamFriends.RaiseJoinRequested(dorasLobby, dora.Id);
Show($"Join Dora's lobby, transport target {scene.Transport.targetSteamId}");
scene.Network.RaiseClientDisconnected(0);
Show("Connection to the host lost");
Application.Quit();
Show("Quit");

void Show(string _step)
{
    Console.WriteLine($"== {_step}: buttons {(scene.Buttons.alpha > 0.0f ? "shown" : "hidden")}, players {UnityEngine.Object.FindObjectsOfType<PlayerNetwork>().Length}, cards {scene.Cards.childCount}");
    foreach (var slot in scene.Slots)
        Console.WriteLine($"   [{slot.clientId}] {slot.playerCardText.text}, alpha {slot.playerCardAvatar.color.a}");
}
