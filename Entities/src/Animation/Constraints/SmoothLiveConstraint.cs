/*
 * Smooths each referenced transform in place while a live constraint executes. Execute first sizes
 * the position and rotation filter arrays to the component count, building fresh filters from the
 * stored tuning values. It then filters each index's local position and rotation, where index i
 * picks both the component and its filter. The Set methods store new tuning values and push them
 * into any filters that already exist, so edits take effect without resetting filter history.
 */
using System;
using System.Numerics;
using Entities.Animation.AnimXCurves.Filtering;
using Entities.Components;
using Entities.Components.Physics;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Extensions;
using EntityMathematics.Extensions;
using EntityTypes.Color;
using MessagePack;
using SerilogILogger = Serilog.ILogger;

namespace Entities.Animation.Constraints
{
	/// <summary>
	/// Smooths each referenced transform's local position and rotation with one-euro filters, one
	/// filter per component index.
	/// </summary>
	public class SmoothLiveConstraint : MultiComponentConstraint<TransformComponent>
	{
		[IgnoreMember]
		public override string FriendlyName => "Smooth Live Constraint";
		
		#region Debug Properties
		
		[IgnoreMember]
		[ExposedProperty("Debug Mode")]
		public bool debugMode = false;

		/// <summary>
		/// The tuning values are serialized through these keyed private fields; the exposed
		/// properties are IgnoreMember and route edits through the matching Set methods.
		/// </summary>
		[Key("translationBeta")]
		private float _translationBeta = 0.0005f;
		[IgnoreMember]
		[ExposedProperty("Translation Beta")]
		public float translationBeta { get => _translationBeta; set => SetTranslationBeta(value); }

		[Key("translationMinCutOff")]
		private float _translationMinCutOff = 0.9f;
		[IgnoreMember]
		[ExposedProperty("Translation Min Cut Off")]
		public float translationMinCutOff { get => _translationMinCutOff; set => SetTranslationMinCutOff(value); }

		[Key("translationScale")]
		private float _translationScale = 1f;
		[IgnoreMember]
		[ExposedProperty("Translation Scale")]
		public float translationScale { get => _translationScale; set => SetTranslationScale(value); }

		[Key("rotationBeta")]
		private float _rotationBeta = 0.5f;
		[IgnoreMember]
		[ExposedProperty("Rotation Beta")]
		public float rotationBeta { get => _rotationBeta; set => SetRotationBeta(value); }

		[Key("rotationMinCutOff")]
		private float _rotationMinCutOff = 1f;
		[IgnoreMember]
		[ExposedProperty("Rotation Min Cut Off")]
		public float rotationMinCutOff { get => _rotationMinCutOff; set => SetRotationMinCutOff(value); }

		[Key("rotationScale")]
		private float _rotationScale = 1f;
		[IgnoreMember]
		[ExposedProperty("Rotation Scale")]
		public float rotationScale { get => _rotationScale; set => SetRotationScale(value); }

		#endregion
		
		#region Public Properties
		[Key("filterTranslation")]
		[ExposedProperty("Filter Translation")]
		public bool doFilterTranslation = false;
		
		[Key("filterRotation")]
		[ExposedProperty("Filter Rotation")]
		public bool doFilterRotation = true;
		
		#endregion

		/// <summary>
		/// Filters are stepped with a fixed 30 Hz delta, not the real frame time.
		/// </summary>
		private const float LIVE_EVALUATION_DT = 1f / 30f;

		#region Filter
		[IgnoreMember]
		private OneEuroFilterVector3[] positionFilters;
		[IgnoreMember]
		private OneEuroFilterQuat[] rotationFilters;
		#endregion
		
		[IgnoreMember]
		private readonly SerilogILogger _logger;

		#region Debug Methods

		/// <summary>
		/// Stores the value for filters built later and writes it into every existing filter. When
		/// the array is null, only the stored value changes.
		/// </summary>
		public void SetTranslationBeta(float value)
		{
			_translationBeta = value;
			if(positionFilters == null) return;
			foreach (var vector3Filter in positionFilters)
			{
				vector3Filter.beta = value;
			}
		}
		
		public void SetTranslationMinCutOff(float value)
		{
			_translationMinCutOff = value;
			if(positionFilters == null) return;
			foreach (var vector3Filter in positionFilters)
			{
				vector3Filter.minCutoff = value;
			}
		}
		
		public void SetTranslationScale(float value)
		{
			_translationScale = value;
			if(positionFilters == null) return;
			foreach (var vector3Filter in positionFilters)
			{
				vector3Filter.scale = value;
			}
		}
		
