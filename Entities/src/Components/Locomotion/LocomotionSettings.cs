/*
 * Plain settings holder for body and foot IK targets, tracker pose, confidences and snap spacing;
 * only trackerBindingBone has a default, 69.
 */
using System.Numerics;

namespace Entities.Components.Locomotion
{
    public class LocomotionSettings
    {
	public Vector3 bodyPosition;
	public Vector3 rightFootIKTargetPosition;
	public Vector3 leftFootIKTargetPosition;

	public int trackerBindingBone = 69;

	public bool UseSnapSpacing;
	public float SnapSpacing;

	public float TrackerLevelConfidence;
	public float TrackerConfidence;

	public float TrackerOrientationCorrection;

	public Quaternion trackerOrientation;
	public Vector3 trackerPosition;
    }
}
