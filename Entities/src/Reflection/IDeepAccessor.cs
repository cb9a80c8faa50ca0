using Entities.Helper;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Entities.Reflection
{
    /// <summary>
    /// Use MemberInfo for new code.
    /// </summary>
    [Obsolete("IDeepAccessor is depricated. Use MemberInfo instead.")]
    public interface IDeepAccessor
    {
        IEnumerable<AttributeType> GetCustomAttributes<AttributeType>(bool inherit) where AttributeType : Attribute;

        AttributeType GetCustomAttribute<AttributeType>(bool inherit = true) where AttributeType : Attribute;

        bool IsAttributeDefined<AttributeType>(bool inherit = true) where AttributeType : Attribute;

        IDeepAccessor Parent { get; }

        object GetOwner();

        object GetValue();

        void SetValue(object value);

        /// <summary>
        /// I = Interface,     isStruct == false
        /// S = Struct,        isStruct == true
        /// C = Class,         isStruct == false
        /// P = Property,      isStruct == false (could possibly be false)
        /// M = Method || Void isStruct == false (could possibly be false)
        /// F = Field,         isStruct == false (could possibly be true)
        /// E = Event,         isStruct == false (could possibly be true)
        /// EI= Enum type,     isStruct == false (could possibly be true)
        /// EV= Enum value,    isStruct == false (could possibly be true)
        /// T = Type,          isStruct == false 
        /// G = Generic param, 
        /// N = Namespace,      
        /// A = Assembly,       
        /// X = Unknown
        /// </summary>
        bool isStruct { get; }

        string Name { get; }

        Type AccessorType { get; }

        /// <summary>
        /// By default, looks up both public and non-public instance members by name.
        /// </summary>
        IDeepAccessor GetAccessor( string accessorName, BindingFlags bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic );
    }
}
