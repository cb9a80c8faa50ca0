using System;
using System.Collections.ObjectModel;
using Entities;
using Entities.Components.Animation;
using Entities.Persistence;

namespace EntitiesExporters.Importers.FBX
{
    /// <summary>
    /// What a caller asks of an FBX import: the common import settings plus the FBX-only ones.
    /// The importer writes Filename and reuses the key buffers below between curves.
    /// </summary>
    public class FbxImporterOptions : ImportOptions
    {
        /// <summary>Lets the native SDK's standard output and error be read back and logged.</summary>
        public bool redirectStdHandles { get; set; }

        /// <summary>Converts the scene to the left-handed axis system the entities use.</summary>
        public bool ConvertSpace { get; set; } = true;

        /// <summary>The animation stack to import; a negative index imports every stack.</summary>
        public int AnimationStackIndex { get; set; } = -1;

        /// <summary>Bakes each mesh node's geometric offset into its vertices and normals.</summary>
        public bool UseGeometricTransformation { get; set; } = true;

        /// <summary>Reads rotation curves as local Euler curves instead of baking them to quaternions.</summary>
        internal bool _importEulerRotation;

        /// <summary>Generates smoothing groups for meshes that have none.</summary>
        internal bool _forceSmoothingGroups;

        /// <summary>Copies a curve's keys in one native call into the buffers below.</summary>
        internal bool _useCurveBuffer;

        internal long[] _timeMSBuffer;
        internal float[] _valueBuffer;
        internal sbyte[] _interpolatedBuffer;
    }

    /// <summary>The state of one FBX import, handed between the import passes.</summary>
    internal class FbxImporterInternalOptions
    {
        public FbxImporterOptions userOptions;
        public World world;
        public IntPtr scenePtr;

        /// <summary>Factor applied to every position-like value read (scene unit to metres or kept).</summary>
        public float unitsScaleFactor = 1f;

        /// <summary>Native node id to the entity made for it, filled by the hierarchy pass.</summary>
        public ReadOnlyDictionary<ulong, Entity> nodeIdToEntityMap;

        /// <summary>The entity made for the FBX root node.</summary>
        public Entity sceneRootEntity;

        /// <summary>The animatable component of the animation stack being imported.</summary>
        public AnimatableComponent animatableComponent;
    }
}
