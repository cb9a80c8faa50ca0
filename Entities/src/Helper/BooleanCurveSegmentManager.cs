/*
 * Treats a FloatCurve's keys as on/off values and manages each run from an on key to the next off
 * key as a segment. Most edits are returned as lists of EditCurveOperation for a caller to apply,
 * rather than being made on the curve here. GenerateSegments rebuilds the cached segment list from
 * the curve, and the add, split, fill and overlap logic all read that list, so it must be current
 * and in time order. MoveSegment and AddSegment first check for out-of-pattern keys through
 * RemoveDublicateKeys and, when any are found, return false with only the cleanup operations.
 * Border times come from neighbouring keys or from the layer's transformed start and end, which
 * are read once in the constructor.
 */
using Entities.Animation.AnimXCurves;
using Entities.Animation.Layers;
using EntityMathematics;
using EntityTypes;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Entities.Helper
{
    public class BooleanCurveSegmentManager
    {
        private FloatCurve editCurve;
        private BaseLayer layer;
        /// <summary>
        /// These are filled by GetTimeTransformStartEnd in the constructor, and they bound moves of
        /// a segment that has no neighbouring key on that side.
        /// </summary>
        private TimeLong layerStart;
        private TimeLong layerEnd;
        /// <summary>
        /// Both frame-based lengths below are counts of frames at this shared static rate.
        /// </summary>
        private static TimeFrameRate editFrameRate = new TimeFrameRate(TimeFrameRateMode.EntityFPS, 100);
        /// <summary>
        /// In PrepareToInsertSegment, an overlapped segment that would be shorter than this after
        /// trimming is removed whole.
        /// </summary>
        private static TimeLong minimumSegmentLength = new TimeLong(2, editFrameRate); //two frame length
        /// <summary>
        /// MoveSegment keeps this gap between a moved key and its border, and GetLeftBorderTime
        /// uses it as the margin below layerStart.
        /// </summary>
        private static TimeLong smallestTime = new TimeLong(1, editFrameRate); //one frame length

        /// <summary>
        /// This holds the result of the last GenerateSegments call, in key order. Other methods
        /// read it without rebuilding it, so after any curve edit it describes the old keys until
        /// GenerateSegments runs again.
        /// </summary>
        private List<BoolCurveSegment> segments = new List<BoolCurveSegment>();

        /// <summary>
        /// The layer must be a BaseTimeActionLayer, because the as-cast yields null otherwise and
        /// the call made on it then throws.
        /// </summary>
        public BooleanCurveSegmentManager(FloatCurve boolCurve, BaseLayer l)
        {
            editCurve = boolCurve;
            layer = l;
            (layer as BaseTimeActionLayer).GetTimeTransformStartEnd(ref layerStart, ref layerEnd);
        }

        /// <summary>
        /// The live cached list is returned, not a copy, so a caller holding it sees it refilled by
        /// the next GenerateSegments.
        /// </summary>
        public List<BoolCurveSegment> GetSegments()
        {
            return segments;
        }

        public BaseLayer GetLayer()
        {
            return layer;
        }

        public FloatCurve GetCurve()
        {
            return editCurve;
        }

        /// <summary>
        /// Keys are scanned in order, and each on key is paired with the first following off key,
        /// or with the last key if none comes before it. For values T F T T F this yields segments
        /// (0,1) and (2,4). An on key that is itself the last key starts no segment, because no key
        /// is left to end it.
        /// </summary>
        public List<BoolCurveSegment> GenerateSegments()
        {
            List<BoolCurveSegment> newSegments = new List<BoolCurveSegment>();

            int keyCount = editCurve.keyCount; //cached for performance
            for (int i = 0; i < keyCount; i++)
            {
                bool keyBoolValue = editCurve.GetKeyBoolValue(i);

                if (keyBoolValue)
                {
                    int startKeyIndex = i;
                    // This skips the start key so it cannot also be the end key. After the break,
                    // the outer loop's increment moves past the end key.
                    i++;
                    for (; i < keyCount; i++)
                    {
                        if (!editCurve.GetKeyBoolValue(i) || (i == keyCount - 1))
                        {
                            // A run that reaches the last key is closed by forcing that key off,
                            // which changes the curve itself and not only the segment list.
                            if (i == keyCount - 1)
                                editCurve.SetKeyBoolValue(i, false);

                            int endKeyIndex = i;

                            newSegments.Add(new BoolCurveSegment(editCurve, startKeyIndex, endKeyIndex));

                            break;
                        }
                    }
                }
            }

            // The same list instance is refilled instead of being replaced, so references obtained
            // from GetSegments stay valid.
            segments.Clear();
            segments.AddRange(newSegments);

            return newSegments;
        }


        /// <summary>
        /// The offset is clamped so the moving key or keys stay one frame inside their border, and
        /// Move operations are recorded with the start key flagged on and the end key flagged off.
        /// The method returns true even when the clamp leaves nothing to record. Example in edit
        /// frames: for a segment 10–30 with the next key at 50, a Right handle and offset +40
        /// clamps to 50 - 30 - 1 = 19, so the end moves to 49.
        /// </summary>
        public bool MoveSegment(out List<EditCurveOperation> curveOperations, BoolCurveSegment seg, TimeLong offset, ResizeHandlerSide handlerSide)
        {
            curveOperations = new List<EditCurveOperation>();

            TimeLong actOffset = new TimeLong(offset);

            // If off-pattern keys exist, the caller gets false and only the cleanup operations,
            // and no move is computed.
            RemoveDublicateKeys(editCurve, curveOperations);

            if (curveOperations.Count > 0)
                return false;


            if (actOffset > TimeLong.zero)
            {
                TimeLong segEnd = seg.endKey.time;
                TimeLong rightBorder = GetRightBorderTime(seg, handlerSide);
                // A left handle moving right is limited by the segment's own end, so the start
                // stays at least one frame before it.
                if (handlerSide == ResizeHandlerSide.Left)
                {
                    TimeLong segStart = seg.startKey.time;
                    actOffset = TimeHelper.Clamp(actOffset, TimeLong.zero, rightBorder - segStart - smallestTime);
                }
                else
                {
                    // Right or Both handles are limited by the next key, or by layerEnd when the
                    // segment ends on the last key.
                    actOffset = TimeHelper.Clamp(actOffset, TimeLong.zero, rightBorder - segEnd - smallestTime);
                }
            }
            else if (actOffset < TimeLong.zero)
            {
                TimeLong segStart = seg.startKey.time;
                TimeLong leftBorder = GetLeftBorderTime(seg, handlerSide);
                // A right handle moving left is stopped one frame after the segment's own start.
                if (handlerSide == ResizeHandlerSide.Right)
                {
                    TimeLong segEnd = seg.endKey.time;
                    actOffset = TimeHelper.Clamp(actOffset, leftBorder - segEnd + smallestTime, TimeLong.zero);
                }
                else
                {
                    // For Left or Both with no earlier key, leftBorder is layerStart minus one
                    // frame, so adding smallestTime back lets the start land exactly on
                    // layerStart.
                    actOffset = TimeHelper.Clamp(actOffset, leftBorder - segStart + smallestTime, TimeLong.zero);
                }
            }

            if (actOffset < TimeLong.zero || actOffset > TimeLong.zero)
            {
                TimeLong segStart = seg.startKey.time;
                TimeLong segEnd = seg.endKey.time;
                switch (handlerSide)
                {
                    case ResizeHandlerSide.Left:
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Move, segStart + actOffset, true, ref seg.startKey));
                        break;
                    case ResizeHandlerSide.Right:
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Move, segEnd + actOffset, false, ref seg.endKey));
                        break;
                    default:
                        // When both keys move, the key on the side of travel is listed first.
                        // Applied in order, the operations then never place the start key past the
                        // end key.
                        if (actOffset > Time.zero)
                        {
                            curveOperations.Add(new EditCurveOperation(EditOperationType.Move, segEnd + actOffset, false, ref seg.endKey));
                            curveOperations.Add(new EditCurveOperation(EditOperationType.Move, segStart + actOffset, true, ref seg.startKey));
                        }
                        else
                        {
                            curveOperations.Add(new EditCurveOperation(EditOperationType.Move, segStart + actOffset, true, ref seg.startKey));
                            curveOperations.Add(new EditCurveOperation(EditOperationType.Move, segEnd + actOffset, false, ref seg.endKey));
                        }
                        break;

                }
            }

            return true;
        }

        /// <summary>
        /// This gives the earliest time the moving key may approach. For a right handle it is the
        /// segment's own start. Otherwise it is the previous key's time, or one frame before
        /// layerStart for the first key. Any other handler value falls back to layerStart.
        /// </summary>
        private TimeLong GetLeftBorderTime(BoolCurveSegment seg, ResizeHandlerSide handlerSide)
        {
            switch (handlerSide)
            {
                case ResizeHandlerSide.Right:
                    return seg.startKey.time;
                case ResizeHandlerSide.Left:
                case ResizeHandlerSide.Both:
                    if (seg.startKeyIndex > 0)
                        return editCurve.GetKeyTime(seg.startKeyIndex - 1);
                    else
                        return layerStart - smallestTime;
            }
            return layerStart;
        }

        /// <summary>
        /// This gives the latest time the moving key may approach. For a left handle it is the
        /// segment's own end; otherwise it is the next key's time, or layerEnd when the segment
        /// ends on the last key.
        /// </summary>
        private TimeLong GetRightBorderTime(BoolCurveSegment seg, ResizeHandlerSide handlerSide)
        {
            switch (handlerSide)
            {
                case ResizeHandlerSide.Left:
                    return seg.endKey.time;
                case ResizeHandlerSide.Right:
                case ResizeHandlerSide.Both:
                    if (seg.endKeyIndex < editCurve.keyCount - 1)
                        return editCurve.GetKeyTime(seg.endKeyIndex + 1);
                    else
                        return layerEnd;
            }
            return layerEnd;
        }

        /// <summary>
        /// The curve is brought to strictly alternating values that start on and end off. The walk
        /// starts from an implied off value, so a leading off key and every key repeating the
        /// previous kept value are marked; F T T F F marks 0, 2 and 4 and leaves T F. Without a
        /// list the changes are applied at once. With a list they are only recorded, so a non-empty
        /// list means the curve needs cleaning.
        /// </summary>
        public static void RemoveDublicateKeys(FloatCurve curve, List<EditCurveOperation> curveOperations = null)
        {
            int keyCount = curve.keyCount;

            // This also keeps the keyCount - 1 lookups below from reading index -1.
            if (keyCount == 0)
                return;

            List<int> indicesToRemove = new List<int>();

            bool oldBoolValue = false;

            for (int i = 0; i < keyCount; i++)
            {
                bool newBoolValue = curve.GetKeyBoolValue(i);

                if (newBoolValue == oldBoolValue)
                {
                    indicesToRemove.Add(i);

                }
                else
                {
                    oldBoolValue = newBoolValue;
                }
            }

            bool curveOff = false;
            TimeLong curveOffTime = TimeLong.zero;
            // A curve ending on an on key has that key removed and an off key added at the same
            // time, which closes the last run.
            if (curve.GetKeyBoolValue(keyCount - 1))
            {
                // Indices are collected in ascending order, so checking only the last entry is
                // enough to avoid marking the final key twice.
                if (indicesToRemove.Count == 0 || indicesToRemove[indicesToRemove.Count - 1] != keyCount - 1)
                    indicesToRemove.Add(keyCount - 1);
                curveOff = true;
                curveOffTime = curve.GetKeyTime(keyCount - 1);
            }

            if (curveOperations != null)
            {
                // Recorded from the highest index down, as below, so each index is still valid
                // when the removals are applied one after another. The whole key is recorded so
                // that undoing a removal adds the same key back.
                for (int i = indicesToRemove.Count - 1; i >= 0; i--)
                {
                    KeyInfo item = new KeyInfo();
                    curve.GetKeyInfo(indicesToRemove[i], ref item);
                    curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref item));
                }

                if (curveOff)
                {
                    // The added key has no source key, hence KeyInfo.invalid, and its off value
                    // comes from the false flag.
                    curveOperations.Add(new EditCurveOperation(EditOperationType.Add, curveOffTime, false, ref KeyInfo.invalid));
                }
            }
            else
            {
                // Keys are removed from the highest index down, so the indices still to be removed
                // keep pointing at their intended keys.
                for (int i = indicesToRemove.Count - 1; i >= 0; i--)
                {
                    int index = indicesToRemove[i];
                    curve.RemoveKeyAt(index);
                }

                // The off key is added only after all removals, so it cannot shift an index that
                // is still pending.
                if (curveOff)
                    curve.AddKey(curveOffTime, 0);
            }
        }

        public void RemoveDublicateKeys()
        {
            RemoveDublicateKeys(editCurve);
        }

        /// <summary>
        /// Operations are recorded for a new on/off pair around requestedTime, bounded by the
        /// neighbouring cached segments. The method returns false with no operations when the time
        /// lies inside a segment or the room is too small. It returns false with cleanup operations
        /// when RemoveDublicateKeys finds off-pattern keys.
        /// </summary>
        public bool AddSegment(out List<EditCurveOperation> curveOperations, TimeLong requestedTime)
        {
            curveOperations = new List<EditCurveOperation>();

            //don't let the new segment be in other segment
            foreach (var item in segments)
            {
                if (item.segmentRange.IsInside(requestedTime))
                    return false;
            }

            RemoveDublicateKeys(editCurve, curveOperations);

            if (curveOperations.Count > 0)
                return false;

            BoolCurveSegment leftSegment = null;
            BoolCurveSegment rightSegment = null;

            // This relies on time order. leftSegment ends as the last segment ending before the
            // time, and the loop stops at the first segment starting after it.
            foreach (var item in segments)
            {
                if (requestedTime > item.segmentRange.end)
                {
                    leftSegment = item;
                }
                else if (requestedTime < item.segmentRange.start)
                {
                    rightSegment = item;
                    break;
                }
                else
                    continue;
            }

            // When there is no neighbour, the room extends from TimeLong.zero or up to
            // TimeLong.maxTime.
            TimeLong leftOverBoundary = leftSegment != null ? leftSegment.segmentRange.end : TimeLong.zero;
            TimeLong rightOverBoundary = rightSegment != null ? rightSegment.segmentRange.start : TimeLong.maxTime;

            // The pair spans TimeLong(10, 100) on each side of the request, pulled in to stay
            // TimeLong(1, 100) clear of each neighbour. For example, a left neighbour ending just
            // before the request puts segStart one such step after that end.
            TimeLong segStart = TimeLong.Max((requestedTime - new TimeLong(10, 100)), leftOverBoundary + new TimeLong(1, 100));
            TimeLong segEnd = TimeLong.Min((requestedTime + new TimeLong(10, 100)), rightOverBoundary - new TimeLong(1, 100));

            // The request is rejected when the clamped ends cross or lie less than new Time(2)
            // apart.
            if (segEnd < segStart || (segEnd - segStart) < new Time(2))
                return false;

            BoolCurveSegment newSeg = new BoolCurveSegment(editCurve, 0, 0);

            PrepareToInsertSegment(newSeg, curveOperations);

            // The two new keys come after any trims or removals that PrepareToInsertSegment
            // recorded.
            curveOperations.Add(new EditCurveOperation(EditOperationType.Add, segStart, true, ref KeyInfo.invalid));
            curveOperations.Add(new EditCurveOperation(EditOperationType.Add, segEnd, false, ref KeyInfo.invalid));

            return true;
        }

        /// <summary>
        /// The segment containing requestedTime is cut in two by recording an on key just after the
        /// time and an off key just before it. SingleOrDefault throws if more than one cached
        /// segment contains the time.
        /// </summary>
        public bool SplitSegment(out List<EditCurveOperation> curveOperations, TimeLong requestedTime)
        {
            curveOperations = new List<EditCurveOperation>();

            BoolCurveSegment foundSegment = segments.SingleOrDefault(segment => segment.segmentRange.IsInside(requestedTime));

            if (foundSegment == null)
                return false;

            // Max picks requestedTime + TimeLong(1, 100) and Min picks requestedTime - TimeLong(1,
            // 100). The first part therefore ends one step before the request and the second
            // starts one step after it.
            TimeLong splitStart = TimeLong.Max((requestedTime - new TimeLong(10, 100)), (requestedTime + new TimeLong(1, 100)));
            TimeLong splitEnd = TimeLong.Min((requestedTime + new TimeLong(10, 100)), (requestedTime - new TimeLong(1, 100)));

            curveOperations.Add(EditCurveOperation.GetAddCurveOperation(splitStart, true));
            curveOperations.Add(EditCurveOperation.GetAddCurveOperation(splitEnd, false));

            return true;
        }

        /// <summary>
        /// Between two segments, the left segment's end and the right segment's start are removed
        /// so they join; segments 10–20 and 40–50 filled at 30 become 10–50. With only one
        /// neighbour, that neighbour's inner key is moved out to the layer's range start or end
        /// instead. The method returns false when the time lies inside a segment or no segment
        /// exists.
        /// </summary>
        public bool FillSegment(out List<EditCurveOperation> curveOperations, TimeLong requestedTime)
        {
            curveOperations = new List<EditCurveOperation>();
            foreach (var item in segments)
            {
                if (item.segmentRange.IsInside(requestedTime))
                {
                    return false;
                }
            }


            BoolCurveSegment leftSegment = null;
            BoolCurveSegment rightSegment = null;

            foreach (var item in segments)
            {
                if (requestedTime > item.segmentRange.end)
                {
                    leftSegment = item;
                }
                else if (requestedTime < item.segmentRange.start)
                {
                    rightSegment = item;
                    break;
                }
                else
                    continue;
            }

            if (leftSegment == null && rightSegment == null)
                return false;

            if (rightSegment != null)
            {
                // The right segment's key has the higher index and is listed first, matching the
                // highest-index-first order used for removals elsewhere.
                curveOperations.Add(leftSegment == null ? new EditCurveOperation(EditOperationType.Move, layer.range.start, true, ref rightSegment.startKey) : EditCurveOperation.GetRemoveCurveOperation(ref rightSegment.startKey));
            }

            if (leftSegment != null)
            {
                curveOperations.Add(rightSegment == null ? new EditCurveOperation(EditOperationType.Move, layer.range.end, true, ref leftSegment.endKey) : EditCurveOperation.GetRemoveCurveOperation(ref leftSegment.endKey));
            }

            return true;
        }

        /// <summary>
        /// For each cached segment overlapping seg's key times, a drop or trim is recorded. A
        /// segment strictly inside seg is removed. One whose start is covered is moved to start
        /// after seg, and one whose end is covered is moved to end before seg; either is removed
        /// whole if under minimumSegmentLength would remain. Touching ends, or seg lying inside a
        /// segment, record nothing. Callers must pass a list, since every branch appends without a
        /// null check.
        /// </summary>
        private void PrepareToInsertSegment(BoolCurveSegment seg, List<EditCurveOperation> curveOperations = null)
        {

            TimeLong inSegStart = seg.startKey.time;
            TimeLong inSegEnd = seg.endKey.time;


            foreach (var item in segments)
            {
                TimeLong curSegStart = item.startKey.time;
                TimeLong curSegEnd = item.endKey.time;

                //no overlapping, go on..
                if (inSegEnd < curSegStart || inSegStart > curSegEnd)
                    continue;

                //complete overlaping, merge segments.
                if (inSegEnd > curSegEnd && inSegStart < curSegStart)
                {
                    curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref item.startKey));
                    curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref item.endKey));
                    continue;
                }

                //just cut the end
                if (inSegEnd > curSegStart && inSegStart < curSegStart)
                {
                    // For example, an existing segment 20–40 overlapped by an inserted 10–25 has
                    // its start moved one TimeLong(1, 100) step past 25.
                    TimeLong newSegStart = inSegEnd + new TimeLong(1, 100);
                    if ((curSegEnd - newSegStart) < minimumSegmentLength)
                    {
                        //delete whole
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref item.startKey));
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref item.endKey));
                    }
                    else
                    {
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Move, newSegStart, true, ref item.startKey));
                    }
                    continue;
                }

                //just cut the beginning
                if (inSegEnd > curSegEnd && inSegStart < curSegEnd)
                {
                    // This mirrors the case above, with the end moved one step before the inserted
                    // start.
                    TimeLong newSegEnd = inSegStart - new TimeLong(1, 100);
                    if ((newSegEnd - curSegStart) < minimumSegmentLength)
                    {
                        //delete whole
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref item.startKey));
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref item.endKey));
                    }
                    else
                    {
                        curveOperations.Add(new EditCurveOperation(EditOperationType.Move, newSegEnd, false, ref item.endKey));
                    }
                    continue;
                }
            }


        }

        /// <summary>
        /// Every key from the start index through the end index is read in one call, and a Remove
        /// is recorded for each, last key first. Start 4 and end 5 give operations for index 5 and
        /// then 4. Nothing is applied to the curve here.
        /// </summary>
        public List<EditCurveOperation> RemoveSegment(BoolCurveSegment seg)
        {
            List<EditCurveOperation> curveOperations = new List<EditCurveOperation>();

            int startIndex = seg.startKeyIndex;
            int endIndex = seg.endKeyIndex;

            int totalKeys = endIndex - startIndex;

            KeyInfo[] keyInfos = new KeyInfo[totalKeys + 1];
            editCurve.GetKeyInfos(startIndex, totalKeys + 1, keyInfos);

            for (int i = totalKeys; i >= 0; i--)
            {
                curveOperations.Add(new EditCurveOperation(EditOperationType.Remove, keyInfos[i].time, false, ref keyInfos[i]));
            }

            return curveOperations;
        }

    }


    /// <summary>
    /// This holds one segment's key indices in a curve, plus copies of its keys and the time range
    /// taken at construction. segmentRange keeps the construction-time times, while startKey and
    /// endKey re-read the curve at the stored index on each access, so after edits they can
    /// describe other keys. With an out-of-range index, segmentRange stays default and the
    /// accessors return the last copy held.
    /// </summary>
    public class BoolCurveSegment
    {
        public TimeRangeLong segmentRange { get; private set; }
        private KeyInfo startKeyInfo;
        private KeyInfo endKeyInfo;
        public FloatCurve curve { get; private set; }

        /// <summary>
        /// The reference points at this object's own copy, so writing through it changes only this
        /// object.
        /// </summary>
        public ref KeyInfo startKey => ref GetStartKey();
        public int startKeyIndex { get; private set; }

        public ref KeyInfo endKey => ref GetEndKey();
        public int endKeyIndex { get; private set; }

        /// <summary>
        /// This is set only through SetStartEndLimits, and nothing in this class reads it.
        /// </summary>
        public TimeRangeLong limitRange { get; private set; }

        public BoolCurveSegment(FloatCurve curve, int startIndex, int endIndex)
        {
            this.curve = curve;
            if (Mathf.IsInRange(startIndex, curve.keyCount) && Mathf.IsInRange(endIndex, curve.keyCount))
            {
                // Both keys are fetched in one GetKeyInfos call through stack-allocated spans,
                // with no heap arrays.
                Span<int> indices = stackalloc int[] { startIndex, endIndex };
                Span<KeyInfo> infos = stackalloc KeyInfo[2];
                curve.GetKeyInfos(indices, infos);
                startKeyInfo = infos[0];
                endKeyInfo = infos[1];

                segmentRange = new TimeRangeLong(startKeyInfo.time, endKeyInfo.time);
            }

            startKeyIndex = startIndex;
            endKeyIndex = endIndex;
        }

        public ref KeyInfo GetStartKey()
        {
            if (Mathf.IsInRange(startKeyIndex, curve.keyCount))
            {
                curve.GetKeyInfo(startKeyIndex, ref startKeyInfo);
            }

            return ref startKeyInfo;
        }

        public ref KeyInfo GetEndKey()
        {
            if (Mathf.IsInRange(endKeyIndex, curve.keyCount))
            {
                curve.GetKeyInfo(endKeyIndex, ref endKeyInfo);
            }

            return ref endKeyInfo;
        }

        public void SetStartEndLimits(TimeLong start, TimeLong end)
        {
            limitRange = new TimeRangeLong(start, end);
        }

    }

    /// <summary>
    /// Each instance describes one pending Add, Move, Remove or MoveRange edit: the target time,
    /// the key's on/off value as 1 or 0, and a copy of the referenced key. KeyInfo is a value type,
    /// so each constructor stores the key as it was when the operation was created. No constructor
    /// here sets oldTimeValue.
    /// </summary>
    public class EditCurveOperation
    {
        public EditOperationType type { get; private set; }
        public TimeLong timeValue;
        public TimeLong oldTimeValue;
        public int keyValue { get; set; }
        public KeyInfo keyReference = KeyInfo.invalid;

        public TimeLong segmentStart;
        public TimeLong segmentEnd;

        public EditCurveOperation(EditOperationType type, TimeLong timeValue, bool keyValue, ref KeyInfo keyReference)
        {
            this.type = type;
            this.timeValue = timeValue;
            this.keyValue = keyValue ? 1 : 0;
            this.keyReference = keyReference;
        }

        /// <summary>
        /// This constructor refers to a key only by index and leaves the rest of KeyInfo at its
        /// defaults.
        /// </summary>
        public EditCurveOperation(EditOperationType type, TimeLong timeValue, bool keyValue, int keyIndex)
        {
            this.type = type;
            this.timeValue = timeValue;
            this.keyValue = keyValue ? 1 : 0;
            this.keyReference = new KeyInfo() { index = keyIndex };
        }

        /// <summary>
        /// This constructor is used for MoveRange. timeValue holds the time difference, and
        /// keyReference carries index -1 instead of a key.
        /// </summary>
        public EditCurveOperation (EditOperationType type, TimeLong diffTime, TimeLong segmentStart, TimeLong segmentEnd)
        {
            this.type = type;
            this.timeValue = diffTime;
            this.segmentStart = segmentStart;
            this.segmentEnd = segmentEnd;
            keyReference = new KeyInfo() { index = -1 };
        }

        public static EditCurveOperation GetAddCurveOperation(TimeLong timeValue, bool keyValue)
        {
            return new EditCurveOperation(EditOperationType.Add, timeValue, keyValue, ref KeyInfo.invalid);
        }

        public static EditCurveOperation GetAddCurveOperation(ref KeyInfo keyReference)
        {
            return new EditCurveOperation(EditOperationType.Add, TimeLong.zero, false, ref keyReference);
        }

        public static EditCurveOperation GetMoveCurveOperation(ref KeyInfo keyReference, TimeLong timeValue)
        {
            return new EditCurveOperation(EditOperationType.Move, timeValue, false, ref keyReference);
        }

        public static EditCurveOperation GetMoveRangeCurveOperation(TimeLong diffTime, TimeLong segmentStart, TimeLong segmentEnd)
        {
            return new EditCurveOperation(EditOperationType.MoveRange, diffTime, segmentStart, segmentEnd);
        }

        public static EditCurveOperation GetRemoveCurveOperation(ref KeyInfo keyReference)
        {
            return new EditCurveOperation(EditOperationType.Remove, TimeLong.zero, false, ref keyReference);
        }
    }

}
