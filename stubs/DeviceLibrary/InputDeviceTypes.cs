// Stand-in for the device SDK's InputDeviceTypes and InputDevices (the SDK is not in this repository): the kinds of
// input device. Callers name two families: the hardware kinds (SMARTGLOVES, SNUITSUIT, ...) and the
// kinds a device pairs to an actor as (BodyCapture..., Smartgloves..., FaceCapture).
namespace DeviceLibrary
{
    public enum InputDeviceTypes
    {
        /// <summary>A device of none of the kinds below.</summary>
        Unknown,

        SMARTGLOVES,
        SNUITSUIT,
        SMARTGLOVE_TRU,
        SMARTGLOVE_SANE,
        STRETCH_SNUITSUIT,
        BARE_HUB,

        BodyCaptureClassic,
        BodyCaptureProfessional,
        SmartglovesLeft,
        SmartglovesRight,
        FaceCapture,
    }

    /// <summary>
    /// Device models. Callers written against several versions of the SDK name a glove in three
    /// ways; the other names follow the first one of the same value, in ascending order of value,
    /// which keeps ToString() on the first name.
    /// </summary>
    public enum InputDevices
    {
        SMARTGLOVE_LEFT,
        JalvorixSmartgloveLeft = SMARTGLOVE_LEFT,
        SmartglovesLeft = SMARTGLOVE_LEFT,
        SMARTGLOVE_RIGHT,
        JalvorixSmartgloveRight = SMARTGLOVE_RIGHT,
        SmartglovesRight = SMARTGLOVE_RIGHT,
        SMARTGLOVE_SANE,
        JalvorixSmartsuitProII,
        JalvorixGloveReadySuit,
        /// <summary>A glove of either side: the generic model of SMARTGLOVE_LEFT and SMARTGLOVE_RIGHT.</summary>
        Smartgloves,
    }
}
