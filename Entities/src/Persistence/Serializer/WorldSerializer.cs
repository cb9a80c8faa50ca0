using Entities.Abstractions.Helper.IO;
using System.IO;

namespace Entities.Persistence.Serializer
{
    /// <summary>
    /// Entry point for saving and loading World data. Files and resources go through
    /// externalSerializer (version header, LZ4, MessagePack). internalSerializer is plain
    /// MessagePack for in-memory copies, and the two byte formats are not interchangeable.
    /// </summary>
    public static class WorldSerializer
    {
        internal static IDataSerializer externalSerializer { get; private set; }
        internal static IDataSerializer internalSerializer { get; private set; }

        static WorldSerializer()
        {
            externalSerializer = new HeaderLZ4MessagePackDataSerializer();
            internalSerializer = new MessagePackDataSerializer();
        }

        public static void SaveToFileWorld(string filePath, World world)
        {
            var data = externalSerializer.Serialize(world);
            IOHelper.WriteToFile(filePath, data);
        }

        public static void SaveToFile(string filePath, World world)
        {
            var data = externalSerializer.Serialize(world);
            IOHelper.WriteToFile(filePath, data);
        }

        /// <summary>
        /// Does not call World.OnDeserialize itself; LoadFromFileWorld does.
        /// </summary>
        public static World LoadFromEntityAssetFile(string filePath)
        {
            var bytes = IOHelper.ReadFileBytes(filePath);
            // A null read is reported as FileNotFoundException.
            if (bytes == null)
                throw new FileNotFoundException("Couldn't find the specified file:" + filePath);

            return externalSerializer.Deserialize<World>(bytes);
        }

        public static World LoadFromFileWorld(string filePath)
        {
            var world = LoadFromEntityAssetFile(filePath);
            world.OnDeserialize();
            return world;
        }

        /// <summary>
        /// Ids are changed only after OnDeserialize has run on the loaded world.
        /// </summary>
        public static World LoadWorldResource(byte[] bytes, bool changeAllIds = false)
        {
            var world = LoadResource<World>(bytes);
            world.OnDeserialize();
            if (changeAllIds)
                world.ChangeAllIds();
            return world;
        }

        /// <summary>
        /// No World-specific post-processing here. Only types implementing IDeserializerHandler get
        /// OnDeserialize, through MessagePackDataSerializer.
        /// </summary>
        public static T LoadResource<T>(byte[] bytes) where T : class
        {
            return externalSerializer.Deserialize<T>(bytes);
        }


        public static void SaveWorldResource(string filePath, World world)
        {
            SaveResource(filePath, world);
        }

        public static void SaveResource(string filePath, object world)
        {
            var data = externalSerializer.Serialize(world);
            IOHelper.WriteToFile(filePath, data);
        }
        /// <summary>
        /// Serializes the world using the external serializer, which can be used for file-serialization
        /// </summary>
        /// <param name="world"></param>
        /// <returns></returns>
        public static byte[] Serialize(World world)
        {
            return Serialize(world, externalSerializer);
        }

        /// <summary>
        /// Serializes the world using a specific serializer which might be used for internal serialization for network or cloning
        /// </summary>
        /// <param name="world"></param>
        /// <returns></returns>
        private static byte[] Serialize(World world, IDataSerializer serializer)
        {
            return serializer.Serialize(world);
        }

        /// <summary>
        /// Deserializes the world using the external serializer, which can be used for file-serialization
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static World Deserialize(byte[] bytes)
        {
            return Deserialize(bytes,externalSerializer);
        }

        /// <summary>
        /// Deserializes the world using a specific serializer, e.g. to be used for cloning or internal serialization (NOT for 3d-files, use externalSerializer)
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="serializer"></param>
        /// <returns></returns>
        public static World Deserialize(byte[] bytes, IDataSerializer serializer)
        {
            // The bytes must come from the same serializer. Header/LZ4 data given to
            // internalSerializer, or the reverse, fails to read.
            var world = serializer.Deserialize<World>(bytes);
            world.OnDeserialize();
            return world;
        }

        /// <summary>
        /// Deep copy through the uncompressed internal format, which skips header and compression.
        /// Only serialized state is copied.
        /// </summary>
        public static World Clone(World world)
        {
            return Deserialize(Serialize(world, internalSerializer), internalSerializer);
        }

    }
}
