// Stand-in for the device SDK's InputDeviceTypes (the SDK is not in this repository): the kinds of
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
}
