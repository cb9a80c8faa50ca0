/*
 * Exposes every FBXFileFormat enum value as an enumerable sequence, in the same way as the file
 * version enumerable.
 */
using static EntitiesExporters.FbxSdkWrapper;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Entities.Exporters.FBX.Enumerables
{
	public class FbxFormatEnumerable : IEnumerable<FBXFileFormat>
	{
		public IEnumerator<FBXFileFormat> GetEnumerator()
		{
			// Enum.GetValues runs lazily, each time a new enumeration begins.
			Array values = Enum.GetValues(typeof(FBXFileFormat));
			foreach (FBXFileFormat value in values)
			{
				yield return value;
			}
		}
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
	}
}
