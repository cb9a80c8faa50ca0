/*
 * Reflection helpers that list a type's properties, fields and methods, filter them by attribute
 * or by member type, and read or write member values through one MemberInfo interface. Listings
 * requested with the default binding flags are cached per type in static dictionaries, each
 * guarded by its own lock, while any other flags are recomputed on every call.
 * GetAllMembersRecursively turns a live object into a tree of HierarchyMemberInfo nodes, where
 * InstanceMemberInfo wraps a member of an object and ListMemberInfo wraps one indexed element of a
 * list member, so GetPath can name any node from the root. SearchUtils adds binary and linear
 * searches over lists sorted in ascending order.
 */
using EntityTypes;
using MessagePack;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Entities.Helper
{
    /// <summary>
    /// Extension methods on Type and MemberInfo; the member-level helpers handle fields and
    /// properties only and throw NotImplementedException for any other MemberType.
    /// </summary>
    public static class ReflectionHelper
    {
        /// <summary>
        /// Instance members of any visibility, with static members excluded; only calls passing
        /// exactly this value use the caches below.
        /// </summary>
        private const BindingFlags DEFAULT_BINDING_FLAGS = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static bool IsCollection(this Type type)
        {
            // Strings implement IEnumerable of char, so they are excluded and stay scalar values,
            // while arrays, lists and dictionaries all count as collections.
            return typeof(IEnumerable).IsAssignableFrom(type) && !typeof(string).IsAssignableFrom(type);
        }

        public static bool IsPrimitiveType(this Type type)
        {
            // Any value type counts, so structs and enums are treated like primitives, and string
            // is the one reference type added; IsCustomClass relies on this to exclude strings.
            return type.IsPrimitive || type.IsValueType || (type == typeof(string));
        }

        /// <summary>
        /// Cached lists are handed out directly, so every caller for the same type gets the same
        /// list instance and must not modify it.
        /// </summary>
        private static Dictionary<Type, IEnumerable<MemberInfo>> cachedTypeToMembersDictionary = new Dictionary<Type, IEnumerable<MemberInfo>>();
        private static Dictionary<(Type, Type), IEnumerable<MemberInfo>> cachedTypeToMembersWithAttributeDictionary = new Dictionary<(Type, Type), IEnumerable<MemberInfo>>();
        private static Dictionary<Type, IEnumerable<MemberInfo>> cachedTypeToMethodsDictionary = new Dictionary<Type, IEnumerable<MemberInfo>>();

        /// <summary>
        /// One lock per cache; GetAllMembersOfAttribute holds its own lock and then takes the
        /// members lock through GetAllMembers, and no method takes them in the opposite order.
        /// </summary>
        private static readonly object cachedTypeToMembersDictionaryLock = new object();
        private static readonly object cachedTypeToMembersWithAttributeDictionaryLock = new object();
        private static readonly object cachedTypeToMethodsDictionaryLock = new object();


        /// <summary>
        /// Builds a fresh list of properties, then fields, then methods, so callers may change the
        /// result without touching the caches.
        /// </summary>
        public static IEnumerable<MemberInfo> GetAllMembersAndMethods(this Type type, BindingFlags flags = DEFAULT_BINDING_FLAGS)
        {
            var ret = new List<MemberInfo>();
            ret.AddRange(type.GetAllMembers(flags));
            ret.AddRange(type.GetAllMethods(flags));
            return ret;

        }

        public static IEnumerable<MemberInfo> GetAllMethods(this Type type, BindingFlags flags = DEFAULT_BINDING_FLAGS)
        {

            // The cache key is the type alone, so only the default flags may be cached; an entry
            // built with other flags would be returned for the wrong query.
            if (flags == DEFAULT_BINDING_FLAGS)
            {
                // Check and insert run under one lock so two threads cannot both add the same
                // type, which would make Dictionary.Add throw.
                lock (cachedTypeToMethodsDictionaryLock)
                {
                    if (cachedTypeToMethodsDictionary.ContainsKey(type))
                    {
                        return cachedTypeToMethodsDictionary[type];
                    }

                    // The listing includes inherited methods such as ToString and property
                    // accessor methods, not only methods declared on the type.
                    var list = new List<MemberInfo>(type.GetMethods(flags));
                    cachedTypeToMethodsDictionary.Add(type, list);

                    return list;
                }
            }
            else
            {
                return new List<MemberInfo>(type.GetMethods(flags));
            }

        }

        /// <summary>
        /// Not cached itself: it filters the method listing again on each call, keeping methods on
        /// which the attribute is defined.
        /// </summary>
        public static IEnumerable<MemberInfo> GetAllMethodsOfAttribute(this Type type, Type attribute, BindingFlags flags = DEFAULT_BINDING_FLAGS)
        {
            IEnumerable<MemberInfo> methodList = type.GetAllMethods(flags);
            var ret = new List<MemberInfo>();
            foreach (var memberInfo in methodList)
            {
                if (memberInfo.IsDefined(attribute, true))
                    ret.Add(memberInfo);
            }
            return ret;
        }

        /// <summary>
        /// This method will return all properties and fields of given type.
        /// Results for the default binding flags are cached.
        /// </summary>
        /// <returns>IEnumerable of MemberInfo, properties first, then fields.</returns>
        public static IEnumerable<MemberInfo> GetAllMembers(this Type type, BindingFlags flags = DEFAULT_BINDING_FLAGS)
        {
            if (flags == DEFAULT_BINDING_FLAGS)
            {
                lock (cachedTypeToMembersDictionaryLock)
                {
                    if (cachedTypeToMembersDictionary.ContainsKey(type))
                    {
                        return cachedTypeToMembersDictionary[type];
                    }

                    List<MemberInfo> list = new List<MemberInfo>();
                    // Properties are added before fields, and callers that search or copy members
                    // see them in that order.
                    list.AddRange(type.GetProperties(flags));
                    list.AddRange(type.GetFields(flags));

                    cachedTypeToMembersDictionary.Add(type, list);

                    return list;
                }
            }
            else
            {
                List<MemberInfo> list = new List<MemberInfo>();
                list.AddRange(type.GetProperties(flags));
                list.AddRange(type.GetFields(flags));
                return list;
            }

        }

        /// <summary>
        /// Results are cached per (type, attribute) pair, so one type queried with two attributes
        /// has two entries.
        /// </summary>
        public static IEnumerable<MemberInfo> GetAllMembersOfAttribute(this Type type, Type attribute, BindingFlags flags = DEFAULT_BINDING_FLAGS)
        {
            if (flags == DEFAULT_BINDING_FLAGS)
            {
                lock (cachedTypeToMembersWithAttributeDictionaryLock)
                {
                    //if member with attribute already cached, return it from cache
                    if (cachedTypeToMembersWithAttributeDictionary.ContainsKey((type, attribute)))
                    {
                        return cachedTypeToMembersWithAttributeDictionary[(type, attribute)];
                    }

                    // Called with the default flags here, so the unfiltered member list also comes
                    // from the member cache.
                    var members = type.GetAllMembers(flags);

                    var ret = new List<MemberInfo>();
                    foreach (var memberInfo in members)
                    {
                        if (memberInfo.IsDefined(attribute, true))
                            ret.Add(memberInfo);
                    }

                    cachedTypeToMembersWithAttributeDictionary.Add((type, attribute), ret);

                    return ret;
                }
            }
            else
            {
                var members = type.GetAllMembers(flags);

                var ret = new List<MemberInfo>();
                foreach (var memberInfo in members)
                {
                    if (memberInfo.IsDefined(attribute, true))
                        ret.Add(memberInfo);
                }
                return ret;
            }
        }

        /// <summary>
        /// Returns the first member, in property-then-field order, whose attribute of that type
        /// satisfies the predicate, or null when none does.
        /// </summary>
        public static MemberInfo FindMemberOfAttribute<AttributeType>(this Type type, Func<AttributeType, bool> predicate, BindingFlags flags = DEFAULT_BINDING_FLAGS) where AttributeType : Attribute
        {
            var members = type.GetAllMembers(flags);
            foreach (var memberInfo in members)
            {
                var attr = memberInfo.GetCustomAttribute<AttributeType>(true);
                if (attr != null && predicate(attr))
                {
                    return memberInfo;
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps members whose declared type can hold a memberType value; e.g. memberType
        /// IEnumerable matches a List&lt;int&gt; field and also a string field.
        /// </summary>
        public static IEnumerable<MemberInfo> GetAllMembersOfType(this Type type, Type memberType, BindingFlags flags = DEFAULT_BINDING_FLAGS)
        {
            var members = type.GetAllMembers(flags);

            var ret = new List<MemberInfo>();
            foreach (var memberInfo in members)
            {
                if (memberType.IsAssignableFrom(memberInfo.GetObjectType()))
                    ret.Add(memberInfo);
            }
            return ret;

        }

        /// <summary>
        /// Members carrying the attribute come first, then methods carrying it, in a new list.
        /// </summary>
        public static IEnumerable<MemberInfo> GetAllMembersAndMethods(this Type type, Type attribute, BindingFlags flags = DEFAULT_BINDING_FLAGS)
        {
            var ret = new List<MemberInfo>();
            ret.AddRange(type.GetAllMembersOfAttribute(attribute, flags));
            ret.AddRange(type.GetAllMethodsOfAttribute(attribute, flags));
            return ret;

        }

        /// <summary>
        /// Methods, events and other member kinds throw, so callers must pass members from
        /// GetAllMembers rather than GetAllMethods.
        /// </summary>
        public static object GetValue(this MemberInfo memberInfo, System.Object instance)
        {
            switch (memberInfo.MemberType)
            {
                case MemberTypes.Field:
                    return ((FieldInfo)memberInfo).GetValue(instance);
                case MemberTypes.Property:
                    return ((PropertyInfo)memberInfo).GetValue(instance);
                default:
                    throw new NotImplementedException();
            }
        }

        public static void SetValue(this MemberInfo memberInfo, System.Object instance, System.Object value)
        {
            switch (memberInfo.MemberType)
            {
                // Fields get no type check here; rejecting a mismatched value is left to
                // FieldInfo.SetValue.
                case MemberTypes.Field:
                    ((FieldInfo)memberInfo).SetValue(instance, value);
                    break;
                case MemberTypes.Property:
                    // A property without a setter is skipped without an error, so copy helpers
                    // pass over get-only properties.
                    if (((PropertyInfo)memberInfo).CanWrite)
                    {
                        var objectType = memberInfo.GetObjectType();
                        // The value's runtime type must be assignable to the property type.
                        // Null passes this check.
                        if (value != null && !objectType.IsAssignableFrom(value.GetType()))
                        {
                            throw new ArgumentException(string.Format("Object type {0} differs from {1}, cannot SetValue", value.GetType(), objectType));
                        }
                        ((PropertyInfo)memberInfo).SetValue(instance, value);
                    }
                    break;
                default:
                    throw new NotImplementedException();
            }
        }

        public static bool IsReadOnly(this MemberInfo memberInfo)
        {
            switch (memberInfo.MemberType)
            {
                case MemberTypes.Field:
                    // IsInitOnly is true for readonly fields.
                    return ((FieldInfo)memberInfo).IsInitOnly;
                case MemberTypes.Property:
                    return !((PropertyInfo)memberInfo).CanWrite;
                default:
                    throw new NotImplementedException();
            }
        }

        public static bool IsCollection(this MemberInfo memberInfo)
        {
            return IsCollection(memberInfo.GetObjectType());
        }

        /// <summary>
        /// Declared type of the field or property, not the runtime type of its current value.
        /// </summary>
        public static Type GetObjectType(this MemberInfo memberInfo)
        {
            switch (memberInfo.MemberType)
            {
                case MemberTypes.Field:
                    return ((FieldInfo)memberInfo).FieldType;
                case MemberTypes.Property:
                    return ((PropertyInfo)memberInfo).PropertyType;
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Builds nodes for the members of instance that carry attribute; a collection member gets
        /// one ListMemberInfo child per IList element and its elements are not searched further, a
        /// custom-class member recurses into its current value, and null values stay leaves with
        /// empty children.
        /// </summary>
        public static List<HierarchyMemberInfo> GetAllMembersRecursively(object instance, Type attribute, HierarchyMemberInfo parent = null)
        {
            // Uses the runtime type of instance, so members declared by a subclass are found too.
            IEnumerable<MemberInfo> memberList = instance.GetType().GetAllMembersOfAttribute(attribute, DEFAULT_BINDING_FLAGS);
            var ret = new List<HierarchyMemberInfo>();
            foreach (var memberInfo in memberList)
            {
                // The node keeps the object it was read from, so its GetValue and SetValue act on
                // that live object.
                HierarchyMemberInfo li = new InstanceMemberInfo(memberInfo, instance);
                li.parent = parent;

                // Collection is tested first because a List field also passes IsCustomClass; this
                // order makes it a list node instead of recursing into List's own members.
                if (li.IsCollection())
                {
                    object value = li.GetValue();
                    if (value != null)
                    {
                        // Only collections implementing IList get children. Other IEnumerable
                        // values give null here and stay as leaves.
                        IList list = value as IList;
                        for (int i = 0; list != null && i < list.Count; ++i)
                        {
                            // E.g. a member items holding three elements gives children named
                            // items[0] to items[2], whose GetPath is items.items[0] and so on.
                            HierarchyMemberInfo child = new ListMemberInfo(memberInfo, list, i);
                            child.parent = li;
                            li.children.Add(child);
                        }
                    }
                }
                else if (li.IsCustomClass())
                {
                    object value = li.GetValue();
                    if (value != null)
                    {
                        // Passing li as parent links the returned nodes back to this one, so their
                        // paths start with this member's name.
                        var children = GetAllMembersRecursively(value, attribute, li);
                        li.children = children;
                    }
                }

                ret.Add(li);
            }
            return ret;
        }

        public static bool IsClass(this MemberInfo memberInfo)
        {
            switch (memberInfo.MemberType)
            {
                case MemberTypes.Field:
                    return ((FieldInfo)memberInfo).FieldType.IsClass;
                case MemberTypes.Property:
                    return ((PropertyInfo)memberInfo).PropertyType.IsClass;
                default:
                    throw new NotImplementedException();
            }
        }

        public static bool IsClass(this Type typeInfo)
        {
            return typeInfo.IsClass;
        }

        public static bool IsPrimitiveType(this MemberInfo memberInfo)
        {
            return IsPrimitiveType(memberInfo.GetObjectType());
        }

        public static bool IsCustomClass(this MemberInfo memberInfo)
        {
            // E.g. a List<int> field or a field of a user class counts, while string, int and any
            // struct do not.
            return IsClass(memberInfo) && !IsPrimitiveType(memberInfo);
        }

        public static bool IsCustomClass(this Type typeInfo)
        {
            return IsClass(typeInfo) && !IsPrimitiveType(typeInfo);
        }

        /// <summary>
        /// Copies every member marked with MessagePack's KeyAttribute from source into destination
        /// and returns destination; members are looked up on typeof(T), so extra members of a
        /// derived runtime type are not copied.
        /// </summary>
        public static T CopyMessagePackKeyValues<T>(T source, T destination) where T : class
        {
            var members = typeof(T).GetAllMembersOfAttribute(typeof(KeyAttribute));
            foreach (var memberInfo in members)
            {
                var value = memberInfo.GetValue(source);
                memberInfo.SetValue(destination, value);
            }
            return destination;
        }

        public static object GetItemAtIndex(object instance, int index)
        {
            // Looks up the indexer getter on the runtime type by its accessor name and invokes it
            // with the boxed index.
            return instance.GetType().GetMethod("get_Item").Invoke(instance, new object[] { index });
        }

        public static void SetItemAtIndex(object instance, int index, object value)
        {
            instance.GetType().GetMethod("set_Item").Invoke(instance, new object[] { index, value });
        }

        public static bool HasParameterlessConstructor(this Type type)
        {
            // GetConstructors without flags returns public instance constructors only, so a
            // private parameterless constructor yields false, as does a struct that declares no
            // constructors.
            var ctors = type.GetConstructors();
            foreach (var item in ctors)
            {
                if (item.GetParameters().Length == 0)
                {
                    return true;
                }
            }
            return false;
        }

        public static T ShallowCopyClass<T>(T givenClass, BindingFlags flags = DEFAULT_BINDING_FLAGS) where T : class
        {
            // Activator.CreateInstance needs a public parameterless constructor on T, which
            // HasParameterlessConstructor can test beforehand.
            T newInstance = Activator.CreateInstance(typeof(T)) as T;

            // Values are copied member by member, so reference-typed members end up shared by both
            // objects, and get-only properties keep their default values.
            foreach (var memberInfo in typeof(T).GetAllMembers(flags))
            {
                var value = memberInfo.GetValue(givenClass);
                memberInfo.SetValue(newInstance, value);
            }

            return newInstance;
        }
    }

    /// <summary>
    /// One node of the member tree; subclasses decide how the value is read and written, while the
    /// type tests here use the member's declared type.
    /// </summary>
    public abstract class HierarchyMemberInfo : IMemberInfo
    {
        public abstract object GetValue();
        public abstract void SetValue(object value);

        public HierarchyMemberInfo parent { get; set; }

        public MemberInfo member { get; protected set; }

        public object instance { get; protected set; }

        public virtual Type GetValueType()
        {
            return member.GetObjectType();
        }

        public bool IsPrimitiveType()
        {
            return member.IsPrimitiveType();
        }

        public bool IsClass()
        {
            return member.IsClass();
        }

        public bool IsCustomClass()
        {
            return member.IsCustomClass();
        }

        public bool IsCollection()
        {
            return member.IsCollection();
        }

        public virtual string name
        {
            get { return member.Name; }
        }

        /// <summary>
        /// Joins names from the root down with dots; e.g. node speed under node engine under root
        /// car gives car.engine.speed.
        /// </summary>
        public string GetPath()
        {
            if (parent != null)
            {
                return parent.GetPath() + "." + name;
            }
            return name;
        }

        /// <summary>
        /// Starts empty so leaves can be enumerated without null checks; GetAllMembersRecursively
        /// replaces it for custom-class nodes.
        /// </summary>
        public List<HierarchyMemberInfo> children { get; set; } = new List<HierarchyMemberInfo>();
    }

    public class InstanceMemberInfo : HierarchyMemberInfo
    {
        public InstanceMemberInfo(MemberInfo memberInfo, object instance)
        {
            this.instance = instance;
            member = memberInfo;
        }

        public override object GetValue()
        {
            return member.GetValue(instance);
        }

        public override void SetValue(object value)
        {
            member.SetValue(instance, value);
        }

        public override string ToString()
        {
            return string.Format("Instance:{0} | Member:{1} | Type:{2}", instance, member.Name, GetValueType());
        }
    }

    /// <summary>
    /// Addresses one list element by index; member is the collection member on the owning object,
    /// while instance is the list itself.
    /// </summary>
    public class ListMemberInfo : HierarchyMemberInfo
    {
        private MethodInfo getMethod;
        private MethodInfo setMethod;

        public int index { get; private set; }

        public ListMemberInfo(MemberInfo memberInfo, object instance, int index)
        {
            this.instance = instance;
            member = memberInfo;
            this.index = index;

            // Tests the declared member type, not the list passed in, so member must be an
            // IEnumerable other than string.
            if (!IsCollection())
            {
                throw new Exception("Member not a list");
            }

            var instanceType = instance.GetType();
            // Falls back to IList's accessors when the runtime type has no public get_Item or
            // set_Item, for example when its indexer is implemented explicitly; an interface
            // method can be invoked on any implementing object.
            getMethod = instanceType.GetMethod("get_Item") ?? typeof(IList).GetMethod("get_Item");
            setMethod = instanceType.GetMethod("set_Item") ?? typeof(IList).GetMethod("set_Item");
        }

        public override object GetValue()
        {
            return getMethod.Invoke(instance, new object[] { index });
        }

        public override void SetValue(object value)
        {
            setMethod.Invoke(instance, new object[] { index, value });
        }

        /// <summary>
        /// Reports the element's runtime type, whereas the base class reports the declared type of
        /// the collection member.
        /// </summary>
        public override Type GetValueType()
        {
            return GetValue().GetType();
        }

        public override string name
        {
            get { return string.Format("{0}[{1}]", member.Name, index); }
        }

        public override string ToString()
        {
            return string.Format("Instance:{0} | Member:{1} | Type:{2}", instance, member.Name, GetValueType());
        }
    }

    /// <summary>
    /// Every search here expects the list sorted in ascending order by its searchable value.
    /// </summary>
    public static class SearchUtils
    {
        /// <summary>
        /// Returns the index of an element equal to value, or of an element at or below value whose
        /// next element is above it; an empty list, a value below the first element or a value past
        /// the last element gives -1.
        /// </summary>
        public static int FindClosestIndexBinarySearch<T>(this IList<T> data, float value) where T : IFloatSearchable
        {
            int lower = 0;
            int upper = data.Count - 1;

            int current = 0;
            while (upper >= lower)
            {
                // E.g. values 1, 3, 5, 7 and value 4: current is 1, 3 is below 4 so lower becomes
                // 2, and because the next value 5 exceeds 4 the method returns 1.
                current = (lower + upper) / 2;
                if (data[current].GetSearchableValue() < value)
                {
                    lower = current + 1;
                }
                if (data[current].GetSearchableValue() > value)
                {
                    upper = current - 1;
                }
                if (data[current].GetSearchableValue() == value)
                {
                    return current;
                }
                else
                {
                    if ((data[current].GetSearchableValue() <= value))
                    {
                        if (current + 1 < data.Count)
                        {
                            if ((data[current + 1].GetSearchableValue() > value))
                            {
                                return current;
                            }
                        }
                    }
                }
            }

            // Reached when the range empties; e.g. value 9 in 1, 3, 5, 7 narrows to the last
            // index, which has no next element to compare, so -1 is returned.
            return -1;
        }

        /// <summary>
        /// Same search on raw floats; equality is exact, so a value off by rounding is found
        /// through the neighbour check instead.
        /// </summary>
        public static int FindClosestIndexBinarySearch(IList<float> data, float value)
        {
            int lower = 0;
            int upper = data.Count - 1;

            int current = 0;
            while (upper >= lower)
            {
                current = (lower + upper) / 2;
                if (data[current] < value)
                {
                    lower = current + 1;
                }
                if (data[current] > value)
                {
                    upper = current - 1;
                }
                if (data[current] == value)
                {
                    return current;
                }
                else
                {
                    //in some situations it happens that there are multiple values with the same value
                    if ((data[current] <= value) && current + 1 < data.Count && (data[current + 1] > value))
                    {
                        return current;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Scans from the end and returns the last index at or below value, or -1; unlike the
        /// binary searches a value past the end gives the last index, e.g. 9 in 1, 3, 5, 7 gives 3.
        /// </summary>
        public static int FindClosestIndexLinearSearch(IList<float> data, float value)
        {
            for (int i = data.Count - 1; i >= 0; --i)
            {
                if (data[i] <= value)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Byte-keyed form of the search above, with the same results and the same -1 cases.
        /// </summary>
        public static int FindClosestIndexBinarySearch<T>(IList<T> data, byte value) where T : IByteSearchable
        {
            int lower = 0;
            int upper = data.Count - 1;

            int current = 0;
            while (upper >= lower)
            {
                current = (lower + upper) / 2;
                if (data[current].GetSearchableValue() < value)
                {
                    lower = current + 1;
                }
                if (data[current].GetSearchableValue() > value)
                {
                    upper = current - 1;
                }
                if (data[current].GetSearchableValue() == value)
                {
                    return current;
                }
                else
                {
                    if ((data[current].GetSearchableValue() <= value))
                    {
                        if (current + 1 < data.Count)
                        {
                            if ((data[current + 1].GetSearchableValue() > value))
                            {
                                return current;
                            }
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Exact-match search: returns an index whose value equals value or -1, with no
        /// nearest-neighbour fallback; with duplicates any matching index may come back.
        /// </summary>
        public static int FindIndexBinarySearch<T>(IList<T> data, byte value) where T : IByteSearchable
        {
            int lower = 0;
            int upper = data.Count - 1;

            int current;
            while (upper >= lower)
            {
                current = (lower + upper) / 2;
                if (data[current].GetSearchableValue() < value)
                {
                    lower = current + 1;
                }
                if (data[current].GetSearchableValue() > value)
                {
                    upper = current - 1;
                }
                if (data[current].GetSearchableValue() == value)
                {
                    return current;
                }
            }
            return -1;
        }
    }
}
