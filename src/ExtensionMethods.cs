/*
 * Adds an extension on PlayerNetworkData that returns the record's clientId as an int.
 */
using Steamworks;
using UnityEngine;

public static class ExtensionMethods
{
    public static int GetClientIdBySteamId(this PlayerNetworkData data, ulong steamId)
    {
        return (int)data.clientId;
    }
}
