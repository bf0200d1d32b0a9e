/*
 * Serializable record of one lobby slot: Steam identity and avatar, Netcode client id, the UI card
 * parts and a connection state. Status changes drive the timeout flow: AwaitReconnect starts
 * GameNetworkManager's countdown, and Disconnected has the manager empty the slot.
 */
using Steamworks.Data;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

[System.Serializable]

public class PlayerNetworkData
{
    //Steam Information
    [Header("Steam")]
    public string steamName;
    public ulong steamId;
    public Texture2D steamAvatar;

    //Unity Network Information
    [Header("Unity")]
    public ulong clientId;

    //GUI
    public GameObject playerCard;
    public TMP_Text playerCardText;
    public RawImage playerCardAvatar;

    //Timeout System
    public enum PlayerConnectionStatus
    {
        Connected,
        AwaitReconnect,
        Disconnected
    }
    public PlayerConnectionStatus ConnectionStatus;
    public readonly float maxTimoutSeconds = 15.0f;
    public float timeoutTimer = 0.0f;

    /// <summary>
    /// Returns on an unchanged status, so a repeated leave does not start a second countdown.
    /// </summary>
    public void SetPlayerConnectionStatus(PlayerConnectionStatus _connectionStatus)
    {
        if (ConnectionStatus == _connectionStatus)
            return;

        ConnectionStatus = _connectionStatus;
        switch (ConnectionStatus)
        {
            case PlayerConnectionStatus.Connected:
                break;

            case PlayerConnectionStatus.AwaitReconnect:
                GameNetworkManager.Singleton.StartCoroutine(GameNetworkManager.Singleton.ConnectionTimeout(this));
                break;

            case PlayerConnectionStatus.Disconnected:
                GameNetworkManager.Singleton.EmptyPlayerData(this);
                break;
        }
    }

    /// <summary>
    /// The texture arrives after the await; img.Value throws if Steam returns no image.
    /// </summary>
    public async void RetrieveAvatar()
    {
        Steamworks.Data.Image? img = await SteamFriends.GetLargeAvatarAsync(steamId);
        steamAvatar = GetTextureFromImage(img.Value);
    }

    /// <summary>
    /// Copies Steam's RGBA bytes, flipping rows because Unity textures start at the bottom: with
    /// height 64, Steam row 0 lands on y 63. Channels scale from 0–255 to 0–1, and Apply uploads
    /// the pixels.
    /// </summary>
    public static Texture2D GetTextureFromImage(Steamworks.Data.Image image)
    {
        Texture2D texture = new Texture2D((int)image.Width, (int)image.Height);
        for (int i = 0; i < image.Width; i++)
        {
            for (int j = 0; j < image.Height; j++)
            {
                var p = image.GetPixel(i, j);
                texture.SetPixel(i, (int)image.Height - 1 - j, new UnityEngine.Color(p.r / 255.0f, p.g / 255.0f, p.b / 255.0f, p.a / 255.0f));
            }
        }
        texture.Apply();
        return texture;
    }
}
