/*
 * Asset listing character prefabs; GameNetworkManager picks one per client id as array index.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Character/Info Dictionary")]
public class CharacterInfoDictionary : ScriptableObject
{
    public GameObject[] playerObjects;
}
