/*
 * Describes one animation curve by a display label, the key of the animatable that owns it, the
 * curve's path inside that animatable and a label color. MessagePack stores these four fields
 * under string keys, and ExposedProperty exposes them for editing. FullPath is not stored: its
 * getter joins the key and the path with '|', and its setter splits such a string back into the
 * two fields.
 */
using Entities.Helper;
using EntityTypes.Color;
using EntityTypes.ExposedDetails.Attributes;
using MessagePack;

namespace Entities.Animation
{
    [MessagePackObject]
    public class CurveReference
    {
        [Key("label")]
        [ExposedProperty("Label")]
        public string Label;
        [Key("animatableKey")]
        [ExposedProperty("Animatable")]
        public string AnimatableKey;
        [Key("curvePath")]
        [ExposedProperty("Path")]
        public string CurvePath;
        [Key("color")]
        [ExposedProperty("Color")]
        public Color LabelColor;

        public string GetFriendlyName()
        {
            return Label;
        }

        [IgnoreMember]
        public string FullPath
        {
            // The value is rebuilt on every read, so it always matches the current AnimatableKey
            // and CurvePath.
            get => StringUtils.Combine(AnimatableKey, CurvePath, '|');
            set
            {
                StringUtils.SplitPath(value, out string k, out string p, '|');
                AnimatableKey = k;
                CurvePath = p;
            }
        }

        public CurveReference() { }

        public CurveReference(string Label, string animatableKey, string path, Color color)
        {
            this.Label = Label;
            this.AnimatableKey = animatableKey;
            this.CurvePath = path;
            this.LabelColor = color;
        }

        public CurveReference(string Label, string animatableKey, string path, uint colorcode)
        {
            this.Label = Label;
            this.AnimatableKey = animatableKey;
            this.CurvePath = path;
            // The packed uint is handed to Color's constructor, which decides how its bits map to
            // channels.
            this.LabelColor = new Color(colorcode);
        }
    }
}
