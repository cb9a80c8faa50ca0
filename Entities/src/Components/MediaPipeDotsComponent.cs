/*
 * Represents a body pose as the child entities of its entity, one per landmark. Named properties
 * read indices 0 to 32 as local positions, and ApplyLandMarksPositions writes them in bulk from an
 * array. SetLandmarks fills the landmark array from the children in child order, so child order
 * decides which body point each index means, and OnDeserialize calls it after the base
 * deserialization. The component also stores a hip position, a head rotation and knee directions
 * set from outside. The gizmo pass draws the landmarks as a stick figure of lines through
 * OnGizmoDraw.
 */
using System.Collections.Generic;
using System.Numerics;
using Entities.Components.Animation;
using Entities.Components.Reference;
using Entities.Helper;
using MessagePack;
using Entities.Persistence;
using Entities.Pipeline.Passes;

namespace Entities.Components
{
    /// <summary>
    /// Holds the data that represents a human body in a scene.
    /// </summary>
    [MessagePackObject]
    public class MediaPipeDotsComponent : DependableEntityComponent, IDeserializerHandler
        , IGizmoPassHandler
    {
        /// <summary>
        /// The key that is required by an <see cref="AnimatableComponent"/> in order for it to properly animate this component's property data.
        /// </summary>
        [IgnoreMember]
        public const string ANIMATABLE_KEY = "MediaPipeDotsKey";

        /// <summary>
        /// Gets the reference to the animatable component that animates this component.
        /// </summary>
        [Key("animatableComponentReference")]
        public ComponentReference<AnimatableComponent> animatableComponentReference { get; private set; } = new ComponentReference<AnimatableComponent>();
        
        /// <summary>
        /// Gets the animatable component that animates this component.
        /// </summary>
        [IgnoreMember]
        public AnimatableComponent animatableComponent => animatableComponentReference.component;

        [IgnoreMember]
        public override string FriendlyName => "MediaPipeDots";

        /// <summary>
        /// Not serialized and null until SetLandmarks runs, so every landmark property,
        /// ApplyLandMarksPositions and DrawLines throw before then.
        /// </summary>
        [IgnoreMember]
        public Entity[] landmarkEntities { get; private set; }
	
	    /// <summary>
	    /// Each named accessor maps a fixed index to a body point and returns the position relative
	    /// to that landmark's parent. With fewer than 33 children, the higher indices throw.
	    /// </summary>
	    [IgnoreMember]
	    public Vector3 nose => landmarkEntities[0].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_eye_inner => landmarkEntities[1].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_eye => landmarkEntities[2].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_eye_outer => landmarkEntities[3].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_eye_inner => landmarkEntities[4].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_eye => landmarkEntities[5].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_eye_outer => landmarkEntities[6].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_ear => landmarkEntities[7].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_ear => landmarkEntities[8].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 mouth_left => landmarkEntities[9].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 mouth_right => landmarkEntities[10].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_shoulder => landmarkEntities[11].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_shoulder => landmarkEntities[12].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_elbow => landmarkEntities[13].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_elbow => landmarkEntities[14].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_wrist => landmarkEntities[15].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_wrist => landmarkEntities[16].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_pinky => landmarkEntities[17].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_pinky => landmarkEntities[18].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_index => landmarkEntities[19].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_index => landmarkEntities[20].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_thumb => landmarkEntities[21].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_thumb => landmarkEntities[22].transform.localPosition;
	    /// <summary>
	    /// Indices 23 and 24 are the hips, which DrawLines uses as the anchors joining legs and
	    /// torso.
	    /// </summary>
	    [IgnoreMember]
	    public Vector3 left_hip => landmarkEntities[23].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_hip => landmarkEntities[24].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_knee => landmarkEntities[25].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_knee => landmarkEntities[26].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_ankle => landmarkEntities[27].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_ankle => landmarkEntities[28].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_heel => landmarkEntities[29].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_heel => landmarkEntities[30].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 left_foot_index => landmarkEntities[31].transform.localPosition;
	    [IgnoreMember]
	    public Vector3 right_foot_index => landmarkEntities[32].transform.localPosition;


	 	
		/// <summary>
		/// Knee directions and hip start at unit Z and the head rotation at identity, so a reader
		/// gets a defined value before any update. None of these values are persisted.
		/// </summary>
		[IgnoreMember]
		public Vector3 lastLeftKneeDir { get; set; } =  Vector3.UnitZ;
		[IgnoreMember]
		public Vector3 lastRightKneeDir { get; set; } = Vector3.UnitZ;
		[IgnoreMember]
		public Vector3 global_hip { get; set; } = Vector3.UnitZ;
		[IgnoreMember]
		public System.Numerics.Quaternion headRotation { get; set; } = System.Numerics.Quaternion.Identity;
    
		/// <summary>
		/// Copies the children into an array in the order the children collection yields them.
		/// Calling this again after the children change rebinds every index.
		/// </summary>
		public void SetLandmarks()
		{
			landmarkEntities = new List<Entity>(this.entity.children).ToArray();
		}
		
		/// <summary>
		/// Base deserialization runs first, then the landmarks are rebound, because the array is
		/// not saved and must be rebuilt from the loaded hierarchy.
		/// </summary>
		public void OnDeserialize()
		{
			base.OnDeserialize();
			SetLandmarks();
		}
		
		/// <summary>
		/// Writes srcLandmarks[i] into landmark i for every landmark. The source must be at least
		/// as long as the landmark array, and extra entries are ignored. For example, with 33
		/// landmarks a 20-element array updates 0 to 19, then throws at index 20.
		/// </summary>
		public void ApplyLandMarksPositions(Vector3[] srcLandmarks)
		{
			for (int i = 0; i < landmarkEntities.Length; i++)
			{
				landmarkEntities[i].transform.localPosition = srcLandmarks[i];
			}
		}
		
		/// <summary>
		/// Draws world positions, unlike the named properties, which return local ones. Each line
		/// gets a fixed string id and two landmark indices; the mouth line joins 10 and 9.
		/// </summary>
		public void DrawLines()
		{
			//Pelvis area
			EntitiesGizmo.DrawLine("HipToHip"      , landmarkEntities[24].transform.position, landmarkEntities[23].transform.position);
			EntitiesGizmo.DrawLine("ShoulderToShoulder", landmarkEntities[11].transform.position, landmarkEntities[12].transform.position);
			EntitiesGizmo.DrawLine("MouthToMouth", landmarkEntities[10].transform.position, landmarkEntities[9].transform.position);
			
			// Right leg
			EntitiesGizmo.DrawLine("RightHipToRightKnee"    , landmarkEntities[24].transform.position, landmarkEntities[26].transform.position);
			// Right leg chain runs hip 24, knee 26, ankle 28, then the foot triangle of ankle,
			// heel 30 and toe 32.
			EntitiesGizmo.DrawLine("RightKneeToRightAnkle"  , landmarkEntities[26].transform.position, landmarkEntities[28].transform.position);
			EntitiesGizmo.DrawLine("RightAnkleToRightToe"   , landmarkEntities[28].transform.position, landmarkEntities[32].transform.position);
			EntitiesGizmo.DrawLine("RightAnkleToRightHeel"  , landmarkEntities[28].transform.position, landmarkEntities[30].transform.position);
			EntitiesGizmo.DrawLine("RightHeelToRightToe"    , landmarkEntities[30].transform.position , landmarkEntities[32].transform.position);
			
			// Right arm
			EntitiesGizmo.DrawLine("RightHipToRightShoulder"  , landmarkEntities[24].transform.position, landmarkEntities[12].transform.position);
			EntitiesGizmo.DrawLine("RightShoulderToRightElbow", landmarkEntities[12].transform.position, landmarkEntities[14].transform.position);
			EntitiesGizmo.DrawLine("RightElbowToRightWrist"   , landmarkEntities[14].transform.position, landmarkEntities[16].transform.position);
			
			// Right hand
			EntitiesGizmo.DrawLine("RightWristToRightThumb" , landmarkEntities[16].transform.position, landmarkEntities[22].transform.position);
			EntitiesGizmo.DrawLine("RightWristToRightPinky" , landmarkEntities[16].transform.position, landmarkEntities[18].transform.position);
			EntitiesGizmo.DrawLine("RightWristToRightIndex" , landmarkEntities[16].transform.position, landmarkEntities[20].transform.position);
			EntitiesGizmo.DrawLine("RightPinkyToRightIndex" , landmarkEntities[18].transform.position, landmarkEntities[20].transform.position);
			
			// Right head
			EntitiesGizmo.DrawLine("NoseToRightEyeInner"   , landmarkEntities[0].transform.position, landmarkEntities[4].transform.position);
			EntitiesGizmo.DrawLine("RightEyeInnerToRightEye"     , landmarkEntities[4].transform.position, landmarkEntities[5].transform.position);
			EntitiesGizmo.DrawLine("RightEyeToRightEyeOuter"     , landmarkEntities[5].transform.position, landmarkEntities[6].transform.position);
			EntitiesGizmo.DrawLine("RightEyeOuterToRightEar"     , landmarkEntities[6].transform.position, landmarkEntities[8].transform.position);
			
			
			
			// Left leg
			EntitiesGizmo.DrawLine("LeftHipToLeftKnee"    , landmarkEntities[23].transform.position, landmarkEntities[25].transform.position);
			// Mirrors the right leg using the odd indices 23, 25, 27, 29 and 31.
			EntitiesGizmo.DrawLine("LeftKneeToLeftAnkle"  , landmarkEntities[25].transform.position, landmarkEntities[27].transform.position);
			EntitiesGizmo.DrawLine("LeftAnkleToLeftToe"   , landmarkEntities[27].transform.position, landmarkEntities[31].transform.position);
			EntitiesGizmo.DrawLine("LeftAnkleToLeftHeel"  , landmarkEntities[27].transform.position, landmarkEntities[29].transform.position);
			EntitiesGizmo.DrawLine("LeftHeelToLeftToe"    , landmarkEntities[29].transform.position, landmarkEntities[31].transform.position);
			
			// Left arm
			EntitiesGizmo.DrawLine("LeftHipToLeftShoulder"  , landmarkEntities[23].transform.position, landmarkEntities[11].transform.position);
			EntitiesGizmo.DrawLine("LeftShoulderToLeftElbow", landmarkEntities[11].transform.position, landmarkEntities[13].transform.position);
			EntitiesGizmo.DrawLine("LeftElbowToLeftWrist"   , landmarkEntities[13].transform.position, landmarkEntities[15].transform.position);
			
			// Left hand
			EntitiesGizmo.DrawLine("LeftWristToLeftThumb" , landmarkEntities[15].transform.position, landmarkEntities[21].transform.position);
			EntitiesGizmo.DrawLine("LeftWristToLeftPinky" , landmarkEntities[15].transform.position, landmarkEntities[17].transform.position);
			EntitiesGizmo.DrawLine("LeftWristToLeftIndex" , landmarkEntities[15].transform.position, landmarkEntities[19].transform.position);
			EntitiesGizmo.DrawLine("LeftPinkyToLeftIndex" , landmarkEntities[17].transform.position, landmarkEntities[19].transform.position);
			
			// Left head
			EntitiesGizmo.DrawLine("NoseToLeftEyeInner"   , landmarkEntities[0].transform.position, landmarkEntities[1].transform.position);
			EntitiesGizmo.DrawLine("LeftEyeInnerToLeftEye"     , landmarkEntities[1].transform.position, landmarkEntities[2].transform.position);
			EntitiesGizmo.DrawLine("LeftEyeToLeftEyeOuter"     , landmarkEntities[2].transform.position, landmarkEntities[3].transform.position);
			EntitiesGizmo.DrawLine("LeftEyeOuterToLeftEar"     , landmarkEntities[3].transform.position, landmarkEntities[7].transform.position);
		}
		
		public void ApplyHipPosition(Vector3 newHipPosition)
		{
			// Stores the position with Z negated, so (1, 2, 3) becomes (1, 2, -3), while X and Y
			// pass through unchanged.
			global_hip = new Vector3(newHipPosition.X , newHipPosition.Y, -newHipPosition.Z);
		}
		public void ApplyHeadRotation(System.Numerics.Quaternion headRotation)
		{
			// Stores the rotation as given, with no axis flip, unlike ApplyHipPosition.
			this.headRotation = headRotation;
		}
		
		public void OnGizmoDraw(bool selected)
		{
			// Draws the same lines whether or not the component is selected.
			DrawLines();	
		}

	}
}
