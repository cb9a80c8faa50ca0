/*
 * Holds a 2D tangent (x, y) with a TangentType, serialized under MessagePack keys 0 to 2.
 * Set(Vector2) and the + and - operators change only x and y and keep type. Because the struct is
 * passed by value, the operators return an adjusted copy.
 */
using System.Numerics;
using System.Runtime.CompilerServices;
using MessagePack;

namespace Entities.Animation.AnimXCurves
{
	[MessagePackObject]
	public struct Tangent
	{
		[Key(0)] public TangentType type;
		[Key(1)] public float x;
		[Key(2)] public float y;

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Set(Vector2 vector)
		{
			x = vector.X;
			y = vector.Y;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public void Set(float x, float y, TangentType type)
		{
			this.x = x;
			this.y = y;
			this.type = type;
		}

		public static Tangent zero = new Tangent { type = TangentType.Linear, x = 0, y = 0 };
        
		/// <summary>
		/// The conversion keeps x and y and drops type.
		/// </summary>
		public static implicit operator Vector2(Tangent t)
		{
			return new Vector2(t.x, t.y);
		}
        
		public static Tangent operator +(Tangent tangent, Vector2 vector)
		{
			tangent.x += vector.X;
			tangent.y += vector.Y;
			return tangent;
		}

		public static Tangent operator -(Tangent tangent, Vector2 vector)
		{
			tangent.x -= vector.X;
			tangent.y -= vector.Y;
			return tangent;
		}
	}
}
