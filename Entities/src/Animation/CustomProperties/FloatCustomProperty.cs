/*
 * A custom property holding a float, serialized under union tag 0.
 */
using MessagePack;

namespace Entities.Animation.CustomProperties
{
    [MessagePackObject(false)]
    public class FloatCustomProperty : TypedCustomProperty<float>
    {

    }
}
