// Stand-in for Unity's Input System (UnityEngine.InputSystem). Host side: a CallbackContext is made
// with the value the action carries, as PlayerInput hands it to OnMove.
namespace UnityEngine.InputSystem
{
    public class PlayerInput : MonoBehaviour
    {
    }

    public class InputAction
    {
        public struct CallbackContext
        {
            readonly object value;

            public CallbackContext(object _value)
            {
                value = _value;
            }

            public T ReadValue<T>() where T : struct
            {
                return (T)value;
            }
        }
    }
}
