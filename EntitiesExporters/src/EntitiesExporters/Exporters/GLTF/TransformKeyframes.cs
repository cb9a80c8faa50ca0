/*
 * Stores animation keys by float time. Rotation is always created, but Translation is created only
 * when the constructor is asked for it and otherwise stays null.
 */
using System.Collections.Generic;
using System.Numerics;

namespace EntitiesExporters.Exporters.GLTF
{
    internal class TransformKeyframes
    {
        public Dictionary<float, Vector3>    Translation { get; private set; }
        public Dictionary<float, Quaternion> Rotation    { get; private set; }

        public TransformKeyframes(bool initializeTranslation)
        {
            if (initializeTranslation)
            {
                Translation = new Dictionary<float, Vector3>();
            }
            Rotation = new Dictionary<float, Quaternion>();
        }
    }
}
