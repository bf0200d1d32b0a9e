/*
 * A non-generic Stat-to-float table type that Stats stores as its field.
 */
using UnityEngine;

[System.Serializable]
public class StatFloatDictionary : SerializableDictionary<Stat, float>
{

}
