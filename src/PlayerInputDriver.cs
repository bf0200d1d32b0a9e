/// <summary>
/// The input actions PlayerInputManager holds; nothing reads them yet.
/// </summary>
public class PlayerInputDriver
{

}
