/*
 * Declares a layer type fixed to Quaternion values, with no members beyond the generic layer.
 */
using System.Buffers;
using Entities.Animation.AnimXCurves;
using EntityTypes;
using MessagePack;
using EntityMathematics;
using Entities.Animation.Curves.RotationalCurves;
using Entities.Animation.Curves.TimeCurves;
using System.Numerics;
using Entities.Animation.Curves;

namespace Entities.Animation.PropertyAnimatable {
    public class PropertyQuaternionLayer : PropertyAnimatableLayer<Quaternion> {}
}
