/*
 * Asset holding an entity's stat values; GetStat logs an error and returns 0 for a missing stat.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Entity Stats")]
public class Stats : ScriptableObject
{
    public StatFloatDictionary stats = new StatFloatDictionary();

    public float GetStat(Stat stat)
    {
        if (stats.TryGetValue(stat, out float value))
        {
            return value;
        }

        Debug.LogError($"No stat value found for {stat} on {this}");
        return 0;
    }
}
