using System;
using System.Globalization;

namespace Jalvorix.MotionEngine.AnimX;

/// <summary>
/// A key's in or out tangent: a direction in (seconds, value) units plus its type. The Bézier
/// control point of a span lies a third of the tangent away from its key: after the key for the out
/// tangent, before it for the in tangent. (0, 0) puts the control point on the key.
/// </summary>
public struct Tangent : IEquatable<Tangent>
{
	public TangentType Type { get; set; }
	public float X { get; set; }
	public float Y { get; set; }

	public Tangent(float x, float y)
	{
		X = x;
		Y = y;
		Type = default;
	}

	public static Tangent Zero => new Tangent(0f, 0f);

	public bool Equals(Tangent other) => Type == other.Type && X.Equals(other.X) && Y.Equals(other.Y);

	public override bool Equals(object obj) => obj is Tangent other && Equals(other);

	public override int GetHashCode() => HashCode.Combine(Type, X, Y);

	public static bool operator ==(Tangent a, Tangent b) => a.Equals(b);

	public static bool operator !=(Tangent a, Tangent b) => !a.Equals(b);

	public override string ToString() =>
		string.Create(CultureInfo.InvariantCulture, $"({X}, {Y}, {Type})");
}
