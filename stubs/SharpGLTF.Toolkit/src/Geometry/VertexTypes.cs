// Stand-in for SharpGLTF.Toolkit's vertex fragments (SharpGLTF.Geometry.VertexTypes; the Toolkit
// package is not served): geometry (position), material (one color) and skinning (four joints)
// parts of a vertex, each naming the glTF attributes it writes.
using System;
using System.Linq;
using System.Numerics;

namespace SharpGLTF.Geometry.VertexTypes
{
    /// <summary>The geometry part of a vertex (POSITION).</summary>
    public interface IVertexGeometry
    {
        /// <summary>
        /// Only the position is read here; the SharpGLTF geometry interface also offers normals and
        /// tangents through TryGetNormal and TryGetTangent.
        /// </summary>
        Vector3 GetPosition();
    }

    /// <summary>The material part of a vertex (colors); null color when it has none.</summary>
    public interface IVertexMaterial
    {
        /// <summary>
        /// Only vertex colors are exposed here; the SharpGLTF material interface also covers
        /// texture coordinates through MaxTextCoords and GetTexCoord.
        /// </summary>
        int MaxColors { get; }
        Vector4 GetColor(int index);
    }

    /// <summary>The skinning part of a vertex (JOINTS_0 / WEIGHTS_0).</summary>
    public interface IVertexSkinning
    {
        int MaxBindings { get; }
        (int Joint, float Weight) GetBinding(int index);
        void SetBindings(params (int JointIndex, float Weight)[] bindings);
    }

    public struct VertexPosition : IVertexGeometry, IEquatable<VertexPosition>
    {
        public Vector3 Position;

        public VertexPosition(Vector3 position) { Position = position; }

        public VertexPosition(float x, float y, float z) : this(new Vector3(x, y, z)) { }

        public static implicit operator VertexPosition(Vector3 position) => new VertexPosition(position);

        public Vector3 GetPosition() => Position;

        public bool Equals(VertexPosition other) => Position.Equals(other.Position);
        public override bool Equals(object obj) => obj is VertexPosition other && Equals(other);
        public override int GetHashCode() => Position.GetHashCode();
    }

    public struct VertexColor1 : IVertexMaterial, IEquatable<VertexColor1>
    {
        public Vector4 Color;

        public VertexColor1(Vector4 color) { Color = color; }

        public static implicit operator VertexColor1(Vector4 color) => new VertexColor1(color);

        public int MaxColors => 1;

        public Vector4 GetColor(int index)
        {
            if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
            return Color;
        }

        public bool Equals(VertexColor1 other) => Color.Equals(other.Color);
        public override bool Equals(object obj) => obj is VertexColor1 other && Equals(other);
        public override int GetHashCode() => Color.GetHashCode();
    }

    /// <summary>Up to four joint bindings; more are cut down to the four heaviest.</summary>
    public struct VertexJoints4 : IVertexSkinning, IEquatable<VertexJoints4>
    {
        public Vector4 Joints;
        public Vector4 Weights;

        public VertexJoints4(params (int JointIndex, float Weight)[] bindings)
        {
            Joints = Vector4.Zero;
            Weights = Vector4.Zero;
            SetBindings(bindings);
        }

        public int MaxBindings => 4;

        public (int Joint, float Weight) GetBinding(int index) => index switch
        {
            0 => ((int)Joints.X, Weights.X),
            1 => ((int)Joints.Y, Weights.Y),
            2 => ((int)Joints.Z, Weights.Z),
            3 => ((int)Joints.W, Weights.W),
            _ => throw new ArgumentOutOfRangeException(nameof(index)),
        };

        public void SetBindings(params (int JointIndex, float Weight)[] bindings)
        {
            var kept = (bindings ?? Array.Empty<(int, float)>())
                .OrderByDescending(b => b.Weight)
                .Take(4)
                .Concat(Enumerable.Repeat((0, 0f), 4))
                .Take(4)
                .ToArray();
            Joints = new Vector4(kept[0].Item1, kept[1].Item1, kept[2].Item1, kept[3].Item1);
            Weights = new Vector4(kept[0].Item2, kept[1].Item2, kept[2].Item2, kept[3].Item2);
        }

        public bool Equals(VertexJoints4 other) => Joints.Equals(other.Joints) && Weights.Equals(other.Weights);
        public override bool Equals(object obj) => obj is VertexJoints4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Joints, Weights);
    }

    /// <summary>A fragment that writes no attribute: a vertex with no colors, or no skinning.</summary>
    public struct VertexEmpty : IVertexMaterial, IVertexSkinning, IEquatable<VertexEmpty>
    {
        public int MaxColors => 0;
        public Vector4 GetColor(int index) => throw new ArgumentOutOfRangeException(nameof(index));

        public int MaxBindings => 0;
        public (int Joint, float Weight) GetBinding(int index) => throw new ArgumentOutOfRangeException(nameof(index));

        public void SetBindings(params (int JointIndex, float Weight)[] bindings)
        {
            if (bindings != null && bindings.Any(b => b.Weight != 0))
                throw new ArgumentException("A vertex without skinning takes no joint bindings", nameof(bindings));
        }

        public bool Equals(VertexEmpty other) => true;
        public override bool Equals(object obj) => obj is VertexEmpty;
        public override int GetHashCode() => 0;
    }
}
