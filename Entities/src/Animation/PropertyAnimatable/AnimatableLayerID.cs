namespace Entities.Animation.PropertyAnimatable
{
    /// <summary>
    /// Built in layers, there can be multiple additive layers.
    /// </summary>
    public enum AnimatableLayerID
    {
        /// <summary>
        /// Invalid layer ID 
        /// </summary>
        INVALID, 
        
        /// <summary>
        /// The main layer for direct animation, without any inputs.
        /// </summary>
        MAIN,
        
        /// <summary>
        /// The additive layer for keying time-adjusted animation.
        /// </summary>
        ADDITIVE,
        
        /// <summary>
        /// The baked layer is used to generate the baked action.
        /// </summary>
        BAKED,
        
        /// <summary>
        /// The smooth baked layer is used to re-sample the output curves from rig to skeleton.
        /// </summary>
        SMOOTHBAKED,
    }
}
