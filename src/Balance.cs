using UnityEngine;

public class Balance:MonoBehaviour{
    public float targetRotation;
    public Rigidbody2D rb;
    public float force;
    public void Update()
    {
        // The lerp factor uses fixedDeltaTime while running in Update. Example: force 10 with a
        // 0.02s step moves 20% of the remaining angle each frame.
        rb.MoveRotation(Mathf.LerpAngle(rb.rotation, targetRotation, force*Time.fixedDeltaTime));
    }
}
