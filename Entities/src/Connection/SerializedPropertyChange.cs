/*
 * A message that carries a slash-separated path and any number of values, each serialized on its
 * own by a HeaderLZ4MessagePackDataSerializer, with its type name and assembly name kept in
 * parallel lists. The sender uses the path-and-values constructors; the receiver calls ReadValues,
 * which resolves each recorded type, first through a table of renamed types and then by
 * assembly-qualified name, and deserializes once, caching the result. Static helpers build paths,
 * classify them by prefix and read the GUID from the second segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MessagePack;
using MessagePack.Formatters;
using Serilog;
using Entities.Abstractions.Helper;
using Entities.Helper;
using Entities.Persistence.Serializer;
using Entities.Helper.Enums;

namespace Entities.Connection
{
    [MessagePack.MessagePackObject(keyAsPropertyName: false)]
    public class SerializedPropertyChange 
    {
        public const string MULTIPLE_PROPERTIES_PREFIX = "MultiplePropertiesPrefix";
        public const string ENTITY_COMPONENT_PROPERTY_PREFIX = "EntityComponentProperty";
        public const string CLIP_PROPERTY_PREFIX = "TakeProperty";
        public const string BASECLIP_PREFIX = "BaseClip";
        public const string CLIP_GROUP_PROPERTY_PREFIX = "ClipGroupProperty";
        public const string CLIP_GROUP_PREFIX = "ClipGroup";
        public const string ACTION_PROPERTY_PREFIX = "ActionProperty";
        public const string ENTITY_COMPONENT_METHOD_PREFIX = "EntityComponentMethod";
        public const string ENTITY_PREFIX = "Entity";
        public const string ACTION_PREFIX = "Action";
        public const string CLIPACTION_PREFIX = "ClipAction";

        public const string PATH_SEPERATOR = "/";

        public const string EXPOSEDEVENTLIST_METHOD_ADD = "#Add";
        public const string EXPOSEDEVENTLIST_METHOD_REMOVEAT = "#RemoveAt";
        public const string EXPOSEDEVENTLIST_METHOD_MOVE = "#Move";
        public const string EXPOSEDEVENTLIST_METHOD_INSERTAT = "#InsertAt";

        /// <summary>
        /// Convert.ToChar throws unless the string has exactly one character.
        /// </summary>
        public static char PathSeparatorChar { get { return Convert.ToChar(PATH_SEPERATOR); } }

        [IgnoreMember]
        IDataSerializer serializer = new HeaderLZ4MessagePackDataSerializer();

        /// <summary>
        /// Filled by the first ReadValues call and returned unchanged by later calls.
        /// </summary>
        [IgnoreMember]
        private object[] deserializedObjects = null;

        [IgnoreMember]
        private readonly ILogger _logger;

        /// <summary>
        /// Shared by all instances and built on first lookup; keys are hash codes of old full type
        /// names, values the types they now map to.
        /// </summary>
        private static Dictionary<int, Type> _renamedTypesMap;

        [MessagePack.Key("MessageID")]
        public Guid messageID { get; set; }

        [MessagePack.Key("path")]
        public string path { get; set; }
        /// <summary>
        /// Index i here, in types and in assemblyNames describes the same value; a null value is
        /// stored as a null entry.
        /// </summary>
        [MessagePack.Key("serializedProperties")]
        public List<byte[]> serializedProperties { get; set; } = new List<byte[]>();

        //The "type" has been changed to a list of types due to the use of special cases of "SerializedPropertyChange" where multiple values can be sent in a single entity
        [MessagePack.Key("types")]
        private List<string> types = new List<string>();

        [MessagePack.Key("assemblyNames")]
        private List<string> assemblyNames = new List<string>();

        public SerializedPropertyChange()
        {
            _logger = Logger.GetLogger<SerializedPropertyChange>();
        }

        /// <summary>
        /// A single value is sent as a one-element array.
        /// </summary>
        public SerializedPropertyChange(string path, object value, Guid messageId = default(Guid)): this(path, new[] { value }, messageId) { }

        public SerializedPropertyChange(string path, object[] objects, Guid messageId = default(Guid)): this()
        {
            this.path = path;
            this.messageID = messageId;

            // With a null array all lists stay empty, so ReadValues later returns an empty array.
            if (objects == null)
            {
                _logger.Warning($"{path} object is null");
                return;
            }
                
            for (int i = 0; i < objects.Length; i++)
            {
                var obj = objects[i];

                // A null value is recorded with type System.Object, so ReadValues can still
                // resolve the type and returns null for that slot.
                var serializedProperty = obj == null ? null : serializer.Serialize(obj);
                serializedProperties.Add(serializedProperty);

                var type = obj?.GetType() ?? typeof(object); 

                // The full type name plus the assembly display name form the assembly-qualified
                // name that Type.GetType needs on the receiving side.
                types.Add(type.ToString());
                assemblyNames.Add(type.Assembly.ToString());
            }
        }

        public object[] ReadValues()
        {
            // Callers share the cached array, so changes to its elements are seen by later
            // ReadValues calls.
            if (deserializedObjects == null)
            {
                deserializedObjects = new object[this.serializedProperties.Count];
                
                for (int i = 0; i < deserializedObjects.Length; i++)
                {
                    var serializedProperty = serializedProperties[i];

                    string serializedTypeName = types[i];
                    string assemblyTypeName = assemblyNames[i];

                    Type serializedType = GetTypeAndCheckRenamed(serializedTypeName, assemblyTypeName);

                    object deserializedObject = null;
                    // Null bytes with a known type give a null slot; an unresolved type throws
                    // even when the bytes are null.
                    if(serializedProperty != null && serializedType != null)     
                    {
                        deserializedObject = serializer.Deserialize(serializedType, serializedProperty);
                    }
                    else if(serializedType == null)
                    {
                        throw new InvalidOperationException($"A type {serializedTypeName} in assembly {assemblyTypeName} is not found!");
                    }               

                    deserializedObjects[i] = deserializedObject;
                }
            }

            return deserializedObjects;
        }

        private static Type GetTypeAndCheckRenamed(string serializedTypeName, string assemblyTypeName)
        {
            if(_renamedTypesMap == null)
            {
                //WARN this hashcode will need to be managed as it acts as a key to determine the newer type,
                // DONT REMOVE OLD HASKCODE KEYS UNLESS IT HAS BEEN MORE THAN 2 MONTHS SINCE THE SERIALIZED PATH CHANGED
                _renamedTypesMap = new Dictionary<int, Type>();
                _renamedTypesMap.Add("Entities.Helper.AnimationRange".GetHashCode(), typeof(TimeRange));
                _renamedTypesMap.Add("EntitiesUserFunctions.Commands.Enums.EntityVisibilityState".GetHashCode(), typeof(EntityVisibilityState));
            }

            Type renamedType;
            // A renamed entry takes precedence over Type.GetType, so values sent under an old type
            // name still map to the current type.
            if(_renamedTypesMap.TryGetValue(serializedTypeName.GetHashCode(), out renamedType))
            {
                return renamedType;
            }
            else
            {
                // This overload of Type.GetType returns null when the type is not found, which
                // ReadValues turns into an exception.
                return Type.GetType($"{serializedTypeName}, {assemblyTypeName}");
            }
        }

        /// <summary>
        /// Matches path prefixes in this order, so "ActionProperty/..." gives ActionProperty; any
        /// other path gives None, and a null path throws.
        /// </summary>
        public PropertyChangeObjectType GetChangeType()
        {
            if (path.StartsWith(ENTITY_COMPONENT_PROPERTY_PREFIX))
            {
                return PropertyChangeObjectType.EntityComponentProperty;
            }
            else if (path.StartsWith(ACTION_PROPERTY_PREFIX))
            {
                return PropertyChangeObjectType.ActionProperty;
            }
            else if (path.StartsWith(CLIP_PROPERTY_PREFIX))
            {
                return PropertyChangeObjectType.TakeProperty;
            }
            else if(path.StartsWith(CLIP_GROUP_PROPERTY_PREFIX))
            {
                return PropertyChangeObjectType.ClipGroup;
            }
            else
            {
                return PropertyChangeObjectType.None;
            }
        }

        /// <summary>
        /// For "Entity/&lt;guid&gt;/Name" this returns the text between the first and second
        /// separators parsed as a GUID. Without a second separator the substring length goes
        /// negative and Substring throws; non-GUID text makes the Guid constructor throw.
        /// </summary>
        public static Guid GetGuidFromMessagePath(string path)
        {
            int first_PATH_SEPERATOR_idx = path.IndexOf(PathSeparatorChar);

            int second_PATH_SEPERATOR_idx = path.IndexOf(PathSeparatorChar, first_PATH_SEPERATOR_idx + 1);

            return new Guid(path.Substring(first_PATH_SEPERATOR_idx + 1, second_PATH_SEPERATOR_idx - (first_PATH_SEPERATOR_idx + 1) ));
        }
        
        /// <summary>
        /// BuildPath("Entity", id, "Name") gives "Entity/id/Name"; GetGuidFromMessagePath reads the
        /// second segment of such a path.
        /// </summary>
        public static string BuildPath(params string[] segments)
        {
            return string.Join(PATH_SEPERATOR, segments);
        }
    }
}
