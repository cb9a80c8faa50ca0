/*
 * Resolves a sync name to a reflected member of a path-segment object and wraps it for invocation
 * or assignment. The lookups compare names from SyncableAttribute, never the C# member names.
 * Methods and properties are found differently and fail differently: a missing method throws,
 * while a missing property returns false with a null result.
 */
using Entities.Helper;
using System;
using System.Reflection;

namespace Entities.Synchronization
{
    public static class SynchronizationFactory
    {
        /// <summary>
        /// Both instance and non-public methods are searched, so a private method marked Syncable
        /// can be found as well.
        /// </summary>
        public static bool FindMethod(ISynchronizedMemberPathSegment memberContainer, string methodName, out SynchronizationMethod synchronizationMethod)
        {
            var allMethods = memberContainer.GetType().GetAllMethodsOfAttribute(typeof(SyncableAttribute), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            MethodInfo memberInfo = null;
            //Search for our method...
            foreach (var method in allMethods)
            {
                // The first match wins, by case-sensitive ordinal equality. For example, Entity's
                // Rename carries Syncable("entityRename"), so methodName "entityRename" resolves
                // to Rename.
                if (method.GetCustomAttribute<SyncableAttribute>().name.Equals(methodName))
                {
                    memberInfo = (MethodInfo)method;
                    break;
                }
            }

            //If we did not find one...
            if (memberInfo == null)
            {
                // The message includes the container's TotalPath and PathSegment to identify which
                // object lacked the name.
                throw new Exception($"Method '{methodName}' not found in type '{memberContainer.GetType()}' for totalPath:{memberContainer.TotalPath} and pathSemgent:{memberContainer.PathSegment}");
            }

            synchronizationMethod =  new SynchronizationMethod(memberContainer, (MethodInfo)memberInfo);

            // Reaching this point means a match was found, so the method returns true.
            return synchronizationMethod != null;
        }

        public static bool FindProperty(ISynchronizedMemberPathSegment memberContainer, string memberName, out SynchronizationProperty synchronizationProperty)
        {
            // Members are gathered recursively from the container object, so a match may belong to
            // a nested object rather than the container itself.
            var allMethodsOfAttribute = ReflectionHelper.GetAllMembersRecursively(memberContainer, typeof(SyncableAttribute));
            HierarchyMemberInfo foundMember = null;
            foreach (var member in allMethodsOfAttribute)
            {
                if (member.member.GetCustomAttribute<SyncableAttribute>().name.Equals(memberName))
                {
                    foundMember = member;
                    break;
                }
            }

            // Callers must check the return value, because no exception is thrown here.
            if (foundMember == null)
            {
                synchronizationProperty = null;
                return false;
            }

            synchronizationProperty = new SynchronizationProperty(memberContainer, foundMember);

            return true;
        }

    }
}
