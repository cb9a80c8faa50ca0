/*
 * Exposes one float component (X, Y, Z or W) of a Quaternion held by a parent accessor. Reads copy
 * the quaternion from the parent. Writes copy it, set the component and store the whole value back
 * through the parent, since a boxed struct cannot be changed in place. The proxy has no children
 * or attributes.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Reflection;
using Entities.Helper;

namespace Entities.Reflection
{
    public class ProxyQuaternion3DeepAccesssor : ProxyStructDeepAccessor<Quaternion>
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

        /// <summary>
        /// The parent's value must be a Quaternion, or the casts in GetValue and SetValue throw
        /// InvalidCastException.
        /// </summary>
        public ProxyQuaternion3DeepAccesssor(string path, IDeepAccessor parent)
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
            return _parent.GetValue();
        }

        public override object GetValue()
        {
            // Paths are matched case-sensitively; each match reads a fresh copy through GetOwner.
            if (_path == "X")
                return ((Quaternion)GetOwner()).X;
            if (_path == "Y")
                return ((Quaternion)GetOwner()).Y;
            if (_path == "Z")
                return ((Quaternion)GetOwner()).Z;
            if (_path == "W")
                return ((Quaternion)GetOwner()).W;

            throw new Exception("Path does not exist in object.");
        }

        public override bool IsAttributeDefined<AttributeType>(bool inherit)
        {
            return false;
        }
    
        public override void SetValue(object value)
        {
            var quaternion = (Quaternion)_parent.GetValue();
            // value must be a boxed float; other numeric boxes throw InvalidCastException. An
            // unknown path leaves the copy as it was.
            if (_path == "X")
                quaternion.X = (float)value;
            else if (_path == "Y")
                quaternion.Y = (float)value;
            else if (_path == "Z")
                quaternion.Z = (float)value;
            else if (_path == "W")
                quaternion.W = (float)value;
            
            // Storing the whole quaternion is what makes the change visible; for example, setting
            // W to 1f on (0,0,0,0) stores (0,0,0,1) in the parent.
            _parent.SetValue(quaternion);
        }
    }
}
