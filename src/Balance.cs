using UnityEngine;

public class Balance:MonoBehaviour{
    public float targetRotation;
    public Rigidbody2D rb;
    public float force;
    public void FixedUpdate()
    {
        // Runs with the physics step that applies MoveRotation, so the fixedDeltaTime factor holds
        // at any frame rate. Example: force 10 with a 0.02s step moves 20% of the remaining angle
        // each step.
        rb.MoveRotation(Mathf.LerpAngle(rb.rotation, targetRotation, force*Time.fixedDeltaTime));
    }
}
