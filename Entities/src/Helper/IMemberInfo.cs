using System;
using System.Collections.Generic;
using System.Reflection;
using Entities.Abstractions;
using Entities.Reflection;
using Entities.Components.Reference;
using Entities.ExposedDetails;
using Entities.Persistence.Serializer;

namespace Entities.Helper
{
    /// <summary> Implements helper functionality to generically access any members of a component interactively by name. 
    /// Exposes direct getters and setters and returns a hierarchical Property model struct with all details
    /// exposable for end users.</summary>
    public interface IMemberInfo
    {
        MemberInfo member { get; }
        object instance { get; }
        /// <summary>
        /// Children form the hierarchy below this member; GetPath gives this member's position in
        /// that tree.
        /// </summary>
        List<HierarchyMemberInfo> children { get; set; }
        string name { get; }

        /// <summary>
        /// GetValue and SetValue act on the member of instance.
        /// </summary>
        object GetValue();
        void SetValue(object value);
        bool IsClass();
        bool IsCustomClass();
        bool IsPrimitiveType();
        bool IsCollection();
        Type GetValueType();
        string GetPath();
    }
}
