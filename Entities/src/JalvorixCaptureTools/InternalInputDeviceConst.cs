/*
 * Holds fixed integer plugin IDs for built-in input devices, plus the Coil Pro device ID string
 * and left and right foot label strings; the negative values are ordinary int IDs.
 */
namespace Entities.JalvorixCaptureTools
{
    public static class InternalInputDeviceConst
    {
        public const int SMARTSUIT_PRO_PLUGIN_ID = -1663953704;
        public const int SMARTGLOVES_PLUGIN_ID = 1832731038;
        public const int FACE_CAPTURE_IOS_PLUGIN_ID = -462091950;
        public const int FACE_CAPTURE_ANDROID_PLUGIN_ID = -1256824321;
        public const int COIL_PRO_PLUGIN_ID = -1896110854;
        public const string COILPRO_DEVICE_ID = "COILPRO00";
        public const string LEFT_FOOT_LABEL = "Left Foot";
        public const string RIGHT_FOOT_LABEL = "Right Foot";
    }
}