		public void SetRotationBeta(float value)
		{
			_rotationBeta = value;
			if(rotationFilters == null) return;
			foreach (var vector3Filter in rotationFilters)
			{
				vector3Filter.beta = value;
			}
		}
		
		public void SetRotationMinCutOff(float value)
		{
			_rotationMinCutOff = value;
			if(rotationFilters == null) return;
			foreach (var vector3Filter in rotationFilters)
			{
				vector3Filter.minCutoff = value;
			}
		}
		
		public void SetRotationScale(float value)
		{
			_rotationScale = value;
			if(rotationFilters == null) return;
			foreach (var vector3Filter in rotationFilters)
			{
				vector3Filter.scale = value;
			}
		}
		#endregion

		#region Public Methods
		public SmoothLiveConstraint()
		{
			_logger = Abstractions.Helper.Logger.GetLogger<SmoothLiveConstraint>();
		}

		public override void Execute(ReadOnlySpan<BaseAnimatableReference> animatables, ExecutionOptions options = null)
		{
			// With no components there is nothing to filter, and any filter arrays from earlier
			// runs are left untouched.
			if (componentCount == 0) return;

            {
				// Filter arrays are rebuilt whenever the component count changes, discarding
				// filter history; disabling a filter drops its array.
				if (doFilterTranslation && (positionFilters == null || positionFilters.Length != componentCount))
                {
					// Growing from 3 to 4 components replaces all four filters, so the three
					// existing components also lose their smoothing history.
					positionFilters = new OneEuroFilterVector3[componentCount];
					for (int i = 0; i < componentCount; i++)
					{
						positionFilters[i] = new OneEuroFilterVector3(_translationMinCutOff, _translationBeta, _translationScale);
					}
				}
				else if(!doFilterTranslation && positionFilters != null)
				{
					positionFilters = null;
				}

				if (doFilterRotation && (rotationFilters == null || rotationFilters.Length != componentCount))
                {
					rotationFilters = new OneEuroFilterQuat[componentCount];
					for (int i = 0; i < componentCount; i++)
					{
						rotationFilters[i] = new OneEuroFilterQuat(_rotationMinCutOff, _rotationBeta, _rotationScale);
					}
				}
				else if (!doFilterRotation && rotationFilters != null)
				{
					rotationFilters = null;
				}
			}
			

            // Filter slot i stays tied to component reference i only while the component count is
            // unchanged.
            for (var i = 0; i < componentCount; i++)
			{
				if (!TryGetConstraintComponentReferenceByIndex(i, out var cref))
				{
					// An index without a reference, or whose component is not a
					// TransformComponent, is skipped, and its filter is not stepped that frame.
					continue;
				}
				
				var transformComponent = cref.GetReferencedEntityComponent(animatables) as TransformComponent;
				if(transformComponent == null) continue;

				if (debugMode)
				{
					// The wire mesh is drawn only for entities with a MeshColliderComponent, using
					// the transform as it was before this frame's filtering.
					var colcomp = transformComponent.entity.GetComponent<MeshColliderComponent>();
					if (colcomp != null)
					{
						colcomp.DrawWireMesh(transformComponent.localToWorldMatrix, Color.darkgrey);
					}
				}

				if (doFilterTranslation)
				{
					// positionFilters is non-null here because the setup above builds it whenever
					// translation filtering is on and the count is non-zero.
					transformComponent.localPosition = positionFilters[i].Filter(transformComponent.localPosition, LIVE_EVALUATION_DT);
				}

				if (doFilterRotation)
				{
					// The filtered rotation replaces the local rotation only if it is a valid
					// quaternion within 5 degrees of the current one. Otherwise the unfiltered
					// rotation stays and an error is logged.
					var r = rotationFilters[i].Filter(transformComponent.localRotation, LIVE_EVALUATION_DT);
					if (r.IsQuaternionValid())
					{
						// make sure the results are somewhat sane. Basically any deviation above 5 degrees is very weird
						if (EntityMathematics.Extensions.QuaternionExtensions.Angle(transformComponent.localRotation, r) < 5)
						{
							// A filtered result 3 degrees away from the current rotation is
							// applied, while one 7 degrees away is rejected and reported by the
							// log line below.
							transformComponent.localRotation = r;
						}
						else _logger.Error("[SmoothLiveConstraint] " + transformComponent.entity.name + " filtered result is off");
					}
					else
                    {
						_logger.Error("[SmoothLiveConstraint] " + transformComponent.entity.name + " filtered local rotation is not valid");
					}
				}
			}
		}
		#endregion
	}
}
