using System.Numerics;
using EntityTypes.Color;

namespace Entities.Persistence
{
    /// <summary>
    /// Stand-in for the Studio's debug gizmo drawing (lines, rays, spheres, discs, text in the 3D view).
    /// Nothing renders in this build, so every call draws nothing. The id names a gizmo so that drawing
    /// again with the same id replaces the earlier one.
    /// </summary>
    public static class EntitiesGizmo
    {
        public static void DrawLine(string id, Vector3 from, Vector3 to) { }
        public static void DrawLine(string id, Vector3 from, Vector3 to, Vector4 color) { }
        public static void DrawLine(string id, Vector3 from, Vector3 to, Color color) { }

        public static void DrawRay(string id, Vector3 position, Vector3 direction) { }
        public static void DrawRay(string id, Vector3 position, Vector3 direction, Vector4 color) { }
        public static void DrawRay(string id, Vector3 position, Vector3 direction, Color color) { }

        public static void DrawSphere(string id, Vector3 center, float radius) { }
        public static void DrawSphere(string id, Vector3 center, float radius, Vector4 color) { }
        public static void DrawSphere(string id, Vector3 center, float radius, Color color) { }
        public static void DrawSphere(string id, Vector3 center, Quaternion rotation, float radius, Vector4 color) { }
        public static void DrawSphere(string id, Vector3 center, Quaternion rotation, float radius, Color color) { }

        public static void DrawDisc(string id, Vector3 center, float radius, Quaternion rotation) { }
        public static void DrawDisc(string id, Vector3 center, float radius, Quaternion rotation, Vector4 color) { }
        public static void DrawDisc(string id, Vector3 center, float radius, Quaternion rotation, Color color) { }

        public static void DrawText(string id, Vector3 position, string text, float scale = 1.0f, float lifeTime = 0.0f) { }
        public static void DrawText(string id, Vector3 position, string text, Vector4 color, float scale = 1.0f, float lifeTime = 0.0f,
            float textAlignmentX = 0.0f, float textAlignmentY = 0.0f) { }
        public static void DrawText(string id, Vector3 position, string text, Color color, float scale = 1.0f, float lifeTime = 0.0f,
            float textAlignmentX = 0.0f, float textAlignmentY = 0.0f) { }
    }
}
