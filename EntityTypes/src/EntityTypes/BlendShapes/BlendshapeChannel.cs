using System;
using System.Linq;
using MessagePack;

namespace EntityTypes.BlendShapes
{
    /// <summary>
    /// One blend shape channel: a weight from 0 to 100 (deformValue) and the shapes it moves
    /// through, ordered by their frame weights; the last shape is the full target.
    /// </summary>
    [MessagePackObject]
    public class BlendshapeChannel
    {
        [Key("name")]
        public string name;

        [Key("shapes")]
        public BlendshapeShape[] Shapes;

        [Key("numberOfShapes")]
        public int numberOfShapes;

        [Key("deformValue")]
        public float deformValue;

        [Key("defaultDeformValue")]
        public float defaultDeformValue;

        [SerializationConstructor]
        public BlendshapeChannel()
        {
        }

        public BlendshapeChannel(string name, BlendshapeShape[] shapes, float defaultDeformValue)
        {
            this.name = name;
            Shapes = shapes;
            numberOfShapes = shapes?.Length ?? 0;
            this.defaultDeformValue = defaultDeformValue;
            deformValue = defaultDeformValue;
        }

        /// <summary>
        /// A channel with room for the given number of shapes, filled through AddShape.
        /// </summary>
        public BlendshapeChannel(string name, int capacity, float defaultDeformValue)
            : this(name, new BlendshapeShape[capacity], defaultDeformValue)
        {
            numberOfShapes = 0;
        }

        public void SetDeformValue(float value)
        {
            deformValue = value;
        }

        /// <summary>
        /// Puts the shape in the next free slot. With grow the array is enlarged when it is full;
        /// without it a full channel throws.
        /// </summary>
        public void AddShape(BlendshapeShape shape, bool grow)
        {
            Shapes ??= Array.Empty<BlendshapeShape>();
            if (numberOfShapes >= Shapes.Length)
            {
                if (!grow)
                    throw new InvalidOperationException($"Blendshape channel '{name}' has no room for another shape.");
                Array.Resize(ref Shapes, numberOfShapes + 1);
            }

            Shapes[numberOfShapes++] = shape;
        }

        /// <summary>
        /// Orders the shapes by frame weight and rescales the weights so the last shape is fully
        /// applied at 100.
        /// </summary>
        public void NormalizeShapeWeights()
        {
            if (Shapes == null || numberOfShapes == 0)
                return;

            BlendshapeShape[] ordered = Shapes.Take(numberOfShapes).Where(x => x != null).OrderBy(x => x.frameWeight).ToArray();
            float max = ordered.Length > 0 ? ordered[ordered.Length - 1].frameWeight : 0f;
            if (max > 0f)
            {
                foreach (BlendshapeShape shape in ordered)
                    shape.frameWeight = shape.frameWeight * 100f / max;
            }

            Array.Copy(ordered, Shapes, ordered.Length);
            for (int i = ordered.Length; i < Shapes.Length; i++)
                Shapes[i] = null;
            numberOfShapes = ordered.Length;
        }

        /// <summary>
        /// The full target shape, or null for a channel without shapes.
        /// </summary>
        public BlendshapeShape GetLastShape()
        {
            return numberOfShapes > 0 ? Shapes[numberOfShapes - 1] : null;
        }
    }
}
