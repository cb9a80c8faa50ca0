/*
 * Edits one float field of a character's retargeting configuration through a single undoable
 * command. The field is fixed at construction by the RetargetingConfigurationFloats value. Each
 * update builds a full configuration set from the component's current values, replaces that one
 * field and hands the set to the command. The BaseHandle session rules decide when the command
 * reaches the stack.
 */
using Entities.Animation.ClipPlayer;
using Entities.Animation;
using Entities.Components.Animation;
using Entities.Components;
using Entities.Helper;
using EntitiesUserFunctions;
using EntitiesUserFunctions.Commands.CustomCharacterRetargeting;
using EntityMathematics.Extensions;
using StudioRuntimes.Utilities;
using System;
using System.Numerics;

namespace StudioRuntimes.TransformHandles.Retargeting
{
    public class RetargetingFloatConfigurationChangeHandle : BaseHandle<float>, IFloatChangeHandle
    {
        private readonly RetargetedSkinConfigurationsComponent _component;
        /// <summary>
        /// Selects the configuration field this handle reads and writes; GetCurrentValue and
        /// UpdateValue switch on it.
        /// </summary>
        private readonly StudioRetargetingHelper.RetargetingConfigurationFloats _type;

        /// <summary>
        /// Null when no session is open, because Command is null then.
        /// </summary>
        private ChangeRetargetedSkinConfigurationsCommand _skinConfigurationsCommand => Command as ChangeRetargetedSkinConfigurationsCommand;

        public RetargetingFloatConfigurationChangeHandle(IStudioCommandStack commandStack, RetargetedSkinConfigurationsComponent component, StudioRetargetingHelper.RetargetingConfigurationFloats type) : base(commandStack)
        {
            _component = component;
            _type = type;
        }

        public override float GetCurrentValue()
        {
            // This mapping must match the one in UpdateValue (for example SHOULDER_HEIGHT to
            // ShoulderLevel, SHOULDER_SHIFT to ShoulderExtrusion). Otherwise HasValueChanged would
            // compare a different field from the one being edited. Unlisted types throw.
            return _type switch
            {
                StudioRetargetingHelper.RetargetingConfigurationFloats.SHOULDER_HEIGHT => _component.configurations.ShoulderLevel,
                StudioRetargetingHelper.RetargetingConfigurationFloats.SHOULDER_SHIFT => _component.configurations.ShoulderExtrusion,
                StudioRetargetingHelper.RetargetingConfigurationFloats.NECK_SHIFT => _component.configurations.NeckExtrusion,
                StudioRetargetingHelper.RetargetingConfigurationFloats.ARM_SPREAD => _component.configurations.ArmSpread,
                StudioRetargetingHelper.RetargetingConfigurationFloats.ARM_PREROLL => _component.configurations.ArmPreRoll,
                _ => throw new NotImplementedException()
            };
        }

        protected override ICommand CreateCommand(float originalValue)
        {
            // The command is built from the configurations as they are when the session starts,
            // not from the float passed in.
            return new ChangeRetargetedSkinConfigurationsCommand(_component, new RetargetedSkinConfigurationsComponent.RetargetingConfigurations(_component.configurations));
        }

        protected override void UpdateValue(float newValue)
        {
            // Builds a whole configuration set from the current values, so every field except the
            // selected one keeps its present value.
            var newConfigurations = new RetargetedSkinConfigurationsComponent.RetargetingConfigurations(_component.configurations);
            switch (_type)
            {
                case StudioRetargetingHelper.RetargetingConfigurationFloats.SHOULDER_HEIGHT:
                    {
                        newConfigurations.ShoulderLevel = newValue;
                        break;
                    }
                case StudioRetargetingHelper.RetargetingConfigurationFloats.SHOULDER_SHIFT:
                    {
                        newConfigurations.ShoulderExtrusion = newValue;
                        break;
                    }
                case StudioRetargetingHelper.RetargetingConfigurationFloats.NECK_SHIFT:
                    {
                        newConfigurations.NeckExtrusion = newValue;
                        break;
                    }
                case StudioRetargetingHelper.RetargetingConfigurationFloats.ARM_SPREAD:
                    {
                        newConfigurations.ArmSpread = newValue;
                        break;
                    }
                case StudioRetargetingHelper.RetargetingConfigurationFloats.ARM_PREROLL:
                    {
                        newConfigurations.ArmPreRoll = newValue;
                        break;
                    }
                default:
                    {
                        throw new NotImplementedException();
                    }
            }

            // Applying the change through the command, rather than writing to the component
            // directly, keeps the edit inside the pending undo step.
            _skinConfigurationsCommand.UpdateConfiguration(newConfigurations);
        }
    }
}
