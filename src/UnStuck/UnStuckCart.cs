/*
 * Per-cart behaviour that lifts a stopped cart, clears its pitch and roll, and holds it hovering
 * near a target height for a set time, then blocks reuse until a cooldown ends. UnStuck does the
 * lift and starts two coroutines: one toggles levitation, which FixedUpdate reads each physics
 * step to push the cart toward the configured height, and the other toggles canUse. Tuning values
 * are read from the plugin at the moment each step needs them.
 */
using System.Collections;
using UnityEngine;

namespace UnStuck
{
    /// <summary>
    /// Added to every cart by Patch; reads height, times, cooldown and pover from Plugin._self on
    /// each use.
    /// </summary>
    internal class UnStuckCart : MonoBehaviour
    {
        public Rigidbody rb;
        public Vagon vagon;
        public bool canUse = true;
        public bool levitation;
        public float pover = 75f;
        public float groundDist;
        /// <summary>
        /// Both components are looked up once; UnStuck and FixedUpdate return early if the one they
        /// need is missing.
        /// </summary>
        internal void Awake()
        {
            vagon = GetComponent<Vagon>();
            rb = GetComponent<Rigidbody>();

        }
        internal void UnStuck()
        {
            if(!vagon)
            {
                return;
            }
            if(vagon.InUse())
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Stop it first");
                return;
            } 

            if (!canUse)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "Can't be used, wait for cooldown");
                return;
            }
            // Heights above 2.5 are rejected with an error log, and no hover or cooldown starts.
            if (Plugin._self.height > 2.5f)
            {
                Plugin._self.DebugError("Fuck U! Set height to smt normal");
                return;
            }

            // The lift moves the transform directly, for example from y 10.0 to 10.8 at height
            // 0.8, before any forces apply.
            transform.position = new Vector3(transform.position.x, transform.position.y + Plugin._self.height, transform.position.z);
            transform.rotation.Normalize();
            float y = transform.rotation.y;
            float w = transform.rotation.w;
            // Rebuilding from only the y and w parts drops pitch and roll, leaving a rotation
            // about the vertical axis.
            transform.rotation = new Quaternion(0, y, 0, w);
            pover = Plugin._self.pover;
            Levitate();
            Cooldown();
        }
        internal void FixedUpdate()
        {
            Vector3 velocity = Vector3.zero;
            if(!rb)
            {
                return;
            }
           
            if(!levitation) 
            {
                rb.constraints = RigidbodyConstraints.None;  
                return;
            }
            if (velocity == Vector3.zero) 
            { 
                velocity = rb.velocity;
            }
            Vector3 raycastBase = new Vector3(transform.position.x, transform.position.y + 0.2f, transform.position.z);
            RaycastHit hit;
            // The ray starts 0.2 above the pivot and reaches 5 units down; if nothing is hit,
            // groundDist keeps its previous value.
            if (Physics.Raycast(raycastBase, Vector3.down, out hit, 5f, LayerMask.GetMask("terrain", "Default" ,"piece")))
            {
                groundDist = hit.distance;
            }
            // X and Z rotation are frozen while hovering so the cart stays upright; the !levitation
            // branch above frees them once levitation ends.
            rb.constraints = RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ;
            // Force grows with the gap to the target height: height 0.8, ground 0.3 gives 0.5 × 75
            // = 37.5 as an upward impulse. pover is taken from the plugin's setting on each use.
            float gap = Mathf.Abs(Plugin._self.height - groundDist);
            if(groundDist < Plugin._self.height)
            {
                rb.AddForce(Vector3.up * pover * gap, ForceMode.Impulse);
            }
            // Within 0.2 below the target both branches fire: height 0.8 and ground 0.7 give 7.5
            // up and 7.5 down, which cancel.
            if (groundDist > Plugin._self.height - 0.2f)
            {
                rb.AddForce(-Vector3.up * pover * gap, ForceMode.Impulse);
            }
            else
            {
                // Below that band, the velocity read at the start of this step is written back.
                rb.velocity = velocity;   
                velocity = Vector3.zero;
            }       
        }
        private void Levitate()
        {
            // Times under 0.5 start no coroutine, so a 0.3 setting means no hover at all.
            if(Plugin._self.velitateTime >= 0.5f)
            {
                StartCoroutine("LevitateIEnumerator");
            }

        }
        private void Cooldown()
        {
            // Likewise a cooldown under 0.5 leaves canUse true, allowing immediate reuse.
            if (Plugin._self.cooldown >= 0.5f)
            {
                StartCoroutine("CooldownIEnumerator");
            }
        }
        private IEnumerator LevitateIEnumerator()
        {
            levitation = true;
            // The duration is read when the coroutine starts, so later config changes do not alter
            // a hover already running.
            yield return new WaitForSeconds(Plugin._self.velitateTime);
            levitation = false;
        }
        internal IEnumerator CooldownIEnumerator()
        {
            canUse = false;
            yield return new WaitForSeconds(Plugin._self.cooldown);
            canUse = true;
        }

    }
}
