namespace StudioRuntimes.TransformHandles
{
    /// <summary>
    /// An undoable edit of one value: live updates first, then one commit (see BaseHandle).
    /// </summary>
    public interface IHandle<T>
    {
        void UpdateContinuous(T newValue);

        void Commit();
    }

    /// <summary>
    /// A handle over one float setting.
    /// </summary>
    public interface IFloatChangeHandle : IHandle<float>
    {
    }
}
