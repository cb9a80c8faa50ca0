/*
 * Yields every TextureType value as Enum.GetValues returns them, which is sorted by underlying
 * numeric value rather than declaration order, so members added to the enum appear here without
 * any change to this code.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EntityTypes.Animation;
using EntityTypes.Texture;

namespace Entities.Enumerators
{
    public class TextureTypeEnumerator : IEnumerable<TextureType>
    {
        public IEnumerator<TextureType> GetEnumerator()
        {
            foreach (TextureType textureType in Enum.GetValues(typeof(TextureType)))
                yield return textureType;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
