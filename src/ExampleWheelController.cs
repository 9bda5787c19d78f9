/*
 * Spins a rigidbody wheel with the arrow keys and feeds its spin speed into a material property
 * that drives a motion effect.
 */
using UnityEngine;
using UnityEngine.Serialization;

public class ExampleWheelController : MonoBehaviour
{
    
    public float acceleration;
    Rigidbody m_Rigidbody;
    [FormerlySerializedAs("motionManager")]
    public Renderer motionVectorRenderer;

    static class Uniforms {

        /// <summary>
        /// The shader property ID is looked up once and reused every frame.
        /// </summary>
        internal static readonly int _MotionAmount = Shader.PropertyToID("_MotionAmount");
    }
    void Start()
    {
        m_Rigidbody = GetComponent<Rigidbody>();
        // Raised from the lower physics default so torque can spin the wheel up to 100 rad/s.
        m_Rigidbody.maxAngularVelocity = 100;
    }

    void Update()
    {
        if (Input.GetKey(KeyCode.UpArrow))
        {
            m_Rigidbody.AddRelativeTorque(new Vector3(-1, 0, 0) * acceleration, ForceMode.Acceleration);
        }
        else if (Input.GetKey(KeyCode.DownArrow))
        {
            m_Rigidbody.AddRelativeTorque(new Vector3(1, 0, 0) * acceleration, ForceMode.Acceleration);
        }
      
        // Dividing by 100 maps the top angular speed to 1; after the clamp to ±0.25 the effect
        // saturates at 25 rad/s. For example, an x speed of -10 gives 0.1.
        float  motionAmount = -m_Rigidbody.angularVelocity.x / 100;
      

        if (motionVectorRenderer)
        {
            motionVectorRenderer.material.SetFloat(Uniforms._MotionAmount, Mathf.Clamp(motionAmount, -0.25f, 0.25f));
        }
        
    }
}
