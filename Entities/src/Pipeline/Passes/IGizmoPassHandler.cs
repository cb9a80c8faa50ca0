namespace Entities.Pipeline.Passes
{
    /// <summary>
    /// This interface provides a way to interact with the render engine, and draw simple
    /// graphical structures over the viewport.
    /// </summary>
    public interface IGizmoPassHandler
    {
        /// <summary>
        /// This function is called for each relevant entity in the world, each frame.
        /// </summary>
        void OnGizmoDraw(bool entityIsSelected);
    }
}
