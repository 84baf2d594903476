using UnityEngine;

 [RequireComponent (typeof (Rigidbody))] // ensure that we have a rigidbody on the Gameobject to add force to
 public class CustomGravity : MonoBehaviour
 {
     Rigidbody m_rb;
     //Assignable gravity modifier
     public float gravityScale = 1f;
     //gravity acceleration value
     public static float globalGravity = -9.81f;
    
     void OnEnable ()
     {
         m_rb = GetComponent<Rigidbody> ();
         m_rb.useGravity = false; // Remove Unity's gravity calculation on the rigidbody
     }
    
     void FixedUpdate()
     {
         // With scale 2 this is -19.62 on y. Acceleration mode ignores the body's mass.
         Vector3 gravity = globalGravity * gravityScale * Vector3.up;
         m_rb.AddForce(gravity, ForceMode.Acceleration);
     }
 }
