namespace EntityTypes
{
    /// <summary>
    /// A source of live input: a capture device reached over USB or Wi-Fi, or the live action and
    /// component that receive its data in a scene. They are matched to each other by DeviceID.
    /// </summary>
    public interface IInputDevice
    {
        /// <summary>The product (plugin) id of the kind of device.</summary>
        int ProductID { get; }

        string DeviceID { get; }
    }

    public interface ISmartgloveInputDevice : IInputDevice
    {
        bool IsRight { get; }
    }

    public interface ISmartsuitProInputDevice : IInputDevice
    {
    }
}
