/*
 * Exposes every FBXFileVersion enum value as an enumerable sequence, for callers that list the
 * available versions.
 */
using static EntitiesExporters.FbxSdkWrapper;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Exporters.FBX.Enumerables
{
	public class FbxFileVersionEnumerable : IEnumerable<FBXFileVersion>
	{
		public IEnumerator<FBXFileVersion> GetEnumerator()
		{
			// The values are read when each enumeration begins, not when the object is
			// constructed.
			Array values = Enum.GetValues(typeof(FBXFileVersion));
			foreach (FBXFileVersion value in values)
			{
				yield return value;
			}
		}
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
