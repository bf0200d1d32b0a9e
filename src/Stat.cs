/// <summary>
/// The stats an entity's Stats asset holds a value for.
/// </summary>
public enum Stat
{
    MoveSpeed
}
