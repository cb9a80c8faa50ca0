/*
 * Holds default port numbers for the sensor hub, world and face receivers.
 */
namespace Entities.Connection
{
    public static class DefaultPorts
    {
        public const int SENSORHUB_RECEIVER_DEFAULT_PORT = 14041;

        public const int WORLD_RECEIVER_DEFAULT_PORT = 14447;

        public const int FACE_RECEIVER_DEFAULT_PORT = 14448;
    }
}
