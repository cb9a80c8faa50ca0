/*
 * Offsets the values and times of a selected block of keys on one curve and on an optional list of
 * further curves. The selection arrives as a byte mask per key index; the constructor keeps only
 * the span from its first to its last non-zero entry, plus that start index, and Do works on every
 * index in the span. The value and time offsets are each applied only when their magnitude exceeds
 * 0.0001, and the further curves are processed in parallel, one curve per task. Do returns false,
 * and Undo and Redo change nothing and return false.
 */
namespace EntitiesUserFunctions.Commands
{
    using Entities.Animation.AnimXCurves;
    using Entities.Connection;
    using EntityTypes;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    public class TransformKeysBlockCommand : ICommand
    {
        private FloatCurve curve;
        private List<FloatCurve> testCurves;
        private System.Numerics.Vector2 offset;

        private int selectMaskStart;
        private byte[] selectionMask;

        public string doPath { get; }

        public string undoPath { get; }

        public object[] doValues { get; set; }

        public object[] undoValues { get; }

        public TransformKeysBlockCommand(FloatCurve curve, List<FloatCurve> testCurves, System.Numerics.Vector2 offset, byte[] selectionMask)
        {
            this.curve = curve;
            this.offset = offset;
            this.testCurves = testCurves;

            // Example: a mask of 0,0,1,0,1,0 gives a start of 2 and a stored mask of 1,0,1. An
            // all-zero mask leaves the start at -1 and the stored mask null, which makes Do return
            // false.
            selectMaskStart = System.Array.FindIndex(selectionMask, e => e > 0);
            if (selectMaskStart >= 0)
            {
                int selectMaskEnd = System.Array.FindLastIndex(selectionMask, e => e > 0);
                this.selectionMask = new byte[selectMaskEnd - selectMaskStart + 1];
                System.Array.Copy(selectionMask, selectMaskStart, this.selectionMask, 0, selectMaskEnd - selectMaskStart + 1);
            }
        }

        public bool Do()
        {
            if (selectMaskStart < 0 || selectionMask == null)
                return false;

            if (System.Math.Abs(offset.Y) > 0.0001f)
            {
                for (int i = 0; i < selectionMask.Length; i++)
                {
                    curve.AddKeyValue(selectMaskStart + i, offset.Y);
                }
                if (testCurves != null)
                {
                    Parallel.ForEach(testCurves, (FloatCurve a) => TransformValue(a, offset.Y));
                }
            }

            List<SelectionRegion> selectionRegions = new List<SelectionRegion>();
            SelectionMaskToRegions(selectionRegions, selectionMask, selectMaskStart);

            if (System.Math.Abs(offset.X) > 0.0001f)
            {
                // The horizontal offset is converted into a TimeLong once and shared by the main
                // curve and every further curve.
                EntityTypes.TimeLong offsetTime = new EntityTypes.TimeLong(offset.X);

                for (int i = 0; i < selectionMask.Length; i++)
                {
                    curve.AddKeyTime(selectMaskStart + i, offsetTime);
                }

                if (testCurves != null)
                {
                    Parallel.ForEach(testCurves, (FloatCurve a) => TransformTime(a, offsetTime));
                }
            }

            return false;
        }

        private void TransformValue(FloatCurve curve, float offsetValue)
        {
            for (int i = 0; i < selectionMask.Length; i++)
            {
                curve.AddKeyValue(selectMaskStart + i, offset.Y);
            }
        }

        private void TransformTime(FloatCurve curve, EntityTypes.TimeLong offsetTime)
        {
            for (int i = 0; i < selectionMask.Length; i++)
            {
                curve.AddKeyTime(selectMaskStart + i, offsetTime);
            }
        }

        /// <summary>
        /// Splits the mask into runs of consecutive non-zero entries and adds each run as absolute
        /// first and last indices. Example: the mask 1,1,0,1 with an offset of 2 gives the regions
        /// 2 to 3 and 5 to 5. After a run, the outer loop's increment steps past the zero that
        /// ended it.
        /// </summary>
        private void SelectionMaskToRegions(List<SelectionRegion> regions, byte[] selectionMask, int selectionStartOffset)
        {
            if (selectionMask == null || selectionMask.Length == 0)
                return;
            for (int i = 0; i < selectionMask.Length; i++)
            {
                if (selectionMask[i] > 0)
                {
                    int startIndex = selectionStartOffset + i;
                    i++;
                    for (; i < selectionMask.Length; i++)
                    {
                        if (selectionMask[i] == 0)
                        {
                            break; // zero will be checked in the top for loo continuation
                        }
                    }
                    int endIndex = selectionStartOffset + i - 1;
                    regions.Add(new SelectionRegion(startIndex, endIndex));
                }
            }
        }

        private struct SelectionRegion
        {
            public SelectionRegion(int first, int last)
            {
                firstElement = first;
                lastElement = last;
            }

            internal int firstElement { get; }

            internal int lastElement { get; }
        }

        public bool Redo()
        {
            return false;
        }

        public bool Undo()
        {
            return false;
        }
    }
}
