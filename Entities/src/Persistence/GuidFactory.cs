using System;

namespace Entities.Persistence
{
    /// <summary>
    /// Hands out the ids of scene elements (entities, components, clips, layers, actions,
    /// constraints) and of assets and presets.
    /// </summary>
    public static class GuidFactory
    {
        public static Guid GenerateUniqueGuid()
        {
            return Guid.NewGuid();
        }

        public static string GenerateUniqueGuidAsString()
        {
            return GenerateUniqueGuid().ToString();
        }
    }
}
