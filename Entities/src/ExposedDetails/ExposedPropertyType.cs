/*
 * Tags the value type of an exposed property; values are explicit and spaced apart, so a new entry
 * can take an unused number between them while existing numbers stay the same.
 */
namespace Entities.ExposedDetails
{
    public enum ExposedPropertyType
    {
        NONE  = 0,
        FLOAT = 10,
        DOUBLE = 15,
        INT = 20,
        BYTE = 25,
        STRING = 30,
        VECTOR2 = 39,
        VECTOR3 = 40,
        VECTOR4 = 41,
        MATRIX4X4 = 44,
        FACE_CORRECTION_CONFIGURATION = 45,
        QUATERNION = 50,
        ENTITY = 60,
        COMPONENT = 70,
        BOOL = 80,
        COLOR = 90,
        ENUM = 100,
        CONTAINER = 110,
        ACTION = 120,
        TAKE = 130,
        CLIP_GROUP = 140
    }
}
