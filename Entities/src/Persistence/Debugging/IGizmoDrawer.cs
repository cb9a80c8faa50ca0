/*
 * Declares debug drawing calls for lines, spheres, rays, text and discs, each keyed by a string
 * id; overloads add a Vector4 color, text scale, lifetime and alignment, and text accepts a
 * Vector3 or Vector2 position.
 */
using System.Numerics;

namespace Entities.Persistence.Debugging
{
    public interface IGizmoDrawer
    {
        void DrawLine(string id, Vector3 from, Vector3 to);
        void DrawLine(string id, Vector3 from, Vector3 to, Vector4 color);
        void DrawSphere(string id, Vector3 center, float radius);
        void DrawSphere(string id, Vector3 center, float radius, Vector4 color);
        /// <summary>
        /// This is the only sphere overload that takes an orientation, and it requires a color as
        /// well.
        /// </summary>
        void DrawSphere(string id, Vector3 center, Quaternion orient, float radius, Vector4 color);
        void DrawRay(string id, Vector3 from, Vector3 direction);
        void DrawRay(string id, Vector3 from, Vector3 direction, Vector4 color);
        /// <summary>
        /// Text scale defaults to 1 and lifetime to 0; the longer overloads also default both
        /// alignment values to 0.
        /// </summary>
        void DrawText(string id, Vector3 pos, string text, float scale = 1.0f, float lifeTime = 0.0f);
        void DrawText(string id, Vector3 pos, string text, Vector4 color, float scale = 1.0f, float lifeTime = 0.0f);
        void DrawText(string id, Vector3 pos, string text, Vector4 color, float scale = 1.0f, float lifeTime = 0.0f, float textAlignmentX = 0.0f, float textAlignmentY = 0.0f);
        
        /// <summary>
        /// These text overloads take a Vector2 position in place of the Vector3 used above, with
        /// the same defaults.
        /// </summary>
        void DrawText(string id, Vector2 pos, string text, float scale = 1.0f, float lifeTime = 0.0f);
        void DrawText(string id, Vector2 pos, string text, Vector4 color, float scale = 1.0f, float lifeTime = 0.0f);
        void DrawText(string id, Vector2 pos, string text, Vector4 color, float scale = 1.0f, float lifeTime = 0.0f,
            float textAlignmentX = 0.0f, float textAlignmentY = 0.0f);
        void DrawDisc(string id, Vector3 center, Quaternion rotation, float radius);
        void DrawDisc(string id, Vector3 center, Quaternion rotation, float radius, Vector4 color);
        /// <summary>
        /// This is the only disc overload that takes a lifetime, and it requires a color.
        /// </summary>
        void DrawDisc(string id, Vector3 center, Quaternion rotation, float radius, Vector4 color, float lifetime);
    }
}
