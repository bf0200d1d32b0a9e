/*
 * Moves the owned player from input each frame and lets the owner roll a number that Netcode
 * shares, with every peer logging its changes.
 */
using System;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerNetwork : NetworkBehaviour
{
    private NetworkVariable<int> randomNumber = new NetworkVariable<int>(1, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    #region Unity Messages

    public override void OnNetworkSpawn()
    {
        // 客户端会在生成时同步值。
        randomNumber.OnValueChanged += (int previousValue, int newValue) =>
        {
            Debug.Log(OwnerClientId + "; randomNumber:" + randomNumber.Value);
        };
        // Non-owners lose their PlayerInput, so local input only calls OnMove on this peer's own
        // player.
        if (!IsOwner) Destroy(gameObject.GetComponent<PlayerInput>());
    }

    [SerializeField]
    private float moveSpeed = 3f;

    Vector3 _moveDir = Vector3.zero;

    private void Update()
    {


        if (!IsOwner) return;
        if (Input.GetKeyDown(KeyCode.T))
        {
            randomNumber.Value = UnityEngine.Random.Range(0, 100);
        }
        // Input (1, 0) at moveSpeed 3 moves 3 units per second along x; vertical input moves along
        // world y, since the Vector2 fills x and y.
        transform.position += _moveDir * moveSpeed * Time.deltaTime;
    }

    public void OnMove(InputAction.CallbackContext callback)
    {
        Vector2 dir = callback.ReadValue<Vector2>();
        _moveDir = dir;
    }




    #endregion


}
