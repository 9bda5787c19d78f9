/*
 * Spins the object every frame about the axis chosen by axis, adding rotationSpeed to that Euler
 * angle.
 */
using UnityEngine;

public class sPassiveRotation : MonoBehaviour {

	public RotationAxis axis;

	/// <summary>
	/// Degrees added per frame, not per second, so the spin speed follows the frame rate.
	/// </summary>
	public float rotationSpeed;

	public enum RotationAxis {
		xAxis,
		yAxis,
		zAxis
	}
	// Update is called once per frame
	void Update () {

		if (axis == RotationAxis.xAxis) {
			this.transform.eulerAngles += new Vector3 (rotationSpeed, 0, 0);
		}

		if (axis == RotationAxis.yAxis) {
			this.transform.eulerAngles += new Vector3 (0, rotationSpeed, 0);
		}

		if (axis == RotationAxis.zAxis) {
			this.transform.eulerAngles += new Vector3 (0, 0, rotationSpeed);
		}
	}
}
