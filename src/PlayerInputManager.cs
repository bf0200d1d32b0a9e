/*
 * References a PlayerNetwork and a PlayerInputDriver, and keeps one static instance: any later
 * copy destroys its own GameObject in Awake.
 */
using UnityEngine;

public class PlayerInputManager : MonoBehaviour
{
    [SerializeField]
    PlayerNetwork _player;

    PlayerInputDriver _controls;


    public static PlayerInputManager instance;
    #region Unity Messages

    private void Awake()
    {
        if (instance)
            Destroy(gameObject);
        else
            instance = this;
    }


    private void OnEnable()
    {
        if (!_player)
            return;
    }


    private void OnDisable()
    {
        if (!_player)
            return;
    }
    #endregion

    private void Move(Vector2 direction)
    {
    }

}
