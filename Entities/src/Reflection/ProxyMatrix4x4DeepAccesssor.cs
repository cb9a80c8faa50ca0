/*
 * Exposes one float element of a Matrix4x4 held by a parent accessor, selected by a name such as
 * M23. Matrix4x4 is a value type, so no reference into it exists: reads take a fresh copy from the
 * parent. Writes copy the matrix, change one element and store the whole matrix back through the
 * parent, which passes it further up if it sits inside another struct. The proxy is a leaf, with
 * no children or attributes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using Entities.Helper;

namespace Entities.Reflection
{
    public class ProxyMatrix4x4DeepAccesssor : ProxyStructDeepAccessor<Matrix4x4>
    {
        /// <summary>
        /// The accessor whose value is the matrix; every read and write goes through it, so it must
        /// not be null.
        /// </summary>
        private IDeepAccessor _parent;
        /// <summary>
        /// Element name, compared case-sensitively against M11 to M44; it doubles as the Name of
        /// this accessor.
        /// </summary>
        private string _path;

        public override IDeepAccessor Parent
        {
            get
            {
                return _parent;
            }
        }

        public override bool isStruct
        {
            get
            {
                // Reported false since the element is a float; the write-back to the parent is
                // done unconditionally in SetValue instead of through this flag.
                return false;
            }
        }
  
        public override string Name
        {
            get
            {
                return _path;
            }
        }

        public override Type AccessorType
        {
            get
            {
                return typeof(float);
            }
        }

        public ProxyMatrix4x4DeepAccesssor(string path, IDeepAccessor parent)
        {
            _path = path;
            _parent = parent;
        }

        public override IDeepAccessor GetAccessor(string accessorName, BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)
        {
            // A accessor in the case of these paths is not needed because they are a value type.
            return null;
        }

        public override AttributeType GetCustomAttribute<AttributeType>(bool inherit)
        {
            // A proxy has no custom attributes.
            return null;
        }

        public override IEnumerable<AttributeType> GetCustomAttributes<AttributeType>(bool inherit)
        {
            // A proxy has no custom attributes.
            return null;
        }

        /// <summary>
        /// Returns a boxed copy of the matrix, read anew from the parent on each call.
        /// </summary>
        public override object GetOwner()
        {
            return _parent.GetValue();
        }

        public override object GetValue()
        {
            // Each case calls GetOwner again, so each read fetches the matrix from the parent;
            // e.g. path M23 on the identity matrix returns 0f boxed as object.
            switch (_path)
            {
                case "M11":
                    return ((Matrix4x4)GetOwner()).M11;
                case "M12":
                    return ((Matrix4x4)GetOwner()).M12;
                case "M13":
                    return ((Matrix4x4)GetOwner()).M13;
                case "M14":
                    return ((Matrix4x4)GetOwner()).M14;
                case "M21":
                    return ((Matrix4x4)GetOwner()).M21;
                case "M22":
                    return ((Matrix4x4)GetOwner()).M22;
                case "M23":
                    return ((Matrix4x4)GetOwner()).M23;
                case "M24":
                    return ((Matrix4x4)GetOwner()).M24;
                case "M31":
                    return ((Matrix4x4)GetOwner()).M31;
                case "M32":
                    return ((Matrix4x4)GetOwner()).M32;
                case "M33":
                    return ((Matrix4x4)GetOwner()).M33;
                case "M34":
                    return ((Matrix4x4)GetOwner()).M34;
                case "M41":
                    return ((Matrix4x4)GetOwner()).M41;
                case "M42":
                    return ((Matrix4x4)GetOwner()).M42;
                case "M43":
                    return ((Matrix4x4)GetOwner()).M43;
                case "M44":
                    return ((Matrix4x4)GetOwner()).M44;
            }

            // Any other path ends here, including a different casing such as m23.
            throw new Exception("Path does not exist in object.");
        }

        public override bool IsAttributeDefined<AttributeType>(bool inherit)
        {
            return false;
        }
    
        public override void SetValue(object value)
        {
            // Works on a local copy; changes to it alone would be lost, which is why the copy is
            // stored back at the end.
            var matrix = (Matrix4x4)_parent.GetValue();
            switch(_path)
            {
                case "M11":
                    // The unboxing cast needs exactly a boxed float; a boxed double or int throws
                    // InvalidCastException before the matrix is touched.
                    matrix.M11 = (float)value;
                    break;
                case "M12":
                    matrix.M12 = (float)value;
                    break;
                case "M13":
                    matrix.M13 = (float)value;
                    break;
                case "M14":
                    matrix.M14 = (float)value;
                    break;
                case "M21":
                    matrix.M21 = (float)value;
                    break;
                case "M22":
                    matrix.M22 = (float)value;
                    break;
                case "M23":
                    matrix.M23 = (float)value;
                    break;
                case "M24":
                    matrix.M24 = (float)value;
                    break;
                case "M31":
                    matrix.M31 = (float)value;
                    break;
                case "M32":
                    matrix.M32 = (float)value;
                    break;
                case "M33":
                    matrix.M33 = (float)value;
                    break;
                case "M34":
                    matrix.M34 = (float)value;
                    break;
                case "M41":
                    matrix.M41 = (float)value;
                    break;
                case "M42":
                    matrix.M42 = (float)value;
                    break;
                case "M43":
                    matrix.M43 = (float)value;
                    break;
                case "M44":
                    matrix.M44 = (float)value;
                    break;
            }
            
            // An unknown path changes nothing above but still writes the unchanged matrix back to
            // the parent.
            _parent.SetValue(matrix);
        }
    }
}
