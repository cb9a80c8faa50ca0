/*
 * Pairs an AnimationModel with a string id, exposing the model as IndexedContainer; both
 * properties stay settable.
 */
using Jalvorix.MotionEngine.Lacs;
using Jalvorix.MotionEngine.MotionEngine;
namespace Jalvorix.AnimationEditor.Server
{
    public sealed class AnimationModelIndex
    {
        /// <summary>
        /// Arguments are assigned as given, without null checks.
        /// </summary>
        public AnimationModelIndex(string id,AnimationModel model)
        {
            Id = id;
            IndexedContainer = model;
        }

        public string Id { get; set; }
        public AnimationModel IndexedContainer { get; set; }
    }
}
