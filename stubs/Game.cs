// Stand-in for the game's own classes (namespace Il2Cpp): the fields the mod reads and writes, and
// the first-person controller's movement in its plainest form, against a floor at y = 0.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2Cpp
{
    public class FPSControllerNEW : MonoBehaviour
    {
        public float forwardSpeed;
        public float backwardSpeed;
        public float sidestepSpeed;
        public float jumpSpeed;
        public float inAirMultiplier;
        public CharacterController character;
        public bool playerCrouch;
        public bool PlayerIsGrounded;
        public bool canJump;
        public Vector3 velocity;

        /// <summary>
        /// Moves by the Horizontal and Vertical axes times the speeds (times inAirMultiplier in the
        /// air), jumps at jumpSpeed on Space when grounded, and falls by Physics.gravity. An upward
        /// velocity set before this runs lifts the player off.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FixedUpdate()
        {
            float h = Input.GetAxis("Horizontal");
            float v = Input.GetAxis("Vertical");
            Vector3 move = transform.forward * (v * (v < 0f ? backwardSpeed : forwardSpeed)) + transform.right * (h * sidestepSpeed);
            if (!character.isGrounded) move = move * inAirMultiplier;

            if (character.isGrounded && velocity.y < 0f) velocity.y = 0f;
            if (character.isGrounded && canJump && Input.GetKey(KeyCode.Space)) velocity.y = jumpSpeed;
            velocity.y += Physics.gravity.y * Time.fixedDeltaTime;
            velocity.x = move.x;
            velocity.z = move.z;

            character.Move(velocity * Time.fixedDeltaTime);
            PlayerIsGrounded = character.isGrounded;
            if (PlayerIsGrounded && velocity.y < 0f) velocity.y = 0f;
        }
    }

    public class playerCrawl : MonoBehaviour
    {
        public bool PlayerHukarSig;
        public bool playerIsStuck;
    }

    public class PlayerFreeze : MonoBehaviour
    {
        public bool freezeON;
        public bool freezeOFF;
    }
}
