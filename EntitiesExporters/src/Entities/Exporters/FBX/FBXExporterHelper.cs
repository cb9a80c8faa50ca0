/*
 * Converts engine vectors, quaternions and colours into the plain double and float arrays the FBX
 * SDK wrapper takes. It also parses format, version and export-format names into their enums.
 * Positions are scaled by the unit factor, while scales pass through unchanged.
 */
using EntitiesExporters.Export;
using static EntitiesExporters.FbxSdkWrapper;
using EntityMathematics.Extensions;
using System;
using System.Numerics;

namespace Entities.Exporters.FBX
{
	public static class FBXExporterHelper
	{
		public const float UNIT_SCALE_FACTOR = 100.0f;

		public static double[] SCALE_ONE { get; set; } = new double[3] { 1d, 1d, 1d };

		/// <summary>
		/// Only positions get the factor, so (1, 2, 3) becomes {100, 200, 300}.
		/// </summary>
		public static double[] PositionToDouble(Vector3 position) => (position * UNIT_SCALE_FACTOR).ToDoubleArray();
		public static double[] QRotationToDouble(Quaternion rotation) => new double[4] { rotation.X, rotation.Y, rotation.Z, rotation.W };
		public static double[] RotationToDouble(Quaternion rotation) => rotation.ToEuler().ToDoubleArray();
		public static double[] ScaleToDouble(Vector3 scale) => scale.ToDoubleArray();
		public static double[] ToDoubleArray(this Vector3 vector3) => new double[3] { vector3.X, vector3.Y, vector3.Z };

		public static float[] ToFbxColor(this EntityTypes.Color.Color color) => new float[3] { color.r, color.g, color.b };

		/// <summary>
		/// Name matching is case-sensitive here and in the version parser, and an unknown name
		/// throws ArgumentException.
		/// </summary>
		public static FBXFileFormat GetFbxFormat(string fbxFormat) => (FBXFileFormat)Enum.Parse(typeof(FBXFileFormat), fbxFormat);

		public static FBXFileVersion GetFbxFileVersion(string fbxFileVersion) => (FBXFileVersion)Enum.Parse(typeof(FBXFileVersion), fbxFileVersion);

		/// <summary>
		/// Unlike the two FBX parsers, this one ignores case.
		/// </summary>
		public static ExportFormats GetExportFormat(string exportFormat) => (ExportFormats)Enum.Parse(typeof(ExportFormats), exportFormat, true);
	}
}
