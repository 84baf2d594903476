/*
 * Owning clients read axis and jump input every frame and send it to the server as a command, and
 * the server sets the Rigidbody velocity from it.
 */
using UnityEngine;
using Mirror;

public class CharacterMovement : NetworkBehaviour
{
    public float moveSpeed = 5f;
    public float jumpHeight = 2f;
    public float gravity = -9.81f;
    private Rigidbody rb;
    private CharacterController characterController;
    private Vector3 moveDirection;

    [SyncVar] private bool isJumping;
    
    void Start() 
    {
        rb = GetComponent<Rigidbody>();
        characterController = GetComponent<CharacterController>();
    }

    void Update()
    {
        if (isOwned)
        {
            float horizontalInput = Input.GetAxis("Horizontal");
            float verticalInput = Input.GetAxis("Vertical");
            
            // Sends on every frame, even when the input has not changed.
            CmdMove(horizontalInput, verticalInput, Input.GetButtonDown("Jump"));
        }
    }

    [Command]
    void CmdMove(float horizontalInput, float verticalInput, bool isJumping)
    {
        Vector3 movement = new Vector3(horizontalInput, 0, verticalInput);
        Vector3 targetVelocity = movement * moveSpeed;
        // Jump speed is sqrt(jumpHeight * -2 * gravity); with 2 and -9.81 that is sqrt(39.24),
        // about 6.26. Without a jump, the current vertical velocity is kept so falling continues.
        targetVelocity.y = isJumping ? Mathf.Sqrt(jumpHeight * -2f * gravity) : rb.velocity.y;
        
        rb.velocity = targetVelocity;
    }
}
