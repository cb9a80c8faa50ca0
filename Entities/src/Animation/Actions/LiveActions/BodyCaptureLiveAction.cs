/*
 * Base for body capture live actions, adding a serialized paired component reference next to the
 * live target. That reference is resolved against the world after the base class resolves its own
 * target, so it is ready whenever the live target is. The protected parameterless constructor
 * serves deserialization, and the public constructor passes name, device id, plugin id and logger
 * straight to the base.
 */
using MessagePack;
using EntityTypes.ExposedDetails.Attributes;
using Entities.Components;
using Entities.Components.Reference;
using Serilog;


namespace Entities.Animation.Actions.LiveActions
{
    [MessagePackObject(false)]
    public abstract class BodyCaptureLiveAction : BaseLiveAction
    {
        // --- newton reference should not be used inside constraints, because it can be null ---

        [Key("newtonRef")]
        [ExposedProperty("Paired Newton")]
        public readonly ComponentReference<NewtonComponent> pairedNewtonReference = new ComponentReference<NewtonComponent>();

        protected BodyCaptureLiveAction() : base()
        {
        }

        public BodyCaptureLiveAction(string name, string deviceID, int pluginID, ILogger logger = null) : base(name, deviceID, pluginID, logger)
        {
        }

        #region Serialization

        /// <summary>
        /// Runs the base resolution first, so the live target is resolved before the paired
        /// reference.
        /// </summary>
        public override void ResolveDependencies(Persistence.IWorld.IWorldOfEntities world)
        {
            base.ResolveDependencies(world);

            pairedNewtonReference.Deserialize(world);
        }

        #endregion
    }
}
