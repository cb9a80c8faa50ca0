/*
 * Exposes one float component (X, Y or Z) of a Vector3 held by a parent accessor. Reads copy the
 * vector from the parent. Writes copy it, change the component and store the whole vector back
 * through the parent, because changing only a copy of a value type would be lost.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using Entities.Helper;

namespace Entities.Reflection
{
    public class ProxyVector3DeepAccesssor : ProxyStructDeepAccessor<Vector3>
    {
        private IDeepAccessor _parent;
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

        public ProxyVector3DeepAccesssor(string path, IDeepAccessor parent)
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

        public override object GetOwner()
        {
            // Boxed copy of the parent's current vector; casting it to Vector3 throws
            // InvalidCastException if the parent holds another type.
            return _parent.GetValue();
        }

        public override object GetValue()
        {
            if (_path == "X")
                return ((Vector3)GetOwner()).X;
            if (_path == "Y")
                return ((Vector3)GetOwner()).Y;
            if (_path == "Z")
                return ((Vector3)GetOwner()).Z;

            // Reached for any path other than X, Y or Z, matched case-sensitively.
            throw new Exception("Path does not exist in object.");
        }

        public override bool IsAttributeDefined<AttributeType>(bool inherit)
        {
            return false;
        }
    
        public override void SetValue(object value)
        {
            var vector = (Vector3)_parent.GetValue();
            // value must be a boxed float; a path that matches none leaves the vector unchanged.
            if (_path == "X")
                vector.X = (float)value;
            else if (_path == "Y")
                vector.Y = (float)value;
            else if (_path == "Z")
                vector.Z = (float)value;
            
            // E.g. setting Y to 5f on (1,2,3) stores (1,5,3) in the parent, which may pass it
            // further up if it lives inside another struct.
            _parent.SetValue(vector);
        }
    }
}
