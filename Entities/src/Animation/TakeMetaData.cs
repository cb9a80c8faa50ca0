using System.Numerics;
using MessagePack;

namespace Entities.Animation {
	[MessagePackObject(false)]
	public class TakeMetaData {
		/// <summary>
		///   <para>The stored hierarchy of transforms for the original reference skeleton used in motion capture</para>
		/// </summary>
		[Key("referenceHierarchy")]
		public Entity referenceHierarchy {
			get; set;
		}

		/// <summary>
		/// The hierarchy is stored as given; null is accepted.
		/// </summary>
		public TakeMetaData(Entity referenceHierarchy) {
			this.referenceHierarchy = referenceHierarchy;
		}
	}
}
