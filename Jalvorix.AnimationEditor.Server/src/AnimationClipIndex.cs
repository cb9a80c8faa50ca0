/*
 * Wraps an AnimationClip together with a string key, both exposed as public properties that can be
 * reassigned.
 */
using System.Security.Cryptography;
using Jalvorix.MotionEngine.Lacs;

namespace Jalvorix.AnimationEditor.Server
{
    public sealed class AnimationClipIndex
    {
        /// <summary>
        /// Stores key and clip exactly as given; nothing here rejects null.
        /// </summary>
        public AnimationClipIndex(string key, AnimationClip clip)
        {
            Id = key;
            IndexedClip = clip;
        }

        public string Id { get; set; }
        public AnimationClip IndexedClip { get; set; }
    }
}
