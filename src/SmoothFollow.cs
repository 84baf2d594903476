/*
 * After other updates each frame, moves this object toward the target plus offset.
 */
using UnityEngine;

public class SmoothFollow : MonoBehaviour
{

    // The target we are following
    public Transform target;
    public Vector3 offset = new Vector3(0, 10, 0);
    public float smoothSpeed = 0.125f;

    void LateUpdate()
    {
        if (target != null)
        {
            Vector3 desiredPosition = target.position + offset;
            // Each frame covers smoothSpeed times deltaTime of the gap. At 60 fps that is 0.125 ×
            // 1/60, about 0.002.
            Vector3 smoothedPosition = Vector3.Lerp(transform.position, desiredPosition, smoothSpeed * Time.deltaTime);
            transform.position = smoothedPosition;
        }
    }
}
