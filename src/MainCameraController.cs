/*
 * Eases the camera toward a target Transform each frame, smoothing position with SmoothDamp and
 * rotation with Slerp, and does nothing until SetTarget supplies a target.
 */
using UnityEngine;

public class MainCameraController : MonoBehaviour {

    public float positionSpeed;
    public float rotationSpeed;
    private Transform target;
	// Use this for initialization
	void Start () {
	    	
	}
	
	void Update () {

        if (target != null)
        {

            // Reset to zero every frame, so SmoothDamp starts from rest each call.
            Vector3 velocity = Vector3.zero;



            float posSpeed = positionSpeed * Time.deltaTime;
            // Used as the Slerp fraction; rotationSpeed 6 at 60 fps gives 0.1 of the remaining
            // angle per frame.
            float rotSpeed = rotationSpeed * Time.deltaTime;

            transform.position = Vector3.SmoothDamp(transform.position, target.position, ref velocity, 0.1f);
            transform.rotation = Quaternion.Slerp(transform.rotation, target.rotation,rotSpeed);
        }
	}

    public void SetTarget(Transform transform)
    {
        // The parameter shadows the component's own transform here; passing null stops the
        // following.
        target = transform;
    }
}
