/*
 * Imports an FBX scene into a new World through native wrapper calls. It loads the scene from a
 * file or from in-memory bytes and creates one entity per node with its local transform. It then
 * marks skeleton bones and, when the options allow it, imports meshes, materials and animation
 * curves, and can reset rotations to the first frame. Every stage shares one
 * FbxImporterInternalOptions object, which carries the native scene pointer, the unit scale
 * factor, the node-id-to-entity map and the scene root entity. The hierarchy stage has to run
 * before any stage that looks nodes up in that map. A few public static helpers also load a bare
 * scene pointer and walk its nodes to report polygon counts and texture file names.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Entities;
using Entities.Animation;
using Entities.Animation.Actions;
using Entities.Animation.AnimXCurves;
using Entities.Components;
using Entities.Components.Animation;
using Entities.Components.Material;
using Entities.Persistence;
using EntitiesExporters.Helper;
using EntityMathematics;
using EntityMathematics.Extensions;
using EntityTypes;
using EntityTypes.BlendShapes;
using EntityTypes.Bones;
using EntityTypes.Color;
using EntityTypes.Texture;
using static EntitiesExporters.FbxSdkWrapper;
using static EntitiesExporters.FbxSdkWrapper.NativeMethods;
using Quaternion = System.Numerics.Quaternion;
using Vector2 = System.Numerics.Vector2;
using Vector3 = System.Numerics.Vector3;
using Matrix4x4 = System.Numerics.Matrix4x4;

namespace EntitiesExporters.Importers.FBX
{
    /// <summary>
    /// The public ReadWorld methods pass a file path or a memory stream into one shared pipeline,
    /// ImportFbxSceneToNewWorld. That method loads the native scene and gives an
    /// FbxImporterInternalOptions object to each import stage in turn. Apart from the four instance
    /// ReadWorld methods, every member is static. The stages pass results to each other only
    /// through that options object, the World it holds and the user options it references.
    /// </summary>
    public class FbxImporter : IImporter<FbxImporterOptions>
    {
        /// <summary>
        /// One Serilog logger is shared by all imports and tagged with this type as its context.
        /// Verbose progress goes to Information, and problems found in the file go to Warning or
        /// Error.
        /// </summary>
        protected static Serilog.ILogger s_logger = Entities.Abstractions.Helper.Logger.GetLogger().ForContext(typeof(FbxImporter));
        
        /// <summary>
        /// Fills meshComponent.blendshapes with one Blendshape per blend-shape deformer of the
        /// mesh; ImportBlendshapeChannel builds each deformer's channels. It must run after
        /// geometry and normals, because channel import compares shape points with
        /// meshComponent.vertices. The triangle mapping is only passed on to the channel code.
        /// Cancellation stops both loops early, and the throw at the end turns it into an
        /// exception, so a half-filled array never reaches later steps.
        /// </summary>
        private static void ImportBlendShapes(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, int[] triangleMappingInformation, CancellationToken token)
        {
            // A geometry handle is made from the mesh pointer, because deformer counts and
            // deformers are queried on the geometry rather than on the mesh.
            IntPtr fbxGeometry = ExposeFbxGeometry_New(meshPtr);
            int numberOfBlendshapeDeformers = ExposeFbxGeometry_GetDeformerTypeCount(fbxGeometry, EDeformerType.eBlendShape);

            if (options.userOptions.Verbose)
            {
                s_logger.Information($"File contains {numberOfBlendshapeDeformers} blendshapes");
            }
            // The array has one slot per deformer and is sized before the loop. A deformer count
            // of zero gives an empty array, which the geometric-transformation step later loops
            // over without work.
            meshComponent.blendshapes = new Blendshape[numberOfBlendshapeDeformers];
            
            // The deformer loop also stops as soon as cancellation is requested, which leaves the
            // remaining slots null until the throw below.
            for (int blendshapeIndex = 0; blendshapeIndex < numberOfBlendshapeDeformers && !token.IsCancellationRequested; blendshapeIndex++)
            {
                IntPtr blendshapeDeformer = ExposeFbxGeometry_GetBlendshapeDeformer(fbxGeometry, blendshapeIndex);
                // Deformer, channel and shape names are read by WrapperGetName, which is given a
                // length query and a copy call for the object type.
                string blendshapeDeformerName = WrapperGetName(blendshapeDeformer, ExposeBlendshape_GetShapeNameLength, ExposeBlendshape_GetShapeName);

                int channelCount = ExposeBlendshape_GetShapeChannelCount(blendshapeDeformer);
                if (options.userOptions.Verbose)
                {
                    s_logger.Information($"BlendShape contain {channelCount} channels");
                }
                
                // The Blendshape starts with room for channelCount channels. Merged channels use
                // up none of that room, and ResizeChannels trims the unused tail after the loop.
                Blendshape blendShape = new Blendshape(blendshapeDeformerName, channelCount);
                if (options.userOptions.Verbose)
                {
                    s_logger.Information($"Importer add new blendshape: {blendshapeDeformerName}");
                }
                var blendShapeIndex = 0;

                for (int channelIndex = 0; channelIndex < channelCount && !token.IsCancellationRequested; channelIndex++)
                {
                    // Each channel is built in full, including its shape comparison, before the
                    // name check decides whether it is merged or placed as new.
                    var channel = ImportBlendshapeChannel(blendshapeDeformer, channelIndex, options, meshPtr, meshComponent, triangleMappingInformation, token);

                    // Channels with the same name are merged: the shapes of the later channel go
                    // into the earlier one and weights are normalized again, so the number of
                    // placed channels can be below channelCount.
                    var existingChannel = blendShape.FindChannelByName(channel.name);
                    if (existingChannel != null)
                    {
                        foreach (var shape in channel.Shapes)
                            if (shape != null)
                            {
                                existingChannel.AddShape(shape, true);
                                existingChannel.NormalizeShapeWeights();
                            }
                    }
                    else
                    {
                        blendShape.PlaceChannel(channel);
                        blendShapeIndex++;
                    }
                }
                // blendShapeIndex counts only channels placed as new, so the channel array is
                // shrunk to that count.
                blendShape.ResizeChannels(blendShapeIndex);

                // The result is stored at the deformer index, so meshComponent.blendshapes keeps
                // the file's deformer order. A Blendshape with zero placed channels is still
                // stored.
                meshComponent.blendshapes[blendshapeIndex] = blendShape;
            }
            
            // Cancellation inside the loops leaves null slots in meshComponent.blendshapes. This
            // throw ends the import before ApplyGeometricTransformationForMeshIfUserSelected walks
            // those slots.
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Builds one channel: its name, its deform value and one BlendshapeShape per target shape
        /// that differs from the mesh. A shape is only read when its control-point count equals the
        /// mesh's. Differing points are stored packed, each with the mesh vertex index it belongs
        /// to, and shapes with no differing point are dropped. The channel is returned even when no
        /// shape survives.
        /// </summary>
        private static BlendshapeChannel ImportBlendshapeChannel(IntPtr blendshapePtr, int blendshapeChannelIndex, FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, int[] triangleMappingInformation, CancellationToken token)
        {
            IntPtr blendshapeChannelPtr = ExposeBlendshape_GetShapeChannel(blendshapePtr, blendshapeChannelIndex);

            string channelName = WrapperGetName(blendshapeChannelPtr, ExposeBlendshapeChannel_GetBlendshapeNameLength, ExposeBlendshapeChannel_GetBlendshapeName);
            
            // Only the text after the last dot is kept, so a name such as "mesh.smile" becomes
            // "smile". A leading dot at position 0 is left in place.
            var lastChannelNameIndex = channelName.LastIndexOf('.');
            if (lastChannelNameIndex > 0)
            {
                channelName = channelName.Substring(lastChannelNameIndex + 1);
            }

            // The deform value is read once per channel and goes unchanged into the
            // BlendshapeChannel constructor at the end.
            float deformValue = ExposeBlendshapeChannel_GetDeformValue(blendshapeChannelPtr);
            // targetShapeCount counts the shapes the file lists for this channel; the loop below
            // can add fewer.
            int targetShapeCount = ExposeBlendshapeChannel_GetTargetShapeCount(blendshapeChannelPtr);
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"- Importer add new blendshape channel: {channelName}");
            }
            
            // A list is used because shapes can be dropped, so the final count is only known after
            // the loop.
            List<BlendshapeShape> blendshapeShapes = new List<BlendshapeShape>();
            for (int shapeIndex = 0; shapeIndex < targetShapeCount && !token.IsCancellationRequested; shapeIndex++)
            {
                IntPtr shapePtr = ExposeBlendshapeChannel_GetTargetShape(blendshapeChannelPtr, shapeIndex);

                bool isDifferential = true;
                string shapeName = WrapperGetName(shapePtr, ExposeShape_GetShapeNameLength, ExposeShape_GetShapeName);
                
                var lastShapeNameIndex = shapeName.LastIndexOf('.');
                if (lastShapeNameIndex > 0)
                {
                    shapeName = shapeName.Substring(lastShapeNameIndex);
                }

                // The weight is read per shape index from the channel and passed unchanged to the
                // BlendshapeShape constructor.
                float weight = ExposeBlendshapeChannel_GetWeights(blendshapeChannelPtr, shapeIndex);
                int noOfControlPoints = ExposeShape_GetControlPointsCount(shapePtr);

                // The mesh control-point count is read again for each shape. A shape with a
                // different count is skipped without a log line and adds nothing to the channel.
                int noOfMeshControlPoints = ExposeMesh_GetNumberOfControlPoints(meshPtr);
                // Shapes are only read when they have exactly as many control points as the mesh,
                // because offsets are matched to mesh vertices by index.
                if (noOfMeshControlPoints == noOfControlPoints)
                {
                    // The native buffer holds four doubles per control point; only the first three
                    // are read.
                    var controlPointBuffer = new double[noOfControlPoints*4];
                    // A false result from the native copy throws. That aborts the whole import,
                    // not just this shape.
                    if (!ExposeShape_GetControlPointBuffer(shapePtr, controlPointBuffer))
                    {
                        throw new Exception("ExposedShape import, buffer calculated improperly");
                    }

                    // The doubles are narrowed to float here. Offsets compare against float mesh
                    // vertices, so precision beyond float is lost before the comparison.
                    Vector3[] shapeControlPoints = new Vector3[noOfControlPoints];
                    for (int controlPointIndex = 0; controlPointIndex < noOfControlPoints && !token.IsCancellationRequested; controlPointIndex++)
                    {
                        shapeControlPoints[controlPointIndex] = ReadFloatVectorFromBuffer(controlPointBuffer, controlPointIndex*4);
                    }

                    // Each pass over the shape's layers overwrites shapeLayerNormals, so after the
                    // loop it holds the result of the last layer read.
                    int layerCount = ExposeShape_GetLayerCount(shapePtr);
                    Vector3[] shapeLayerNormals = null;
                    for (int layerIndex = 0; layerIndex < layerCount && !token.IsCancellationRequested; layerIndex++)
                    {
                        IntPtr shapeLayerPtr = ExposeShape_GetLayerAt(shapePtr, layerIndex);
                        if (shapePtr != IntPtr.Zero)
                        {
                            shapeLayerNormals = ExtractShapeNormals(meshPtr, shapeLayerPtr, noOfMeshControlPoints, triangleMappingInformation, token);
                        }
                    }

                    // diffIndex starts at zero and, once the loop ends, is both the number of
                    // differing points and the length the packed arrays are trimmed to.
                    int diffIndex = 0;
                    // The same epsilon serves as the squared-distance threshold for points and, in
                    // the normal pass, as the squared-length threshold for normals.
                    float epsilon = 0.00001f;

                    // Mesh vertices were already multiplied by unitsScaleFactor in
                    // ImportMeshGeometry. Dividing by the same factor brings them back to file
                    // units so they compare against the raw shape control points.
                    float unitScale = 1.0f / options.unitsScaleFactor;
                    // indicesBuffer is sized for the worst case, where every control point
                    // differs, and is trimmed after the loop.
                    int[] indicesBuffer = new int[noOfControlPoints];
                    // Example with unitsScaleFactor 0.01: a mesh vertex stored as (1.5, 0, 0) maps
                    // back to (150, 0, 0) in file units. A shape point at (150, 0, 0.001) is off
                    // by a squared length of 0.000001, below epsilon, so it is dropped. A point at
                    // (151, 0, 0) is kept and stored as the scaled absolute position (1.51, 0, 0).
                    for (int i = 0; i < noOfControlPoints && !token.IsCancellationRequested; i++)
                    {
                        if (!isDifferential)
                        {
                            if (shapeControlPoints[i].LengthSquared() < epsilon)
                                continue;
                                
                            // Kept points are compacted to the front of the same arrays. diffIndex
                            // is both the write slot and the final count, and indicesBuffer maps
                            // each slot back to its mesh vertex.
                            indicesBuffer[diffIndex] = i;
                            shapeControlPoints[diffIndex] = options.unitsScaleFactor * shapeControlPoints[i];
                            ++diffIndex;
                        }
                        else
                        {
                            // The squared-length threshold 0.00001 means offsets shorter than
                            // about 0.0032 file units count as unchanged, and the vertex is left
                            // out of the shape.
                            if ((shapeControlPoints[i] - unitScale * meshComponent.vertices[i]).LengthSquared() > epsilon)
                            {
                                indicesBuffer[diffIndex] = i;
                                shapeControlPoints[diffIndex] = options.unitsScaleFactor * shapeControlPoints[i];
                                ++diffIndex;
                            }
                        }
                    }
                    
                    // If cancellation stopped the loop, the packed arrays are only partly filled.
                    // Throwing here keeps a shape from being built from them.
                    token.ThrowIfCancellationRequested();

                    //Differential normals
                    int noShapeNormalPositions = 0;
                    int[] normalsIndicesBuffer = (noShapeNormalPositions > 0) ? new int[noShapeNormalPositions] : System.Array.Empty<int>();
                    for (int i = 0; i < noShapeNormalPositions && !token.IsCancellationRequested; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        if (shapeLayerNormals[i].LengthSquared() < epsilon)
                            continue;
                        if (!isDifferential)
                        {
                            normalsIndicesBuffer[noShapeNormalPositions] = i;
                            shapeLayerNormals[noShapeNormalPositions] = shapeLayerNormals[i];
                            ++noShapeNormalPositions;
                        }
                        else
                        {
                            // A dot product of 0.9999 matches an angle of about 0.8 degrees;
                            // normals closer than that to the mesh normal are not stored.
                            if (Math.Abs(Vector3.Dot(shapeLayerNormals[i], meshComponent.normals[i])) < 0.9999f)
                            {
                                normalsIndicesBuffer[noShapeNormalPositions] = i;
                                shapeLayerNormals[noShapeNormalPositions] = shapeLayerNormals[i];
                                ++noShapeNormalPositions;
                            }
                        }
                    }
                    
                    token.ThrowIfCancellationRequested();

                    // A shape with no vertex and no normal difference is not added, so a channel
                    // can end up with fewer shapes than the file lists.
                    if (diffIndex > 0 || noShapeNormalPositions > 0)
                    {
                        // The arrays were allocated for every control point; trimming to diffIndex
                        // leaves only the differing entries.
                        Array.Resize(ref indicesBuffer, diffIndex);
                        Array.Resize(ref shapeControlPoints, diffIndex);

                        // When normal offsets outnumber vertex offsets more than five to one, all
                        // normal offsets are dropped for this shape.
                        if (noShapeNormalPositions > diffIndex*5)
                            noShapeNormalPositions = 0;
                        
                        if (normalsIndicesBuffer.Length > noShapeNormalPositions)
                            if (noShapeNormalPositions == 0)
                                normalsIndicesBuffer = Array.Empty<int>();
                            else
                                Array.Resize(ref normalsIndicesBuffer, noShapeNormalPositions);
                        
                        if (shapeLayerNormals != null && shapeLayerNormals.Length > noShapeNormalPositions)
                            if (noShapeNormalPositions == 0)
                                shapeLayerNormals = Array.Empty<Vector3>();
                            else
                                Array.Resize(ref shapeLayerNormals, noShapeNormalPositions);

                        // The constructor gets the packed arrays. Slot i of shapeControlPoints
                        // belongs to mesh vertex indicesBuffer[i], and the normal arrays pair up
                        // the same way.
                        BlendshapeShape blendshapeShape = new BlendshapeShape(
                            shapeName,
                            weight,
                            indicesBuffer,
                            normalsIndicesBuffer,
                            shapeControlPoints,
                            shapeLayerNormals);
                        
                        // The shape leaves this method holding scaled absolute positions for its
                        // kept vertices, flagged as absolute.
                        // ApplyGeometricTransformationForMeshIfUserSelected later subtracts the
                        // mesh vertices and clears the flag.
                        blendshapeShape.SetAbsolute(isDifferential);
                        blendshapeShapes.Add(blendshapeShape);
                        if (options.userOptions.Verbose)
                        {
                            s_logger.Information($"-- Importer add new blendshape channel shape: {shapeName}");
                        }
                    }
                }
            }

            // The channel is returned even when blendshapeShapes is empty. ImportBlendShapes still
            // places it, or merges it into an earlier channel with the same name.
            return new BlendshapeChannel(channelName, blendshapeShapes.ToArray(), deformValue);
        }

        /// <summary>
        /// Reads normals from one shape layer. The result is empty when the mesh has no normals;
        /// otherwise it has one Vector3 per mesh normal, built from the first three of each four
        /// doubles the native copy writes. The buffers are sized from the mesh's normal and
        /// reference counts, not from the shape layer, so the entry order follows the mesh's normal
        /// layout.
        /// </summary>
        private static Vector3[] ExtractShapeNormals(IntPtr meshPtr, IntPtr shapeLayerPtr, int meshControlPointsCount, int[] triangleMappingInformation, CancellationToken token)
        {
            var shapeNormalLayerElementPtr = ExposeLayer_GetNormalsElement(shapeLayerPtr);

            var meshNormalCount = ExposeMesh_GetNumberOfNormals(meshPtr);
            if (meshNormalCount == 0)
            {
                return Array.Empty<Vector3>();
            }

            var noMeshNormalReferencePositions = ExposeMesh_GetNumberOfNormalReferences(meshPtr);
            
            // The native copy writes four doubles per normal into normalBuffer and one int per
            // normal reference into the reference buffer.
            double[] normalBuffer = new double[meshNormalCount*4];
            int[] refferenceBuffer = new int[noMeshNormalReferencePositions];
            bool hasDirectValues = ExposeLayerElementNormal_CopyToBuffer(shapeNormalLayerElementPtr, normalBuffer, refferenceBuffer) != 0;
            var mappingMode = ExposeLayerElementNormal_GetMappingMode(shapeNormalLayerElementPtr);
            var referenceMode = ExposeLayerElementNormal_GetReferenceMode(shapeNormalLayerElementPtr);

            Vector3[] normalDifferentials = new Vector3[meshNormalCount];

            // Cancellation stops the loop, and the throw below ensures a partly filled array is
            // never returned.
            for (int i = 0; i < meshNormalCount && !token.IsCancellationRequested; i++)
            {
                normalDifferentials[i] = ReadFloatVectorFromBuffer(normalBuffer, i*4);
            }
            
            token.ThrowIfCancellationRequested();
            
            return normalDifferentials;
        }

        /// <summary>
        /// For direct references the polygon-vertex index is the element index. For index-to-direct
        /// the index array is consulted, and a negative index leaves the buffer untouched. The
        /// returned id is the element that was read.
        /// </summary>
        private static int ExtractShapeNormalsByPolygonVertex(FbxLayerElement_EReferenceMode referenceMode, int id, int pIndex, IntPtr shapeLayerElementNormals, double[] buffer)
        {
            // A reference mode other than the two handled cases leaves the buffer untouched and
            // returns the id that was passed in.
            switch (referenceMode)
            {
                case FbxLayerElement_EReferenceMode.eDirect:
                    id = pIndex;
                    ExposeLayerElementNormal_GetDirectArrayAt(shapeLayerElementNormals, pIndex, buffer);
                    break;
                case FbxLayerElement_EReferenceMode.eIndexToDirect:
                    id = ExposeLayerElementNormal_GetIndexArrayAt( shapeLayerElementNormals, pIndex );
                    if(id >= 0)
                        ExposeLayerElementNormal_GetDirectArrayAt(shapeLayerElementNormals, id, buffer );
                    break;
            }
            return id;
        }

        /// <summary>
        /// Mirrors the polygon-vertex helper above but is keyed by control point index. In direct
        /// mode the control point index is the element index. In index-to-direct mode the element
        /// index comes from the index array. Any other reference mode returns the incoming id and
        /// leaves the buffer as it was.
        /// </summary>
        private static int ExtractShapeNormalsByControlPoint(FbxLayerElement_EReferenceMode referenceMode, int id, int controlPointIndex, IntPtr shapeLayerElementNormals, double[] buffer)
        {
            switch (referenceMode)
            {
                case FbxLayerElement_EReferenceMode.eDirect:
                    id = controlPointIndex;
                    ExposeLayerElementNormal_GetDirectArrayAt( shapeLayerElementNormals, id, buffer );
                    break;
                case FbxLayerElement_EReferenceMode.eIndexToDirect:
                {
                    id = ExposeLayerElementNormal_GetIndexArrayAt( shapeLayerElementNormals, controlPointIndex );
                    // A negative index from the index array means no element. The buffer then
                    // keeps whatever it held before the call.
                    if(id >= 0)
                        ExposeLayerElementNormal_GetDirectArrayAt( shapeLayerElementNormals, id, buffer );
                }
                    break;
            }

            return id;
        }

        /// <summary>
        /// Runs the file import on a dedicated background thread and returns a new World when it
        /// finishes. A cancelled token ends the task as cancelled, so awaiting it throws an
        /// OperationCanceledException. Any other failure comes back as the exception from the
        /// import.
        /// </summary>
        public async Task<World> ReadWorldAsync(string filename, FbxImporterOptions options, CancellationToken token = default)
        {
            var world = await ImportFbxDataToNewWorldAsynchronous(
                filename,
                options,
                token);
            return world; 
        }
        
        /// <summary>
        /// Same as the file overload, but the bytes come from the stream. The stream is read on the
        /// background thread, so it must stay open and unchanged until the task completes.
        /// </summary>
        public async Task<World> ReadWorldAsync(MemoryStream stream, FbxImporterOptions options, CancellationToken token = default)
        {
            var world = await ImportFbxDataToNewWorldAsynchronous(
                stream,
                options,
                token);
            return world; 
        }

        /// <summary>
        /// Runs the whole import on the calling thread. Cancellation surfaces directly as the
        /// OperationCanceledException thrown by the token checks inside the import.
        /// </summary>
        public World ReadWorldSync(string filename, FbxImporterOptions options, CancellationToken token = default)
        {
            var world = ImportFbxDataToNewWorldSynchronous(
                filename,
                options,
                token);
            return world; 
        }
        
        /// <summary>
        /// The stream overload of the synchronous import. options.Filename is not set from the
        /// stream, so texture lookup only runs if the caller filled it in beforehand.
        /// </summary>
        public World ReadWorldSync(MemoryStream stream, FbxImporterOptions options, CancellationToken token = default)
        {
            var world = ImportFbxDataToNewWorldSynchronous(
                stream,
                options,
                token);
            return world; 
        }

        /// <summary>
        /// options.Filename is set before the thread starts, so every stage sees it.
        /// ProcessMaterialTextures needs it to find the folder it searches for textures.
        /// </summary>
        private static Task<World> ImportFbxDataToNewWorldAsynchronous(string filename, FbxImporterOptions options, CancellationToken token)
        {
            options.Filename = filename;
            var completionSource = new TaskCompletionSource<World>();
            // The import runs on its own background thread, so it does not hold a pool thread and
            // does not keep the process alive. Cancellation surfaces as a cancelled task and other
            // failures as a faulted task.
            var thread = new Thread(() =>
            {
                try
            {
                    // The synchronous import runs entirely on the new thread, and its result or
                    // failure is handed to the completion source, whose task the caller awaits.
                    var world = ImportFbxDataToNewWorldSynchronous(filename, options, token);
                    completionSource.SetResult(world);
                }
                catch (OperationCanceledException)
                {
                    completionSource.SetCanceled();
                }
                catch (Exception e)
                {
                    completionSource.SetException(e);
                }   
            }) { IsBackground = true, };
            thread.Start();
            var task = completionSource.Task;
            if (task.IsCanceled)
            {
                throw new OperationCanceledException();
            }

            if (task.Exception != null)
            {
                throw task.Exception;
            }
            return task;
        }
        
        /// <summary>
        /// Unlike the file overload, this one does not touch options.Filename, so texture search
        /// depends on whatever value the caller left there.
        /// </summary>
        private static Task<World> ImportFbxDataToNewWorldAsynchronous(MemoryStream stream, FbxImporterOptions options, CancellationToken token)
        {
            var completionSource = new TaskCompletionSource<World>();
            var thread = new Thread(() =>
            {
                try
            {
                    var world = ImportFbxDataToNewWorldSynchronous(stream, options, token);
                    completionSource.SetResult(world);
                }
                catch (OperationCanceledException)
                {
                    completionSource.SetCanceled();
                }
                catch (Exception e)
                {
                    completionSource.SetException(e);
                }   
            }) { IsBackground = true, };
            thread.Start();
            var task = completionSource.Task;
            if (task.IsCanceled)
            {
                throw new OperationCanceledException();
            }

            if (task.Exception != null)
            {
                throw task.Exception;
            }
            return task;
        }
        
        /// <summary>
        /// Loads the scene from bytes. The stream's contents are copied into unmanaged memory that
        /// this method owns until the whole import has finished.
        /// </summary>
        private static World ImportFbxDataToNewWorldSynchronous(MemoryStream stream, FbxImporterOptions options, CancellationToken token)
        {
            s_logger.Information("FBX Importer trying to import bytes");

            var unmanagedPointer = IntPtr.Zero;
            try
            {
                // The stream's contents are copied to unmanaged memory. stream.ToArray returns
                // only the first Length bytes, so any trailing capacity is ignored.
                unmanagedPointer = Marshal.AllocHGlobal((int) stream.Length);
                Marshal.Copy(stream.ToArray(),
                    0,
                    unmanagedPointer,
                    (int) stream.Length);
                // The load delegate runs inside ImportFbxSceneToNewWorld, so the unmanaged copy is
                // still alive while the SDK reads it. It is freed only after the import, including
                // scene destruction, has completed.
                return ImportFbxSceneToNewWorld(() =>
                {
                    return ExposeScene_LoadFbxFromBytes(unmanagedPointer, (int) stream.Length,
                        options.redirectStdHandles);
                }, options, token);
            }
            finally
            {
                // Freeing runs even if the load throws; FreeHGlobal of a zero pointer does
                // nothing, so a failed allocation is covered too.
                Marshal.FreeHGlobal(unmanagedPointer);
            }
        }
        
        /// <summary>
        /// Loads the scene from a file path. The path is passed to the native loader through a
        /// StringBuilder, and options.Filename is set so later texture lookup can use the file's
        /// folder.
        /// </summary>
        private static World ImportFbxDataToNewWorldSynchronous(string fileName, FbxImporterOptions options, CancellationToken token)
        {
            s_logger.Information("FBX Importer trying to import: '" + fileName + "'");
            
            options.Filename = fileName;
            return ImportFbxSceneToNewWorld(() =>
            {
                return ExposeScene_LoadFbxFromFile(new StringBuilder(fileName), options.redirectStdHandles);
            }, options, token);
        }

        /// <summary>
        /// Loads the scene through the given delegate, checks it, builds the internal options with
        /// a fresh World and runs every import stage on it. Failed loads return an empty World
        /// instead of throwing. Error text written by the SDK during population is logged but does
        /// not change the result.
        /// </summary>
        private static World ImportFbxSceneToNewWorld(Func<IntPtr> loadScene, FbxImporterOptions userOptions, CancellationToken token)
        {
            var scenePtr = IntPtr.Zero;
            try
            {
                // scenePtr is assigned before validation so that the finally block destroys a
                // scene that loaded but proved invalid.
                scenePtr = loadScene.Invoke();
                var isSceneValid = ExposeScene_IsSceneValid(scenePtr);
                if (userOptions.Verbose)
                {
                    s_logger.Information($"Was file loaded successfully? '{isSceneValid}'");
                }
                if (userOptions.Verbose)
                {
                    LogStdOut(scenePtr);
                }
                // An invalid scene, or any text on the SDK's error output, ends the import with an
                // empty World rather than an exception. The scene is still destroyed in the
                // finally block.
                if (!isSceneValid || LogStdErr(scenePtr))
                {
                    s_logger.Error("Aborting FBX import. See console for error logging.");
                    return new World();
                }
                // The internal options bundle the user's options, the World being built and the
                // native scene, and every later stage reads and writes through this one object.
                var importerOptions = new FbxImporterInternalOptions
                {
                    userOptions = userOptions,
                    world = new World(),
                    scenePtr = scenePtr
                };

                PopulateWorldWithFbxScene(importerOptions, token);
                if (userOptions.Verbose)
                {
                    LogStdOut(scenePtr);
                }
                // The return value is ignored here. Errors the SDK reports after population are
                // only logged and do not discard the World.
                LogStdErr(scenePtr);
                s_logger.Information("File successfully imported.");
                return importerOptions.world;
            }
            finally
            {
                if (scenePtr != IntPtr.Zero)
                {
                    // The native scene is destroyed on every path, including cancellation and
                    // exceptions thrown while populating.
                    ExposeScene_Destroy(scenePtr);
                }
            }
        }

        /// <summary>
        /// This overload checks Verbose itself, so callers can call it without their own guard.
        /// </summary>
        private static void LogStdOut(FbxImporterInternalOptions options)
        {
            if (options.userOptions.Verbose)
            {
                LogStdOut(options.scenePtr);
            }
        }
        
        /// <summary>
        /// Asks the SDK for the size of the captured standard output. A size of zero logs nothing;
        /// otherwise the text is copied into a StringBuilder with that capacity and logged as one
        /// Information entry.
        /// </summary>
        private static void LogStdOut(IntPtr scenePtr)
        {
            var contentBufferSize = ExposeScene_GetOutputFileBufferSize(scenePtr);
            if (contentBufferSize > 0)
            {
                StringBuilder contentBuffer = new StringBuilder(contentBufferSize);
                ExposeScene_CopyOutputFileToBuffer(scenePtr, contentBuffer, contentBufferSize);
                s_logger.Information(contentBuffer.ToString());
            }
        }
        
        private static bool LogStdErr(FbxImporterInternalOptions options)
        {
            return LogStdErr(options.scenePtr);
        }
        
        /// <summary>
        /// Works like LogStdOut, but for the SDK's captured error output, which is logged at Error
        /// level.
        /// </summary>
        private static bool LogStdErr(IntPtr scenePtr)
        {
            var contentBufferSize = ExposeScene_GetErrorOutputFileBufferSize(scenePtr);
            if (contentBufferSize > 0)
            {
                StringBuilder contentBuffer = new StringBuilder(contentBufferSize);
                ExposeScene_CopyErrorOutputFileToBuffer(scenePtr, contentBuffer, contentBufferSize);
                s_logger.Error($"Error:\n{contentBuffer}");
            }

            // The return value is true whenever the SDK wrote any error text, which callers use as
            // a failure signal.
            return contentBufferSize > 0;
        }

        /// <summary>
        /// Sets up units and axes, then runs the import stages in a fixed order. The unit factor
        /// must be set before ImportNodeHierarchy, because node translations are scaled as they are
        /// read. ImportNodeHierarchy must come before the skeleton, mesh, animation and first-frame
        /// steps, which all look entities up in nodeIdToEntityMap or use sceneRootEntity.
        /// </summary>
        private static void PopulateWorldWithFbxScene(FbxImporterInternalOptions options, CancellationToken token)
        {
            // The scene is converted to centimetres first, so the factor read back is relative to
            // centimetres. With a factor of 1 and RescaleToMeters on, unitsScaleFactor is 0.01, so
            // a 250 cm translation becomes 2.5 m.
            ExposeScene_SetUnitScaleToCm(options.scenePtr);
            var unitScalingFactor = ExposeScene_GetUnitScalingFactor(options.scenePtr);
            var unitScale = options.userOptions.RescaleToMeters
                ? unitScalingFactor*0.01f
                : unitScalingFactor; // normalize to meter or keep local unit
            // Every position-like value read later (vertices, translations, translation curves,
            // bind pose and geometric offsets) is multiplied by this. Rotations and scales are
            // not.
            options.unitsScaleFactor = unitScale;
            {
                // This block reads the original axis system only for the verbose log lines and
                // changes nothing.
                FbxAxisSystem_EUpVector upvec = (FbxAxisSystem_EUpVector)ExposeScene_GetUpVector(options.scenePtr);
                FbxAxisSystem_EFrontVector frtvec = (FbxAxisSystem_EFrontVector)ExposeScene_GetFrontVector(options.scenePtr);
                FbxAxisSystem_ECoordSystem coordsys = (FbxAxisSystem_ECoordSystem)ExposeScene_GetCoordSystem(options.scenePtr);

                if (options.userOptions.Verbose)
                {
                    s_logger.Information($"Original scene axis system: {upvec}, {frtvec}, {coordsys}");
                }
        
                if (options.userOptions.Verbose)
                {
                    s_logger.Information($"Original up axis: {ExposeScene_GetOriginalUpAxis(options.scenePtr)}. 0 is X, 1 is Y, 2 is Z axis.");
                }
            }
            if (options.userOptions.ConvertSpace)
            {
                if (options.userOptions.Verbose)
                {
                    s_logger.Information("Converting space to LeftHandAxisSystem");
                }
                // Convert the scene to LeftHandAxisSystem
                ExposeScene_SetLeftHandAxisSystem(options.scenePtr);
    
                if (options.userOptions.Verbose)
                {
                    FbxAxisSystem_EUpVector upvec = (FbxAxisSystem_EUpVector)ExposeScene_GetUpVector(options.scenePtr);
                    FbxAxisSystem_EFrontVector frtvec = (FbxAxisSystem_EFrontVector)ExposeScene_GetFrontVector(options.scenePtr);
                    FbxAxisSystem_ECoordSystem coordsys = (FbxAxisSystem_ECoordSystem)ExposeScene_GetCoordSystem(options.scenePtr);
                    s_logger.Information($"Converted scene axis system: {upvec}, {frtvec}, {coordsys}");
                }
            }
            
            // The skeleton step needs the finished node map. Mesh import needs it too, because
            // skinning resolves cluster links to entities.
            ImportNodeHierarchy(options, token);
            ImportSkeleton(options);

            if (options.userOptions.ImportMesh)
            {
                ImportMesh(options, token);
            }

            if (options.userOptions.ImportAnimations)
            {
                ImportAnimations(options, token);
            }
            
            // Runs after animation import and overwrites the rotation each node got from the
            // hierarchy step with its evaluated rotation at time 0.
            if (options.userOptions.UseFirstFrameAsReferencePose)
            {
                SetPoseFromFirstFrame(options, token);
            }
        }

        /// <summary>
        /// This overload passes the root straight on without the null check that the
        /// single-argument overload makes.
        /// </summary>
        private static void ForEachNodeInSceneDo(IntPtr scenePtr, Action<IntPtr, IntPtr> action)
        {
            ForEachNodeInHierarchyDo(ExposeScene_GetRootNode(scenePtr), IntPtr.Zero, action);
        }

        private static void ForEachNodeInSceneDo(IntPtr scenePtr, Action<IntPtr> action)
        {
            var rootNode = ExposeScene_GetRootNode(scenePtr);
            if (rootNode == IntPtr.Zero)
            {
                // Only this overload checks for a missing root node.
                throw new Exception("cannot load root node from scene");
            }
            ForEachNodeInHierarchyDo(rootNode, IntPtr.Zero, 
                (nodePtr, parentPtr) =>
                {
                    action(nodePtr);
                });
        }

        /// <summary>
        /// The recursion is one call deep per hierarchy level, and the action sees each node
        /// together with its parent, which is zero for the root.
        /// </summary>
        private static void ForEachNodeInHierarchyDo(IntPtr nodePtr, IntPtr parentNodePtr, Action<IntPtr, IntPtr> action)
        {
            // Nodes are visited depth-first with the parent before its children, in child order.
            action(nodePtr, parentNodePtr);
            var childNodeCount = ExposeNode_GetChildCount(nodePtr);
            for (var childIndex = 0; childIndex < childNodeCount; childIndex++)
            {
                ForEachNodeInHierarchyDo(ExposeNode_GetChildAtIndex(nodePtr, childIndex), nodePtr, action);
            }
        }

        /// <summary>
        /// Creates one entity per FBX node, keyed by the node's unique ID. It then stores a
        /// read-only view of the map, marks the root entity and optionally renames it.
        /// </summary>
        private static void ImportNodeHierarchy(FbxImporterInternalOptions options, CancellationToken token)
        {
            Dictionary<ulong, Entity> nodeIdToEntityMap = new Dictionary<ulong, Entity>();

            var rootNodePtr = ExposeScene_GetRootNode(options.scenePtr);
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"Root node name = {GetNameOfNode(rootNodePtr)}");
            }
            
            ForEachNodeInHierarchyDo(rootNodePtr, IntPtr.Zero, (nodePtr, parentPtr) =>
            {
                ImportNodeFromHierarchy(options, nodeIdToEntityMap, nodePtr, parentPtr, token);
            });
        
            // Later stages get a read-only view, so they can look nodes up but cannot add or
            // replace entries.
            options.nodeIdToEntityMap = new ReadOnlyDictionary<ulong, Entity>(nodeIdToEntityMap);
            // The FBX root node is visited first and added first, so it is RootEntities[0].
            options.sceneRootEntity = options.world.RootEntities[0];
            options.sceneRootEntity.AddComponent<ImportedRootComponent>();

            if (options.userOptions.OverrideRootName)
            {
                // Renaming happens after all nodes exist. The map is keyed by unique ID, not by
                // name, so renaming does not affect lookups.
                options.sceneRootEntity.Rename(options.userOptions.CustomRootName);
            }
        }

        /// <summary>
        /// Creates and attaches the entity for one node. The order of steps relies on
        /// ForEachNodeInHierarchyDo visiting a parent before its children.
        /// </summary>
        private static void ImportNodeFromHierarchy(FbxImporterInternalOptions options, Dictionary<ulong, Entity> nodeIdToEntityMap, IntPtr nodePtr, IntPtr parentPtr, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The entity's name goes through GetNameOfNode, so dots and '@' in node names are
            // already replaced here.
            var node = Entities.Pipeline.EntityFactory.CreateEntityWithTransform(GetNameOfNode(nodePtr));
            // Every node is first added as a world root and then reparented. Parents are always
            // visited before children, so the map lookup below finds them.
            options.world.AddEntityAsRoot(node);
            if (parentPtr != IntPtr.Zero)
            {
                // A parent missing from the map would throw KeyNotFoundException. The parent-first
                // visiting order is what keeps it from missing.
                var parentNode = nodeIdToEntityMap[ExposeNode_GetUniqueID(parentPtr)];
                node.SetParent(parentNode, false);
            }

            var nodeId = ExposeNode_GetUniqueID(nodePtr);
            // Add throws on a duplicate unique ID, which aborts the import.
            nodeIdToEntityMap.Add(nodeId, node);
            var childNodeCount = ExposeNode_GetChildCount(nodePtr);
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"Importing node to hierarchy '{GetNameOfNode(nodePtr)}' with parent '{node.parent?.name}' and #children {childNodeCount}");
            }
        
            // The local transform is applied after parenting, and its translation is already
            // multiplied by unitsScaleFactor.
            SetTransformDataOfNode(options, nodePtr, node);
        }

        private static string GetNameOfNode(IntPtr nodePtr)
        {
            // One extra character leaves room for the terminator the native copy writes.
            StringBuilder nodeNameBuffer = new StringBuilder(ExposeNode_GetLengthOfName(nodePtr) + 1);
            ExposeNode_CopyNameToBuffer(nodePtr, nodeNameBuffer, nodeNameBuffer.Capacity);
            return SanitizeEntitiesObjectName(nodeNameBuffer.ToString());
        }

        private static string SanitizeEntitiesObjectName(string name)
        {
            // Dots and '@' are replaced in every node name, so "arm.L@1" becomes "arm_L#1".
            return name.Replace('.', '_').Replace('@', '#');
        }

        /// <summary>
        /// Evaluates the node's local transform as 16 doubles, builds a Matrix4x4 and splits it
        /// into scale, rotation and translation. Only the translation is multiplied by
        /// unitsScaleFactor. For example, (250, 0, 0) with a factor of 0.01 becomes (2.5, 0, 0),
        /// while rotation and scale pass through unchanged.
        /// </summary>
        private static void SetTransformDataOfNode(FbxImporterInternalOptions options, IntPtr nodePtr, Entity entity)
        {
            double[] transformBuffer = new double[16];
            ExposeNode_EvaluateLocalTransform(nodePtr, transformBuffer);
            Matrix4x4 transformationMatrix = new Matrix4x4();
            Matrix4x4Extensions.CreateMatrixFromBuffer(ref transformationMatrix, transformBuffer);
            // The decompose result is ignored, so a matrix that cannot be decomposed still writes
            // whatever values came out.
            Matrix4x4.Decompose(transformationMatrix, out var scale, out var rotation, out var translation);

            entity.transform.SetLocalPosition(translation*options.unitsScaleFactor);
            entity.transform.SetLocalRotation(rotation);
            entity.transform.SetLocalScale(scale);
        }

        /// <summary>
        /// Walks the whole hierarchy from the scene root and adds an FBXSkeletonBoneComponent to
        /// the entity of every skeleton node.
        /// </summary>
        private static void ImportSkeleton(FbxImporterInternalOptions options)
        {
            if (options.userOptions.Verbose)
            {
                s_logger.Information("ImportSkeleton");
            }
            var rootNodePtr = ExposeScene_GetRootNode(options.scenePtr);
            ImportSkeletonBoneRecursively(options, rootNodePtr);
        }

        /// <summary>
        /// The recursion visits every node, not only skeleton nodes, so bones below non-skeleton
        /// nodes are still found.
        /// </summary>
        private static void ImportSkeletonBoneRecursively(FbxImporterInternalOptions options, IntPtr nodePtr)
        {
            if (ExposeNode_IsSkeletonBone(nodePtr))
            {
                var nodeId = ExposeNode_GetUniqueID(nodePtr);
                var skeletonType = (FbxSkeleton_EType)ExposeNode_GetSkeletonType(nodePtr);
            
                // The lookup needs the map that ImportNodeHierarchy filled. A node that is not in
                // the map throws KeyNotFoundException.
                var bone = options.nodeIdToEntityMap[nodeId].AddComponent<FBXSkeletonBoneComponent>();
                switch (skeletonType)
                {
                    case FbxSkeleton_EType.eRoot:
                        bone.SkeletonBoneType = FBXSkeletonBoneType.Root;
                        break;
                    case FbxSkeleton_EType.eLimb:
                        bone.SkeletonBoneType = FBXSkeletonBoneType.LimbWithLength;
                        // Limb bones store the skeleton length as Size, limb nodes store the
                        // skeleton size; root and effector keep the default.
                        bone.Size = (float) ExposeNode_GetSkeletonLength(nodePtr);
                        break;
                    case FbxSkeleton_EType.eLimbNode:
                        bone.SkeletonBoneType = FBXSkeletonBoneType.LimbWithSize;
                        bone.Size = (float) ExposeNode_GetSkeletonSize(nodePtr);
                        break;
                    case FbxSkeleton_EType.eEffector:
                        bone.SkeletonBoneType = FBXSkeletonBoneType.End;
                        break;
                    default:
                        // An unknown skeleton type aborts the whole import.
                        throw new NotImplementedException($"Unknown skeleton type {skeletonType}");
                }
            }

            var childCount = ExposeNode_GetChildCount(nodePtr);
            for (var i = 0; i < childCount; i++)
            {
                var childNodePtr = ExposeNode_GetChildAtIndex(nodePtr, i);
                ImportSkeletonBoneRecursively(options, childNodePtr);
            }
        }

        /// <summary>
        /// The stack count is only read for logging. Every node is posed from its evaluated
        /// transform at time 0, whether or not any stack animates it.
        /// </summary>
        private static void SetPoseFromFirstFrame(FbxImporterInternalOptions options, CancellationToken token)
        {
            if (options.userOptions.Verbose)
                s_logger.Information("SetPoseFromFirstFrame");
            var animationStackCount = ExposeScene_GetNumberOfAnimationStacks(options.scenePtr);
            if (options.userOptions.Verbose)
                s_logger.Information($"SetPoseFromFirstFrame.ExposeScene_GetNumberOfAnimationStacks={animationStackCount}");
            // Transform updates are frozen while every node's rotation is overwritten, then
            // resumed once at the end.
            options.sceneRootEntity.transform.FreezeInternalUpdate();
            ForEachNodeInSceneDo(options.scenePtr, (nodePtr) =>
            {
                SetNodePoseFromFirstFrame(options, nodePtr, token);
            });
            options.sceneRootEntity.transform.UnFreezeInternalUpdate();
        }

        /// <summary>
        /// Evaluates the node's local transform at time 0 and applies only its rotation. If the
        /// matrix cannot be decomposed, the node keeps its current rotation and at most a verbose
        /// line is logged.
        /// </summary>
        private static void SetNodePoseFromFirstFrame(FbxImporterInternalOptions options, IntPtr nodePtr, CancellationToken token)
        {
            double[] transformBuffer = new double[16];
            // Only the rotation at time 0 is applied; translation and scale keep their imported
            // values.
            ExposeNode_EvaluateLocalTransformAtTime(nodePtr, 0, transformBuffer);
            Matrix4x4 transformationMatrix = new Matrix4x4();
            Matrix4x4Extensions.CreateMatrixFromBuffer(ref transformationMatrix, transformBuffer);

            if (Matrix4x4.Decompose(transformationMatrix, out var scale, out var rotationFromFbx, out var translation))
            {
                // The entity is looked up only after a successful decomposition, so failed nodes
                // are never touched.
                ulong nodeId = ExposeNode_GetUniqueID(nodePtr);
                var node = options.nodeIdToEntityMap[nodeId];
                node.transform.SetLocalRotation(rotationFromFbx);
            }else{
                if (options.userOptions.Verbose)
                    s_logger.Information($"[SetNodePoseFromFirstFrame] unable to decompose matrix");
            }
        }

        /// <summary>
        /// Creates one CharacterClip for each selected animation stack. Each clip gets a new
        /// AnimatableComponent on the scene root, a single time-action layer named after the stack,
        /// and curves from the stack's first animation layer. Its play range is then set from the
        /// imported curves.
        /// </summary>
        private static void ImportAnimations(FbxImporterInternalOptions options, CancellationToken token)
        {
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"ImportAnimations");
            }
            var animationStackCount = ExposeScene_GetNumberOfAnimationStacks(options.scenePtr);
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"ImportAnimations.ExposeScene_GetNumberOfAnimationStacks={animationStackCount}");
            }
            
            // A cancelled token ends the loop at the next stack, and the throw after the loop
            // reports it.
            for (var i = 0; i < animationStackCount && !token.IsCancellationRequested; i++)
            {
                // A negative AnimationStackIndex imports every stack; otherwise only that one.
                if (options.userOptions.AnimationStackIndex >= 0 && options.userOptions.AnimationStackIndex != i)
                {
                    continue;
                }
                
                AnimationClip clipPlayer = new CharacterClip();
                options.world.AddClipPlayer(clipPlayer);
                // Each imported stack adds its own clip player and a new AnimatableComponent on
                // the scene root.
                options.animatableComponent = options.sceneRootEntity.AddComponent<AnimatableComponent>();

                // The clip's main target is the component just added, so each clip drives its own
                // AnimatableComponent.
                clipPlayer.mainTarget.component = options.animatableComponent;
                // The layer has an empty name and targets the new component. Its timeAction
                // receives every curve imported for this stack.
                var layer = clipPlayer.AddTimeActionLayerWithTarget("", options.animatableComponent);
                var animationStackPtr = ExposeScene_GetAnimationStackAtIndex(options.scenePtr, i);
                // The name buffer has one extra character, as in GetNameOfNode, for the terminator
                // written by the native copy.
                StringBuilder animationStackName = new StringBuilder(ExposeAnimationStack_GetLengthOfName(animationStackPtr) + 1);
                ExposeAnimationStack_CopyNameToBuffer(animationStackPtr, animationStackName, animationStackName.Capacity);
                if (options.userOptions.Verbose)
                {
                    s_logger.Information($"ImportAnimations.ExposeScene_GetAnimationStackAtIndex.name={animationStackName}");
                }
                layer.action.name = animationStackName.ToString();
                clipPlayer.name = animationStackName.ToString();
                ImportAnimationLayers(options, layer.timeAction, animationStackPtr, token);
                // The play range is taken from the layers after all curves are in, so it covers
                // the keys that were actually imported.
                clipPlayer.SetPlayRangeToLayersRange();
            }
            
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Imports curves for every node of the scene from the stack's first animation layer into
        /// the given time action.
        /// </summary>
        private static void ImportAnimationLayers(FbxImporterInternalOptions options, TimeAction action, IntPtr animStackPtr,
            CancellationToken token)
        {
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"ImportAnimationLayers");
            }
            var animLayerCount = ExposeAnimationStack_GetNumberOfAnimationLayers(animStackPtr);
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"ImportAnimationLayers.ExposeAnimationStack_GetNumberOfAnimationLayers={animLayerCount}");
            }
            
            for (int layerIndex = 0; layerIndex < animLayerCount && !token.IsCancellationRequested; layerIndex++)
            {
                // Only the first animation layer of each stack is imported.
                if (layerIndex>0)
                {
                    break;
                }
                var animLayerPtr = ExposeAnimationStack_GetAnimationLayerAtIndex(animStackPtr, layerIndex);
                StringBuilder animationLayerName = new StringBuilder(ExposeAnimationLayer_GetLengthOfName(animLayerPtr) + 1);
                ExposeAnimationLayer_CopyNameToBuffer(animLayerPtr, animationLayerName, animationLayerName.Capacity);
                if (options.userOptions.Verbose)
                {
                    s_logger.Information($"ImportAnimationLayers.ExposeAnimationStack_GetAnimationLayerAtIndex.name={animationLayerName}");
                }
                
                // Every node in the scene is visited, including nodes without animation. The curve
                // importers then skip channels whose curve pointer is zero.
                ForEachNodeInSceneDo(options.scenePtr, (nodePtr) =>
                {
                    ImportAnimationCurvesAtNode(options, action, nodePtr, animLayerPtr, token);
                });
            }

            token.ThrowIfCancellationRequested();
        }
        
        /// <summary>
        /// Looks up the node's entity and TransformComponent and imports its translation, rotation
        /// and scale curves. The three are independent, so a node can have any mix of them.
        /// </summary>
        private static void ImportAnimationCurvesAtNode(FbxImporterInternalOptions options, TimeAction action, IntPtr nodePtr, IntPtr animLayerPtr,
            CancellationToken token)
        {
            var nodeId = ExposeNode_GetUniqueID(nodePtr);
            var node = options.nodeIdToEntityMap[nodeId];
            var transformComponent = node.GetComponent<TransformComponent>();

            if (options.userOptions.Verbose)
            {
                s_logger.Information($"-- Importing curves for node={node.name}");
            }
            
            ImportTranslationCurves(options, action, nodePtr, animLayerPtr, transformComponent, token);
            ImportRotationCurves(options, action, nodePtr, animLayerPtr, transformComponent, token);
            ImportScaleCurves(options, action, nodePtr, animLayerPtr, transformComponent, token);
        }

        /// <summary>
        /// Channels 0, 1 and 2 are X, Y and Z. Values are multiplied by unitsScaleFactor to match
        /// the scaled node translations. A missing channel adds no curve, so that axis is not
        /// animated by this clip.
        /// </summary>
        private static void ImportTranslationCurves(FbxImporterInternalOptions options, TimeAction action, IntPtr nodePtr, IntPtr animLayerPtr,
            TransformComponent transformComponent, CancellationToken token)
        {
            var translationCurveXPtr = ExposeNode_GetLclTranslationCurve(nodePtr, animLayerPtr, 0);
            var translationCurveYPtr = ExposeNode_GetLclTranslationCurve(nodePtr, animLayerPtr, 1);
            var translationCurveZPtr = ExposeNode_GetLclTranslationCurve(nodePtr, animLayerPtr, 2);
            
            if (translationCurveXPtr != IntPtr.Zero) 
                ImportCurve(options, action, transformComponent, "localPosition", "X", translationCurveXPtr, token, options.unitsScaleFactor);
            if (translationCurveYPtr != IntPtr.Zero) 
                ImportCurve(options, action, transformComponent, "localPosition", "Y", translationCurveYPtr, token, options.unitsScaleFactor);
            if (translationCurveZPtr != IntPtr.Zero) 
                ImportCurve(options, action, transformComponent, "localPosition", "Z", translationCurveZPtr, token, options.unitsScaleFactor);
        }

        /// <summary>
        /// Imports the node's rotation curves in one of two ways. Either the raw Euler channels
        /// become one Vector3 curve, or the rotation is sampled from the evaluated transform into a
        /// quaternion curve at every key time.
        /// </summary>
        private static void ImportRotationCurves(FbxImporterInternalOptions options, TimeAction action, IntPtr nodePtr, IntPtr animLayerPtr,
            TransformComponent transformComponent, CancellationToken token)
        {
            var rotationCurveXPtr = ExposeNode_GetLclRotationCurve(nodePtr, animLayerPtr, 0);
            var rotationCurveYPtr = ExposeNode_GetLclRotationCurve(nodePtr, animLayerPtr, 1);
            var rotationCurveZPtr = ExposeNode_GetLclRotationCurve(nodePtr, animLayerPtr, 2);

            // The Euler path needs all three channels. If any is missing, the quaternion path runs
            // even when the Euler option is on.
            if (options.userOptions._importEulerRotation && 
                rotationCurveXPtr != IntPtr.Zero && rotationCurveYPtr != IntPtr.Zero && rotationCurveZPtr != IntPtr.Zero)
            {
                ImportCurve3(options, action, transformComponent, "localRotationEuler", "", rotationCurveXPtr, rotationCurveYPtr, rotationCurveZPtr, token);
            }
            else
            {
                // Each channel is cached as a time-ordered list of (time, value) pairs, already
                // filtered by the custom range. A zero curve pointer gives an empty list.
                var rotXCurveData = CacheCurveData(rotationCurveXPtr, options.userOptions, token);
                var rotYCurveData = CacheCurveData(rotationCurveYPtr, options.userOptions, token);
                var rotZCurveData = CacheCurveData(rotationCurveZPtr, options.userOptions, token);

                Quaternion previousQuaternion = Quaternion.Identity;
                // When no channel has a key inside the range, no rotation curve is added at all.
                if (rotXCurveData.Count > 0 || rotYCurveData.Count > 0 || rotZCurveData.Count > 0)
                {
                    int xCurveIndex = -1, yCurveIndex = -1, zCurveIndex = -1;

                    // The curve starts empty, and keys are appended one by one with AddKey in the
                    // loop below.
                    QuaternionCurve curveX = new QuaternionCurve(0, CurveKeyType.FULL);
                    // The path is the animation attribute path for localRotation on the node's
                    // transform, so the quaternion keys drive the node's rotation.
                    var propertyPath = options.animatableComponent.GetPathForAnimationAttributeInComponent(transformComponent, "localRotation").ToString();
                    action.AddFCurve(action.targetReferenceKey, propertyPath, curveX);
                    double[] transformBuffer = new double[16];

                    // The three Euler channels may have keys at different times. Every distinct
                    // time from any channel becomes one key. The rotation is read from the node's
                    // evaluated local transform rather than from the raw channel values, so
                    // pre/post rotation and rotation order are already applied.
                    while (FindNextTimeStamp(rotXCurveData, rotYCurveData, rotZCurveData, ref xCurveIndex, ref yCurveIndex, ref zCurveIndex, out var currentTimeStamp, token) && !token.IsCancellationRequested)
                    {
                        // The SDK is given the time in seconds, and the buffer is refilled at
                        // every sample.
                        ExposeNode_EvaluateLocalTransformAtTime(nodePtr, currentTimeStamp.GetSeconds(), transformBuffer);
                        Matrix4x4 transformationMatrix = new Matrix4x4();
                        Matrix4x4Extensions.CreateMatrixFromBuffer(ref transformationMatrix, transformBuffer);

                        // The decompose result is not checked, and the scale and translation are
                        // thrown away; only the rotation is keyed.
                        Matrix4x4.Decompose(transformationMatrix, out var scale, out var rotation, out var translation);
                        if (options.userOptions.UseQuaternionJumpCheck)
                        {
                            // The identity start value means the first key is never flipped, and
                            // neither is any key that follows one exactly equal to identity.
                            if (!previousQuaternion.IsIdentity)
                            {
                                // Two quaternions describe the same rotation when one is the
                                // negative of the other. When the relative rotation has W below
                                // zero, the new key is on the far hemisphere. Flipping it keeps
                                // interpolation between neighbouring keys on the short arc instead
                                // of spinning almost a full turn.
                                if ((previousQuaternion * Quaternion.Conjugate(rotation)).W < 0)
                                {
                                    // Example: after (0, 0, 0.7071, 0.7071) the sample (0, 0,
                                    // -0.7071, -0.7071) is the same rotation. The product with its
                                    // conjugate is (0, 0, 0, -1), whose W is below zero, so the
                                    // key is flipped back to match the previous one.
                                    rotation = -rotation;
                                }
                            }
                        }
                        // The flipped or unflipped rotation is both stored as a key and kept as
                        // the previous value for the next comparison.
                        curveX.AddKey(currentTimeStamp, rotation);
                        previousQuaternion = rotation;
                    }
                    
                    if (options.userOptions.Verbose)
                    {
                        s_logger.Information($"--- Imported {propertyPath} curve, #keys={curveX.keyCount}. ({rotXCurveData.Count},{rotYCurveData.Count},{rotZCurveData.Count})");
                    }
                }
            }
            token.ThrowIfCancellationRequested();
        }
		
        /// <summary>
        /// Finds the smallest upcoming timestamp of the three x/y/z curves and advances each curve index past it,
        /// so that all three curves can be sampled together as a quaternion.
        /// </summary>
        private static bool FindNextTimeStamp(List<(TimeLong timestamp,float value)> xCurveData,
            List<(TimeLong timestamp,float value)> yCurveData,
            List<(TimeLong timestamp, float value)> zCurveData, 
            ref int xIdx, ref int yIdx, ref int zIdx, out TimeLong timestamp, CancellationToken token)
        {
            // The indices start at -1 for "nothing consumed yet". Once all three channels are used
            // up the method returns false and the sampling loop ends.
            if (xIdx+1 >= xCurveData.Count && yIdx+1 >= yCurveData.Count && zIdx+1 >= zCurveData.Count)
            {
                timestamp = TimeLong.zero;
                return false;
            }

            // An exhausted channel reports maxTime so it never wins the minimum while the others
            // still have keys.
            var xTimestamp = xIdx+1 < xCurveData.Count ? xCurveData[xIdx+1].timestamp : TimeLong.maxTime;
            var yTimestamp = yIdx+1 < yCurveData.Count ? yCurveData[yIdx+1].timestamp : TimeLong.maxTime;
            var zTimestamp = zIdx+1 < zCurveData.Count ? zCurveData[zIdx+1].timestamp : TimeLong.maxTime;
            
            // The smallest of the three next times is chosen. Channels that share that time all
            // advance in the loops below.
            var minTimestamp = yTimestamp < zTimestamp ? yTimestamp : zTimestamp;
            minTimestamp = xTimestamp < minTimestamp ? xTimestamp : minTimestamp;

            // Each while loop also skips repeated keys at the same time in one channel, so a
            // duplicated timestamp yields a single sample.
            while (xTimestamp == minTimestamp && !token.IsCancellationRequested)
            {
                ++xIdx;
                xTimestamp = xIdx+1 < xCurveData.Count ? xCurveData[xIdx+1].timestamp : TimeLong.maxTime;
            }
            
            while (yTimestamp == minTimestamp && !token.IsCancellationRequested)
            {
                ++yIdx;
                yTimestamp = yIdx+1 < yCurveData.Count ? yCurveData[yIdx+1].timestamp : TimeLong.maxTime;
            }
	        
            while (zTimestamp == minTimestamp && !token.IsCancellationRequested)
            {
                ++zIdx;
                zTimestamp = zIdx+1 < zCurveData.Count ? zCurveData[zIdx+1].timestamp : TimeLong.maxTime;
            }

            // A cancel inside the skip loops leaves the indices partly advanced, and the throw
            // that follows stops the caller from using them.
            timestamp = minTimestamp;
            token.ThrowIfCancellationRequested();
            return true;
        }
        
        /// <summary>
        /// Samples a time-sorted key list at the given time. With keys (0, 0) and (10, 90), time 5
        /// gives a ratio of 0.5 and a value of 45. An empty list gives 0.
        /// </summary>
        private static float SampleRotationValue(long timestamp, List<(long timestamp, float rotationEuler)> rotationEulerCurveData, CancellationToken token)
        {
            if (rotationEulerCurveData.Count == 0)
            {
                return 0;
            }

            // Before the first key the first value is held, and after the last key the last value
            // is held; values in between are interpolated linearly.
            if (timestamp < rotationEulerCurveData[0].timestamp)
            {
                return rotationEulerCurveData[0].rotationEuler;
            }

            // The loop stops one key before the end, so a time equal to the last key falls through
            // to the final return, which gives that key's value.
            for (var i = 0; i < rotationEulerCurveData.Count-1; i++)
            {
                if (AreLongsEqual(timestamp, rotationEulerCurveData[i].timestamp))
                {
                    return rotationEulerCurveData[i].rotationEuler;
                }
                
                if (timestamp > rotationEulerCurveData[i].timestamp &&
                    timestamp < rotationEulerCurveData[i + 1].timestamp)
                {
                    var lerpRatio = Mathf.InverseLerp(
                        rotationEulerCurveData[i].timestamp, 
                        rotationEulerCurveData[i+1].timestamp, 
                        (float) timestamp);

                    return Mathf.Lerp(
                        rotationEulerCurveData[i].rotationEuler, 
                        rotationEulerCurveData[i+1].rotationEuler, 
                        lerpRatio);
                }
            }
            
            return rotationEulerCurveData[rotationEulerCurveData.Count - 1].rotationEuler;
        }

        private static bool AreLongsEqual(long v1, long v2)
        {
            // The operands are whole numbers, so this is true only when they are equal.
            return Math.Abs(v1 - v2) < 1e-05f;
        }
        
        /// <summary>
        /// Copies one native curve into a list of (time, value) pairs, with times converted from
        /// milliseconds to seconds. A zero curve pointer or a curve without keys gives an empty
        /// list.
        /// </summary>
        private static List<(TimeLong timestamp,float value)> CacheCurveData(IntPtr curvePtr, FbxImporterOptions userOptions,
            CancellationToken token)
        {
            var result = new List<(TimeLong timestamp,float value)>();
            if (curvePtr != IntPtr.Zero)
            {
                var keyCount = ExposeAnimationCurve_GetNumberOfKeys(curvePtr);
                for (int keyIndex = 0; keyIndex < keyCount; keyIndex++)
                {
                    var keyPtr = ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtr, keyIndex);
                
                    long timeMs = ExposeAnimationCurveKey_GetTimeInMilliseconds(keyPtr);
                    float curveValue = ExposeAnimationCurveKey_GetValue(keyPtr);
                    // Milliseconds become seconds: a key at 1500 ms gives TimeLong(1.5).
                    TimeLong time = new TimeLong(0.001 * timeMs);
                    if (userOptions.UseCustomRange)
                    {
                        // Keys are assumed sorted by time, so the first key after the range end
                        // stops the scan.
                        if (time > userOptions.CustomRange.end)
                        {
                            break;
                        }
                        if (!userOptions.CustomRange.IsInside(time))
                        {
                            continue;
                        }
                    }
                    result.Add((time,curveValue));
                }
            }

            return result;
        }

        /// <summary>
        /// Imports one float curve per scale channel that exists. Scale is unitless, so the values
        /// are not multiplied by unitsScaleFactor.
        /// </summary>
        private static void ImportScaleCurves(FbxImporterInternalOptions options, TimeAction action, IntPtr nodePtr, IntPtr animLayerPtr,
            TransformComponent transformComponent, CancellationToken token)
        {
            var scaleCurveXPtr = ExposeNode_GetLclScaleCurve(nodePtr, animLayerPtr, 0);
            var scaleCurveYPtr = ExposeNode_GetLclScaleCurve(nodePtr, animLayerPtr, 1);
            var scaleCurveZPtr = ExposeNode_GetLclScaleCurve(nodePtr, animLayerPtr, 2);

            if (scaleCurveXPtr != IntPtr.Zero) 
                ImportCurve(options,
                    action,
                    transformComponent,
                    "localScale",
                    "X", 
                    scaleCurveXPtr, 
                    token);
            if (scaleCurveYPtr != IntPtr.Zero) 
                ImportCurve(options,
                    action,
                    transformComponent,
                    "localScale", 
                    "Y", 
                    scaleCurveYPtr, 
                    token);
            if (scaleCurveZPtr != IntPtr.Zero) 
                ImportCurve(options,
                    action,
                    transformComponent,
                    "localScale",
                    "Z", 
                    scaleCurveZPtr, 
                    token);
        }
        
        /// <summary>
        /// Builds one Vector3 curve from three channels, pairing their keys by index. Only the X
        /// channel's key times are used; the Y and Z times are not read. The property path comes
        /// from GetPathForPropertyInComponent, and with the default valueScale of 1 the Euler
        /// values are stored as read.
        /// </summary>
        private static void ImportCurve3(FbxImporterInternalOptions options, TimeAction action, TransformComponent component, 
            string property, string subProperty, IntPtr curvePtrX, IntPtr curvePtrY, IntPtr curvePtrZ, 
            CancellationToken token, float valueScale = 1f)
        {
            var keyCountX = ExposeAnimationCurve_GetNumberOfKeys(curvePtrX);
            var keyCountY = ExposeAnimationCurve_GetNumberOfKeys(curvePtrY);
            var keyCountZ = ExposeAnimationCurve_GetNumberOfKeys(curvePtrZ);
            
            // All three channels must have the same key count because keys are paired by index;
            // otherwise no curve is added.
            if (keyCountX != keyCountY || keyCountX != keyCountZ)
                return;

            Vector3Curve curve = new Vector3Curve(keyCountX, CurveKeyType.FULL);
            // The curve is registered before any key is set, so it has to be removed again below
            // if nothing lands in it.
            string propertyPath = options.animatableComponent.GetPathForPropertyInComponent(component, property, subProperty).ToString();
            action.AddFCurve(action.targetReferenceKey, propertyPath, curve);
            
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"--- Importing {propertyPath} curve, #keys={ExposeAnimationCurve_GetNumberOfKeys(curvePtrX)}");
            }

            // curveTime is reused, and SetMilliseconds overwrites it for every key.
            TimeLong curveTime = default;
            for (int keyIndex = 0; keyIndex < keyCountX && !token.IsCancellationRequested; keyIndex++) //X, Y and Z have the same number of keys
            {
                var keyPtrX = ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtrX, keyIndex);
                var keyPtrY = ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtrY, keyIndex);
                var keyPtrZ = ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtrZ, keyIndex);

                Vector3 keyValue = new Vector3 {
                    X = ExposeAnimationCurveKey_GetValue(keyPtrX),
                    Y = ExposeAnimationCurveKey_GetValue(keyPtrY),
                    Z = ExposeAnimationCurveKey_GetValue(keyPtrZ),
                };
                
                long timeLongX = ExposeAnimationCurveKey_GetTimeInMilliseconds(keyPtrX);
                curveTime.SetMilliseconds(timeLongX);
                // Keys past the range end stop the loop, and keys before the range start are
                // skipped but keep their slot index.
                if (options.userOptions.UseCustomRange)
                {
                    if (curveTime > options.userOptions.CustomRange.end)
                    {
                        break;
                    }
                    if (!options.userOptions.CustomRange.IsInside(curveTime))
                    {
                        continue;
                    }
                }

                // Keys keep their original slot index, so skipped keys leave gaps; the curve is
                // removed only when no key was set.
                curve.SetKey(keyIndex, curveTime, keyValue * valueScale);
            }
            
            token.ThrowIfCancellationRequested();
            
            // An all-filtered curve is taken back out of the action, so the clip does not carry an
            // empty entry.
            if (curve.keyCount == 0)
            {
                action.RemoveFCurve(action.targetReferenceKey, propertyPath);
            }
        }

        /// <summary>
        /// Imports one native float curve into a new FloatCurve registered on the action. It reads
        /// keys either from one bulk copy or key by key, and multiplies every value by valueScale.
        /// With the default isPropertyPath of false, the path is the animation attribute path of
        /// property and subProperty on the component.
        /// </summary>
        private static void ImportCurve(FbxImporterInternalOptions options, TimeAction action, TransformComponent component, 
            string property, string subProperty, IntPtr curvePtr, CancellationToken token, float valueScale = 1f, bool isPropertyPath = false)
        {
            var keyCount = ExposeAnimationCurve_GetNumberOfKeys(curvePtr);
            // The curve is created with keyCount slots. Keys outside the custom range leave slots
            // unused, and an empty curve is removed at the end.
            var curve = new FloatCurve(keyCount, CurveKeyType.FULL, TimeLong.zero, 100, false, 4);
            string propertyPath = isPropertyPath ? 
                options.animatableComponent.GetPathForPropertyInComponent(component, property, subProperty).ToString() : 
                options.animatableComponent.GetPathForAnimationAttributeInComponent(component, property, subProperty).ToString();
            // The curve is registered before it is filled. The IsEmpty check at the end removes it
            // again if no key was set.
            action.AddFCurve(action.targetReferenceKey, propertyPath, curve);
            
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"--- Importing {propertyPath} curve, #keys={ExposeAnimationCurve_GetNumberOfKeys(curvePtr)}");
            }

            // The buffered path gets all times and values in one native copy instead of one call
            // per key.
            if (options.userOptions._useCurveBuffer)
            {
                // The key buffers sit on the user options and are reused across curves. They only
                // grow, so they may be longer than keyCount; they are not safe to share between
                // concurrent imports with the same options object.
                if (options.userOptions._timeMSBuffer == null || options.userOptions._timeMSBuffer.Length < keyCount)
                {
                    options.userOptions._timeMSBuffer = new long[keyCount];
                    options.userOptions._valueBuffer = new float[keyCount];
                    options.userOptions._interpolatedBuffer = new sbyte[keyCount];
                }
                // The copy fills the first keyCount entries of each buffer. Entries beyond that,
                // left from a longer earlier curve, are not read by the loop below.
                ExposeAnimationCurve_CopyKeyDataToBuffer(curvePtr, options.userOptions._timeMSBuffer, options.userOptions._valueBuffer, options.userOptions._interpolatedBuffer);

                TimeLong curveTime = default;
                for (int keyIndex = 0; keyIndex < keyCount; keyIndex++)
                {
                    curveTime.SetMilliseconds(options.userOptions._timeMSBuffer[keyIndex]);
                    // The buffered path ignores UseCustomRange and the token inside the loop;
                    // every key is imported.
                    curve.SetKey(keyIndex, curveTime, valueScale*options.userOptions._valueBuffer[keyIndex]);
                }   
            }
            else
            {
                TimeLong curveTime = default;
                for (int keyIndex = 0; keyIndex < keyCount && !token.IsCancellationRequested; keyIndex++)
                {
                    var keyPtr = ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(curvePtr, keyIndex);
				
                    long timeMs = ExposeAnimationCurveKey_GetTimeInMilliseconds(keyPtr);
                    curveTime.SetMilliseconds(timeMs);
                    float curveValue = ExposeAnimationCurveKey_GetValue(keyPtr);
                    if (options.userOptions.UseCustomRange)
                    {
                        if (curveTime > options.userOptions.CustomRange.end)
                        {
                            // Keys are in time order, so everything after the first key past the
                            // range end is trimmed at once.
                            curve.TrimEnd(keyIndex);
                            break;
                        }
                        if (!options.userOptions.CustomRange.IsInside(curveTime))
                        {
                            continue;
                        }
                    }

                    // Example: a translation key of 250 with unitsScaleFactor 0.01 is stored as
                    // 2.5, while scale curves pass 1 and keep their values.
                    curve.SetKey(keyIndex, curveTime, curveValue*valueScale);
                }   
            }
            
            token.ThrowIfCancellationRequested();

            if (curve.IsEmpty())
            {
                action.RemoveFCurve(action.targetReferenceKey, propertyPath);
            }
        }

        /// <summary>
        /// Visits every node of the scene; nodes without a mesh are skipped inside
        /// TryImportMeshAtNode.
        /// </summary>
        private static void ImportMesh(FbxImporterInternalOptions options, CancellationToken token)
        {
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"-importMesh");
            }
            
            ForEachNodeInSceneDo(options.scenePtr, nodePtr =>
            {
                TryImportMeshAtNode(options, nodePtr, token);
            });
        }

        /// <summary>
        /// For a node that has a mesh, adds a MeshComponent to the node's entity and fills it in a
        /// fixed order, because several steps depend on what earlier steps wrote.
        /// </summary>
        private static void TryImportMeshAtNode(FbxImporterInternalOptions options, IntPtr node, CancellationToken token)
        {
            // A zero mesh pointer means the node carries no mesh, and the node is left without a
            // MeshComponent.
            var meshPtr = ExposeNode_GetMesh(node);
            if (meshPtr != IntPtr.Zero)
            {
                var meshName = GetNameOfNode(node);
                if (options.userOptions.Verbose)
                {
                    s_logger.Information($"- - found mesh at node = {meshName}");
                }
                var nodeId = ExposeNode_GetUniqueID(node);
                // The mesh component goes onto the entity already created for this node in the
                // hierarchy step.
                var owner = options.nodeIdToEntityMap[nodeId];
                
                var meshComponent = owner.AddComponent<MeshComponent>();
                
                // Empty defaults keep later loops and length checks working when a mesh has no UVs
                // or normals.
                meshComponent.uv = Array.Empty<Vector2>();
                meshComponent.normals = Array.Empty<Vector3>();

                // Triangulation must come before geometry is read. Normals, UVs and colours assume
                // three vertices per polygon.
                ExposeMesh_Triangulate(meshPtr, options.scenePtr);
				
                // The returned triangle index array is shared by UVs, blend shapes and materials,
                // so geometry has to be imported first.
                var mappingInformation = ImportMeshGeometry(options, meshPtr, meshComponent, token);
				
                ImportMeshSmoothingGroups(options, meshPtr, meshComponent, token, options.userOptions._forceSmoothingGroups);

                // Normals are read before blend shapes, which compare shape normals against
                // meshComponent.normals.
                ImportMeshNormals(options, meshPtr, meshComponent, token);
                
                // Skin import needs meshComponent.vertices to size the weight array, so it follows
                // geometry.
                ImportMeshSkin(options, node, meshPtr, meshComponent, token);

                // UV import gets the triangle index array returned by geometry import.
                ImportUvs(options, meshPtr, meshComponent, mappingInformation, token);
                
                // Blend-shape import compares shape points with the vertices already stored on the
                // component and receives the same triangle index array.
                ImportBlendShapes(options, meshPtr, meshComponent, mappingInformation, token);
                
                if (options.userOptions.ImportMaterials)
                {
                    ImportMaterials(options, meshPtr, node, meshComponent, mappingInformation, token);
                }		
				
                // This runs last because it rewrites vertices, normals and every blend shape that
                // the steps above produced.
                ApplyGeometricTransformationForMeshIfUserSelected(options, node, meshComponent, token);
            }
        }
        
        /// <summary>
        /// Stores one smoothing-group value per polygon. A mesh without groups is left unchanged
        /// unless forcing is on, in which case groups are generated first.
        /// </summary>
        private static void ImportMeshSmoothingGroups(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, 
            CancellationToken token, bool forceSmoothingGroups = false)
        {
            token.ThrowIfCancellationRequested();
            if (!ExposeMesh_HasSmoothingGroups(meshPtr))
            {
                if (forceSmoothingGroups)
                {
                    ExposeMesh_GenerateSmoothingGroups(meshPtr, options.scenePtr);
                }
                else
                {
                    return;
                }
            }
			
            // eNone means the mesh has no usable groups, and smoothingGroups stays unset.
            FbxLayerElement_EMappingMode mapping = (FbxLayerElement_EMappingMode) ExposeMesh_GetSmoothingGroupMapping(meshPtr);
            if (mapping == FbxLayerElement_EMappingMode.eNone)
                return;
            // By-edge smoothing groups are regenerated, because only one group per polygon is
            // stored here.
            if (mapping == FbxLayerElement_EMappingMode.eByEdge) {
                ExposeMesh_GenerateSmoothingGroups(meshPtr, options.scenePtr );
            }
            // The polygon count is read after any generation, and each polygon's group is copied
            // into its own slot.
            var noPolygons = ExposeMesh_GetNumberOfPolygons(meshPtr);
            meshComponent.smoothingGroups = new int[noPolygons];
            for (var i = 0; i < noPolygons && !token.IsCancellationRequested; i++)
            {
                meshComponent.smoothingGroups[i] = ExposeMesh_GetSmoothingGroupByPolygon(meshPtr, i);
            }
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Copies the control points, which arrive as four doubles each, into scaled vertices. The
        /// polygon-vertex index array becomes meshComponent.triangles and is returned for later
        /// steps. After triangulation the array has three entries per triangle, so two triangles
        /// give six indices. A mesh without points or polygons returns an empty array and leaves
        /// vertices and triangles as they were.
        /// </summary>
        private static int[] ImportMeshGeometry(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, CancellationToken token)
        {
            var noControlPoints = ExposeMesh_GetNumberOfControlPoints(meshPtr);
            var noPolygons = ExposeMesh_GetNumberOfPolygons(meshPtr);
            var noPolygonsVertices = ExposeMesh_GetNumberOfPolygonsVertices(meshPtr);
            if (noControlPoints > 0 && noPolygons > 0 && !token.IsCancellationRequested)
            {
                double[] fbxVertexBuffer = new double[noControlPoints * 4];
                int[] triangleMapping = new int[noPolygonsVertices];
                ExposeMesh_CopyMeshInformationToBuffers(meshPtr, fbxVertexBuffer, null, triangleMapping);

                Vector3[] vertices = new Vector3[noControlPoints];
                for (int i = 0; i < noControlPoints; i++)
                {
                    // Vertices are unit-scaled at read time, so all later code sees scaled
                    // positions.
                    vertices[i] = ReadFloatVectorFromBuffer(fbxVertexBuffer, i*4, options.unitsScaleFactor);
                }
                meshComponent.vertices = vertices;
                meshComponent.triangles = triangleMapping;
                return triangleMapping;
            }

            token.ThrowIfCancellationRequested();
            return Array.Empty<int>();
        }

        /// <summary>
        /// Imports the mesh's normals. Missing normals are generated first. The normals are then
        /// laid out per control point or per polygon vertex, depending on the mapping mode. Other
        /// mapping modes log an error and keep the empty default array.
        /// </summary>
        private static void ImportMeshNormals(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var noMeshNormals = ExposeMesh_GetNumberOfNormals(meshPtr);
            if ( noMeshNormals == 0)
            {
                if (options.userOptions.Verbose)
                {
                    s_logger.Warning("Imported mesh includes no normals");
                }
                // Normals are generated when the file has none, so later steps can rely on a
                // non-empty normal buffer when generation succeeds.
                ExposeMesh_GenerateNormals(meshPtr);
                noMeshNormals = ExposeMesh_GetNumberOfNormals(meshPtr);
            }

            if (noMeshNormals > 0)
            {
                var mappingMode = (FbxLayerElement_EMappingMode) ExposeMesh_GetNormalMappingMode(meshPtr);
                var noControlPoints = ExposeMesh_GetNumberOfControlPoints(meshPtr);
                var noNormalsRefPositions = ExposeMesh_GetNumberOfNormalReferences(meshPtr);
                var referenceMode = (FbxLayerElement_EReferenceMode)ExposeMesh_GetNormalReferenceMode(meshPtr);
				
                // The normal buffer holds four doubles per normal. The reference buffer holds one
                // int per reference and is only read in index-to-direct mode.
                double[] normalBuffer = new double[noMeshNormals*4];
                int[] meshNormalReferenceBuffer = new int[noNormalsRefPositions];
                ExposeMesh_CopyNormalsToBuffer(meshPtr, normalBuffer, meshNormalReferenceBuffer);

                switch (mappingMode)
                {
                    case FbxLayerElement_EMappingMode.eByControlPoint:
                        ImportMeshNormalsByControlPoint(options, meshPtr, meshComponent, noControlPoints, normalBuffer, meshNormalReferenceBuffer, referenceMode, token);
                        break;
                    case FbxLayerElement_EMappingMode.eByPolygonVertex:
                        ImportMeshNormalsByPolygonVertex(options, meshPtr, meshComponent, normalBuffer, meshNormalReferenceBuffer, referenceMode, token);
                        break;
                    case FbxLayerElement_EMappingMode.eNone:
                    case FbxLayerElement_EMappingMode.eByPolygon:
                    case FbxLayerElement_EMappingMode.eByEdge:
                    case FbxLayerElement_EMappingMode.eAllSame:
                    default:
                        s_logger.Error($"Unsupported mapping mode, normals not imported: {mappingMode}");
                        break;
                }
            }
        }

        /// <summary>
        /// Produces one normal per control point. Example: with index-to-direct references where
        /// reference entry 0 is 2, vertex 0 takes normal 2, read from buffer offset 8.
        /// </summary>
        private static void ImportMeshNormalsByControlPoint(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, int noControlPoints, double[] normalsBuffer, int[] referenceBuffer, FbxLayerElement_EReferenceMode referenceMode, CancellationToken token)
        {
            Vector3[] normals = new Vector3[noControlPoints];
            var direct = referenceMode == FbxLayerElement_EReferenceMode.eDirect;
            
            for (int m=0; m<noControlPoints && !token.IsCancellationRequested; ++m)
            {
                var id = direct ? m : referenceBuffer[m];
                // Four doubles are stored per normal; only the first three are read.
                normals[m] = ReadFloatVectorFromBuffer(normalsBuffer, id * 4);
            }
            
            token.ThrowIfCancellationRequested();
            meshComponent.normals = normals;
        }
        
        /// <summary>
        /// Produces three normals per triangle in polygon order. Example: the third corner of
        /// polygon 1 is m = 5, so in direct mode it reads normal 5 from buffer offset 20.
        /// </summary>
        private static void ImportMeshNormalsByPolygonVertex(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, double[] normalsBuffer, int[] referenceBuffer, FbxLayerElement_EReferenceMode referenceMode, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var noPolygons = ExposeMesh_GetNumberOfPolygons(meshPtr);
            var direct = referenceMode == FbxLayerElement_EReferenceMode.eDirect;
			
            // Triangulated meshes have exactly three polygon vertices per polygon, so normals are
            // laid out as three per triangle in polygon order.
            Vector3[] normals = new Vector3[noPolygons*3];
            int m = 0;
            for (int n = 0; n < noPolygons && !token.IsCancellationRequested; ++n)
            {
                for (int i = 0; i < 3 && !token.IsCancellationRequested; ++i)
                {
                    var id = direct ? m : referenceBuffer[m];
                    normals[m] = ReadFloatVectorFromBuffer(normalsBuffer, id*4);
                    ++m;
                }
            }
            
            token.ThrowIfCancellationRequested();
            meshComponent.normals = normals;
        }
        
        /// <summary>
        /// Fills the component's UV channels in the order the sets are met. maxUVs defaults to 4,
        /// matching the four channels. Sets whose element pointer is zero are passed over.
        /// </summary>
        private static void ImportUvs(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent, int[] triangleMappingInformation, CancellationToken token, int maxUVs = 4)
        {
            token.ThrowIfCancellationRequested();
            var processedUVs = 0;
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"Polygon Group Count {ExposeMesh_GetElementPolygonGroupCount(meshPtr)}");
            }

            // The control-point count sizes the result of by-control-point UV sets.
            var vertexCount = ExposeMesh_GetNumberOfControlPoints(meshPtr);

            var uvSetCount = ExposeMesh_GetUvSetCount(meshPtr);
            for (var uvIndex = 0; uvIndex < uvSetCount && !token.IsCancellationRequested; uvIndex++)
            {
                var curUVSet = ExposeMesh_GetGeometryElementUV(meshPtr, uvIndex);
                if (curUVSet != IntPtr.Zero)
                {
                    switch (processedUVs)
                    {
                        case 0:
                            meshComponent.uv = ProcessUvSet(options, meshComponent, meshPtr, curUVSet, vertexCount, triangleMappingInformation, token);
                            break;
                        case 1:
                            meshComponent.uv2 = ProcessUvSet(options, meshComponent, meshPtr, curUVSet, vertexCount, triangleMappingInformation, token);
                            break;
                        case 2:
                            meshComponent.uv3 = ProcessUvSet(options, meshComponent, meshPtr, curUVSet, vertexCount, triangleMappingInformation, token);
                            break;
                        case 3:
                            meshComponent.uv4 =  ProcessUvSet(options, meshComponent, meshPtr, curUVSet, vertexCount, triangleMappingInformation, token);
                            break;
                    }
                    processedUVs++;
                    // At most maxUVs (four) sets are kept, mapped to uv, uv2, uv3 and uv4 in the
                    // order they are met. Null elements do not use up a slot.
                    if (processedUVs == maxUVs)
                    {
                        break;
                    }
                }
            }

            token.ThrowIfCancellationRequested();
        }
		
        /// <summary>
        /// Reads one UV set according to its mapping mode. By-control-point sets give one UV per
        /// vertex and by-polygon-vertex sets give three per triangle. Other modes, and sets with an
        /// empty UV array, give null.
        /// </summary>
        private static Vector2[] ProcessUvSet(FbxImporterInternalOptions options, MeshComponent meshComponent, IntPtr meshPtr, IntPtr gElement, int vertexCount, int[] triangleMappingInformation, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var currentElementReferenceMode = (FbxLayerElement_EReferenceMode)ExposeGeometryElementUV_GetReferenceMode(gElement);
            var mappingMode = (FbxLayerElement_EMappingMode) ExposeFbxLayerElementUV_GetMappingMode(gElement);
            
            // An empty UV array yields null for that channel instead of an empty array.
            if (ExposeFbxLayerElementUV_GetDirectArrayLength(gElement) == 0) 
                return null;

            switch (mappingMode)
            {
                case FbxLayerElement_EMappingMode.eByControlPoint:
                    return ProcessUvsByControlPoint(options, meshPtr, gElement, currentElementReferenceMode, vertexCount, triangleMappingInformation, token);
                
                case FbxLayerElement_EMappingMode.eByPolygonVertex:
                    return ProcessUvsByPolygonVertex(options, meshPtr, gElement, currentElementReferenceMode, meshComponent, triangleMappingInformation.Length, token);
                
                default: if (options.userOptions.Verbose) { s_logger.Information("mapping mode makes no sense for uvs"); } return null;
            }
        }

        /// <summary>
        /// Visits every corner of every polygon and writes the UV at that corner's control point
        /// index. The result has one entry per control point, and vertices no polygon touches stay
        /// (0, 0).
        /// </summary>
        private static Vector2[] ProcessUvsByControlPoint(FbxImporterInternalOptions options, IntPtr meshPtr, IntPtr gElementUv, FbxLayerElement_EReferenceMode refferenceMode, int vertexCount, int[] triangleMappingInformation, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            Vector2[] toReturn = new Vector2[vertexCount];

            var noPolygons = ExposeMesh_GetNumberOfPolygons(meshPtr);
            for (int i = 0; i < noPolygons && !token.IsCancellationRequested; i++)
            {
                var polygonSize = ExposeMesh_GetPolygonSize(meshPtr, i);
                for (int j = 0; j < polygonSize && !token.IsCancellationRequested; j++)
                {
                    Vector2 uvValue = Vector2.Zero;
					
                    int pvIndex = ExposeMesh_GetPolygonVertex(meshPtr, i, j);

                    switch (refferenceMode)
                    {
                        case FbxLayerElement_EReferenceMode.eDirect:
                            uvValue = ExtractUvValue(gElementUv, pvIndex);
                            break;
                        // In index-to-direct mode the control point index is first looked up in
                        // the element's index array, and the UV is read at the resulting position.
                        case FbxLayerElement_EReferenceMode.eIndexToDirect: {
                            int id = ExposeFbxLayerElementUV_GetIndexArrayAt(gElementUv, pvIndex);
                            uvValue = ExtractUvValue(gElementUv, id);
                            break;
                        }
                    }
                    // Control-point UVs are written at the vertex index, so a vertex shared by
                    // several polygons gets the value from its last visit.
                    toReturn[pvIndex] = uvValue;
                }			
            }
            token.ThrowIfCancellationRequested();
            return toReturn;
        }

        /// <summary>
        /// Writes one UV per polygon corner in visit order, so pv runs from 0 to three times the
        /// polygon count.
        /// </summary>
        private static Vector2[] ProcessUvsByPolygonVertex(FbxImporterInternalOptions options, IntPtr meshPtr, IntPtr gElementUv, FbxLayerElement_EReferenceMode refferenceMode, MeshComponent meshComponent, int vertexCount, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var noPolygons = ExposeMesh_GetNumberOfPolygons(meshPtr);
            // Output holds three UVs per polygon, relying on triangulation. In direct mode the
            // running counter pv is the element index; in index-to-direct mode the SDK's texture
            // UV index is used.
            Vector2[] toReturn = new Vector2[noPolygons*3];
            int pv = 0;
            for (int i = 0; i < noPolygons && !token.IsCancellationRequested; ++i)
            {
                var polygonSize = ExposeMesh_GetPolygonSize(meshPtr, i);
                for (int j = 0; j < polygonSize && !token.IsCancellationRequested; j++)
                {
                    Vector2 uvValue = Vector2.Zero;
                    int vertIdx = ExposeMesh_GetTextureUVIndex(meshPtr, i, j);

                    switch (refferenceMode)
                    {
                        case FbxLayerElement_EReferenceMode.eDirect:
                            uvValue = ExtractUvValue(gElementUv, pv);
                            break;
                        case FbxLayerElement_EReferenceMode.eIndexToDirect:
                            uvValue = ExtractUvValue(gElementUv, vertIdx);
                            break;
                    }
                    
                    toReturn[pv] = uvValue;
                    ++pv;
                }			
            }
            token.ThrowIfCancellationRequested();
            return toReturn;
        }
		
        /// <summary>
        /// Reads one UV pair from the element's direct array into a two-float buffer.
        /// </summary>
        private static Vector2 ExtractUvValue(IntPtr uvElement, int index)
        {
            float[] uvValue = new float[2];
            ExposeGeometryElementUV_GetDirectArrayAt(uvElement, index, uvValue);
            // NaN UVs are replaced by (0,0) and logged instead of failing the import.
            if (float.IsNaN(uvValue[0]) || float.IsNaN(uvValue[1]))
            {
                s_logger.Error($"invalid uv detected at {index}");
                uvValue[0] = 0;
                uvValue[1] = 0;
            }
            return new Vector2(uvValue[0], uvValue[1]);
        }
        
        /// <summary>
        /// Builds the mesh's bind-pose snapshot from the first skin. A mesh without clusters
        /// returns null. When the SDK holds a valid bind pose for this mesh, every node in that
        /// pose is copied with its matrix. Otherwise a fallback is built from the cluster matrices.
        /// </summary>
        private static NodeMatrixPose ImportMeshBindPose(FbxImporterInternalOptions options, IntPtr nodePtr, IntPtr meshPtr, MeshComponent meshComponent, CancellationToken token)
        {
            var skinIndex = 0;
            var clusterCount = ExposeMesh_GetNumberOfClusters(meshPtr, skinIndex);
            if (clusterCount == 0)
                return null;
			
            var scenePtr = options.scenePtr;
			ulong nodeId = ExposeNode_GetUniqueID( nodePtr );
			int bindPoseIndex = ExposeScene_FindBindPoseForMesh ( scenePtr, nodeId, 0 );
			// A negative pose index means no pose was found for this mesh, so hasBindPose is false
			// and the fallback path runs.
			bool hasBindPose = bindPoseIndex >= 0 && ExposeScene_IsPoseBindPose( scenePtr, bindPoseIndex );
			// This needs meshComponent.rootBone and its parent to be set. ImportMeshSkin assigns
			// rootBone before it calls this method.
			ulong rootBoneId = options.nodeIdToEntityMap.First(x => x.Value == meshComponent.rootBone.parent.entity).Key;
			bool hasValidBindPose = hasBindPose && ExposeScene_IsPoseValidBindPose ( scenePtr, bindPoseIndex, rootBoneId );
			if (hasValidBindPose) {
                var noNodesInPose = ExposeScene_GetNumberOfNodesInPose ( scenePtr, bindPoseIndex );
				var matrixBuffer = new double[16];
                var nodeIdxToWorldMatrixTransform = new Matrix4x4();
				var nodePosePair = new NodeMatrixPose(meshComponent.entity.name, noNodesInPose);
				// Each pose entry's node is looked up by the ID the native copy returns. A pose
				// node that is not in the map throws KeyNotFoundException.
				for (int n = 0; n < noNodesInPose; n++)
				{
					ulong mId = ExposeScene_CopyMatrixOfPoseNode ( scenePtr, bindPoseIndex, n, matrixBuffer );
					Matrix4x4Extensions.Unflatten(ref nodeIdxToWorldMatrixTransform, matrixBuffer);
                    var nodeReference = options.nodeIdToEntityMap[mId];
                    nodePosePair.SetNode(n, nodeReference, nodeIdxToWorldMatrixTransform);
				}
                return nodePosePair;			
			}
			else
			{
				if (hasBindPose) {
                    // An invalid pose is reported as a warning with the SDK's status message, and
                    // the import continues with the cluster-based fallback below.
                    s_logger.Warning($"A bind pose was found for {meshComponent.entity.name}, but it is not considered valid by the FBX SDK. Will try to automatically recover.");
					var poseStatus = ExposeScene_GetIsPoseValidBindPoseStatus ( scenePtr, bindPoseIndex, rootBoneId );
                    var messageSize = ExposeStatus_GetMessageSize( poseStatus );	
					if ( messageSize > 0)
					{
						var errorBuffer = new StringBuilder(messageSize);
						ExposeStatus_GetMessage(poseStatus, errorBuffer, messageSize );
                        s_logger.Warning(errorBuffer.ToString());
					}
				}
				
				// The fallback pose has one slot per cluster plus a last slot for the mesh entity.
				// That slot takes the cluster-0 mesh transform as the mesh's own bind matrix.
				var toReturn = new NodeMatrixPose(meshComponent.entity.name, clusterCount + 1);
				
				var nodeBuffer = new double[16];
                var nodeIdxToWorldMatrixTransform = new Matrix4x4();
				// Each cluster's link node and link matrix fill the slot with the cluster's index.
				for (int nodeIndex = 0; nodeIndex < clusterCount; nodeIndex++)
                {
					var clusterNodeId = ExposeNode_GetUniqueID( ExposeMesh_GetClusterLink(meshPtr, skinIndex, nodeIndex) );
					ExposeMesh_GetClusterTransformLinkMatrix(meshPtr, skinIndex, nodeIndex, nodeBuffer);
                    Matrix4x4Extensions.CreateMatrixFromBuffer(ref nodeIdxToWorldMatrixTransform, nodeBuffer);

                    var node = options.nodeIdToEntityMap[clusterNodeId];
                    toReturn.SetNode(nodeIndex, node, nodeIdxToWorldMatrixTransform);
                }

                ExposeMesh_GetClusterTransformMatrix(meshPtr, skinIndex, 0, nodeBuffer);
                Matrix4x4Extensions.CreateMatrixFromBuffer(ref nodeIdxToWorldMatrixTransform, nodeBuffer);
                toReturn.SetNode(clusterCount, meshComponent.entity, nodeIdxToWorldMatrixTransform);

				return toReturn;
			}
        }

        /// <summary>
        /// Imports skin data from the first skin deformer only. For each cluster that is not
        /// additive, it records the linked bone's transform, the link mode, the bind matrix and the
        /// control-point weights. It then sets the root bone, the bind poses, the bind-pose
        /// snapshot and one weight list per vertex, with indices into meshComponent.bones.
        /// </summary>
        private static void ImportMeshSkin(FbxImporterInternalOptions options, IntPtr nodePtr, IntPtr meshPtr, MeshComponent meshComponent, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var skinCounts = ExposeMesh_GetNumberOfSkinDerformers(meshPtr);
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"- - noSkins={skinCounts}");
            }

            if (skinCounts == 0)
            {
                return;
            }

            if (skinCounts > 1)
            {
                s_logger.Warning($"{meshComponent.entity.name} contains {skinCounts} skins, only the first will be imported.");
            }
			
            var skinIndex = 0;

			var linkEntityTransforms = new List<TransformComponent>();
            // Maps each control point to its (bone entity, weight) pairs. A vertex touched by
            // several clusters collects one pair per cluster.
            var controlPointVertexSkinMap = new Dictionary<int, List<Tuple<Entity, float>>>();
            var bindPoses = new List<Matrix4x4>();
            var linkModes = new List<int>();

			var clusterCount = ExposeMesh_GetNumberOfClusters ( meshPtr, skinIndex );
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"- - [{skinIndex}] noClusters={clusterCount}");
            }
			
            for (var clusterIndex = 0; clusterIndex < clusterCount && !token.IsCancellationRequested; clusterIndex++)
			{
				// A cluster with zero weights still adds its bone and bind pose, so it counts in
				// meshComponent.bones.
				var controlPointWeightCount = ExposeMesh_GetNumberOfWeights ( meshPtr, skinIndex, clusterIndex );
                if (options.userOptions.Verbose)
                {
                    s_logger.Information($"- - [{skinIndex}][{clusterIndex}] noWeights={controlPointWeightCount}");
                }
				
                FbxCluster_ELinkMode curLinkMode = (FbxCluster_ELinkMode)ExposeMesh_GetClusterLinkMode(meshPtr, skinIndex, clusterIndex);
                if (curLinkMode == FbxCluster_ELinkMode.eAdditive)
                {
                    if (options.userOptions.Verbose)
                    {
                        s_logger.Error("Unsupported FbxCluster LinkMode. Skipping cluster.");
                    }
                    continue;
                }

                // Additive clusters are skipped before a bone or bind pose is added, so bones,
                // bindPoses and linkModes stay aligned by index.
                linkModes.Add((int) curLinkMode);

                var linkNodeId = ExposeNode_GetUniqueID( ExposeMesh_GetClusterLink(meshPtr, skinIndex, clusterIndex) );
                var linkNode = options.nodeIdToEntityMap[linkNodeId];
                linkEntityTransforms.Add(linkNode.transform);
				if (controlPointWeightCount > 0)
				{
					var indices = new int[controlPointWeightCount];
					var weights = new double[controlPointWeightCount];
					// indices and weights are parallel arrays, with entry i giving a control point
					// and its weight for this cluster.
					ExposeMesh_CopyClusterWeights(meshPtr, skinIndex, clusterIndex, indices, weights);

					for (var i = 0; i < controlPointWeightCount && !token.IsCancellationRequested; i++)
                    {
                        var controlPointIndex = indices[i];
                        if (controlPointVertexSkinMap.TryGetValue(controlPointIndex, out var list))
                        {
                            list.Add(new Tuple<Entity, float>(linkNode,(float)weights[i]));
                        }
                        else
                        {
                            controlPointVertexSkinMap.Add(controlPointIndex, new List<Tuple<Entity, float>>{new Tuple<Entity, float>(linkNode,(float)weights[i])});
                        }
					}
                }

                token.ThrowIfCancellationRequested();
                // Each kept cluster adds one bind pose, in the same order as the bones, so
                // bindPoses[i] belongs to bones[i].
                bindPoses.Add(GetSkinBindPose(options, meshPtr, skinIndex, clusterIndex, token));

            }
            token.ThrowIfCancellationRequested();
			
            meshComponent.bones = linkEntityTransforms.ToArray();
            // The root bone is the kept bone nearest the top of the hierarchy, or null when every
            // cluster was skipped.
            meshComponent.rootBone = GetRootBoneOfSkinBones(meshComponent.bones, token);

            meshComponent.bindPoses = bindPoses.ToArray();
            // The snapshot lookup depends on rootBone, so this call has to stay after
            // GetRootBoneOfSkinBones.
            var bindPoseSnapshot = ImportMeshBindPose(options, nodePtr, meshPtr, meshComponent, token);
            meshComponent.BindPoseSnapshot = bindPoseSnapshot;
			
            // Vertices that no cluster references keep a default BoneWeight1 entry.
            var boneWeights = new BoneWeight1[meshComponent.vertices.Length];
            for (int i = 0; i < meshComponent.vertices.Length && !token.IsCancellationRequested; ++i)
            {
                if (controlPointVertexSkinMap.TryGetValue(i, out var valuePairs))
                {
                    // Example: with bones [A, B], a vertex with pairs (A, 0.2) and (B, 0.8) is
                    // sorted to B first and gets indices [1, 0] and weights [0.8, 0.2].
                    valuePairs.Sort((x, y) =>
                    {
                        if (x.Item2 < y.Item2)
                            return 1;//reverse
                        if (x.Item2 > y.Item2)
                            return -1;//reverse
                        return 0;
                    });
                    // Weights are sorted in descending order first, so index 0 is the strongest
                    // influence. Each entry is turned into a position in meshComponent.bones by
                    // finding the bone's transform.
                    boneWeights[i].indices = valuePairs.ConvertAll(x => linkEntityTransforms.IndexOf(x.Item1.transform)).ToArray();
                    boneWeights[i].weights = valuePairs.ConvertAll(x => x.Item2).ToArray();
                }
            }
			
            token.ThrowIfCancellationRequested();

            meshComponent.boneWeights1 = boneWeights;
        }

        /// <summary>
        /// Reads the cluster's link matrix and mesh matrix and combines them into one bind matrix.
        /// Example with identity rotation, unit scale and a factor of 0.01: a link translation of
        /// (100, 0, 0) becomes (1, 0, 0), and with an identity mesh matrix the result translates by
        /// (-1, 0, 0).
        /// </summary>
        internal static Matrix4x4 GetSkinBindPose(FbxImporterInternalOptions options, IntPtr meshPtr, int skinIdx, int clusterIdx, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            double[] transformLink = new double[16];

            ExposeMesh_GetClusterTransformLinkMatrix(meshPtr, skinIdx, clusterIdx, transformLink);
            Matrix4x4 transformLinkMatrix = new Matrix4x4();
            Matrix4x4Extensions.CreateMatrixFromBuffer(ref transformLinkMatrix, transformLink);

            double[] transformMeshLink = new double[16];
            ExposeMesh_GetClusterTransformMatrix(meshPtr, skinIdx, clusterIdx, transformMeshLink);
            Matrix4x4 transformMeshLinkMatrix = new Matrix4x4();
            Matrix4x4Extensions.CreateMatrixFromBuffer(ref transformMeshLinkMatrix, transformMeshLink);
            // The decompose results are not checked; whatever parts come out are recomposed with
            // the translation scaled.
            Matrix4x4.Decompose(transformMeshLinkMatrix, out var meshScale, out var meshRotation, out var meshPosition);
            Matrix4x4 meshTransform = NumericsExtension.ComposeMatrix(meshPosition * options.unitsScaleFactor, meshRotation, meshScale);

            Matrix4x4.Decompose(transformLinkMatrix, out var linkScale, out var linkRotation, out var linkPosition);

            // The result is the inverse of the bone's bind matrix times the mesh's bind matrix. It
            // maps mesh space into bone space. Both translations are unit-scaled before composing
            // so they match the scaled vertices.
            return  
                Entities.Helper.MatrixExtensions.Inverse(
                    NumericsExtension.ComposeMatrix(linkPosition * options.unitsScaleFactor, linkRotation, linkScale)) * 
                meshTransform;
        }

        /// <summary>
        /// Accepts a found texture path only if its file name differs from the FBX file's own name
        /// and its leading bytes match a known image header. An unreadable file is rejected.
        /// </summary>
        private static bool ValidateTextureFilePath(FbxImporterInternalOptions options, string filePath)
        {
            string fbxTexFileName = Path.GetFileName(options.userOptions.Filename);
            string mapTexFileName = Path.GetFileName(filePath);
            if (fbxTexFileName == mapTexFileName)
            {
                return false;
            }
		
            var fileTypeIterator = new TextureFileHeaderEnumerable();
            // Only as many bytes as the longest known header are read; a null result means the
            // file could not be read.
            var data = Entities.Abstractions.Helper.IO.IOHelper.ReadFileBytes(filePath, fileTypeIterator.maximumHeaderLength);
            if (data == null)
            {
                return false;
            }
		
            return ValidateMaterialTexturePathIsATexture(data, fileTypeIterator);
        }

        /// <summary>
        /// Compares the start of the file with each known header in turn. It returns true on the
        /// first header whose bytes all match and false when none does.
        /// </summary>
        private static bool ValidateMaterialTexturePathIsATexture(byte[] data, TextureFileHeaderEnumerable fileTypeIterator)
        {
            var foundMatch = true;
            foreach (var fileHeader in fileTypeIterator)
            {
                var dataIndex = 0;
                // The match is reset for each header, and returns true on the first header whose
                // bytes all match the start of the file.
                foundMatch = true;
                foreach (var headerByte in fileHeader)
                {
                    if (data[dataIndex] != headerByte)
                    {
                        foundMatch = false;
                        break;
                    }

                    dataIndex++;
                }

                if (foundMatch)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sets every entry to 1 in place and returns the same array, so the caller's reference and
        /// the result are one object.
        /// </summary>
        private static float[] ResetValuesToOne(float[] floatValues)
        {
            for (int i = 0; i < floatValues.Length; i++)
            {
                floatValues[i] = 1;
            }
            return floatValues;
        }

        /// <summary>
        /// Bakes the node's geometric offset into the mesh and turns every blend shape into
        /// offsets. Verbose mode first logs any non-default geometric and pivot values. Then, when
        /// the option is on and an offset exists, vertices and normals are transformed. Finally
        /// every shape point and normal is transformed and absolute shapes are converted to
        /// offsets.
        /// </summary>
        private static void ApplyGeometricTransformationForMeshIfUserSelected(FbxImporterInternalOptions options, IntPtr nodePtr, MeshComponent meshComponent, CancellationToken token)
        {
            if (options.userOptions.Verbose)
            {
                // The size 1 + 2*4 comes to 9, the same layout as the buffer below.
                double[] buffer = new double[1 + 2 * 4];

                ExposeNode_CopyGeometricTransformationToBuffer(nodePtr, buffer, FbxNode_EPivotSet.eSourcePivot);

                if (buffer[0] != 0 || buffer[1] != 0 || buffer[2] != 0 ||
                    buffer[3] != 0 || buffer[4] != 0 || buffer[5] != 0 ||
                    buffer[6] != 1 || buffer[7] != 1 || buffer[8] != 1)
                {
                    s_logger.Information($"\t#Sour.Geo=pos({buffer[0]},{buffer[1]},{buffer[2]}), rot({buffer[3]},{buffer[4]},{buffer[5]}), scale=({buffer[6]},{buffer[7]},{buffer[8]})");
                }

                ExposeNode_CopyGeometricTransformationToBuffer(nodePtr, buffer, FbxNode_EPivotSet.eDestinationPivot);
                if (buffer[0] != 0 || buffer[1] != 0 || buffer[2] != 0 ||
                    buffer[3] != 0 || buffer[4] != 0 || buffer[5] != 0 ||
                    buffer[6] != 1 || buffer[7] != 1 || buffer[8] != 1)
                {
                    s_logger.Information($"\t#Dest.Geo=pos({buffer[0]},{buffer[1]},{buffer[2]}), rot({buffer[3]},{buffer[4]},{buffer[5]}), scale=({buffer[6]},{buffer[7]},{buffer[8]})");
                }

                ExposeNode_CopyPivotTransformationToBuffer(nodePtr, buffer, FbxNode_EPivotSet.eSourcePivot);
                if (buffer[0] != 0 || buffer[1] != 0 || buffer[2] != 0 ||
                    buffer[3] != 0 || buffer[4] != 0 || buffer[5] != 0 ||
                    buffer[6] != 1 || buffer[7] != 1 || buffer[8] != 1)
                {
                    s_logger.Information($"\t#Sour.Piv=({buffer[0]},{buffer[1]},{buffer[2]}) ({buffer[3]},{buffer[4]},{buffer[5]}) ({buffer[6]},{buffer[7]},{buffer[8]})");
                }

                ExposeNode_CopyPivotTransformationToBuffer(nodePtr, buffer, FbxNode_EPivotSet.eDestinationPivot);
                if (buffer[0] != 0 || buffer[1] != 0 || buffer[2] != 0 ||
                    buffer[3] != 0 || buffer[4] != 0 || buffer[5] != 0 ||
                    buffer[6] != 1 || buffer[7] != 1 || buffer[8] != 1)
                {
                    s_logger.Information($"\t#Dest.Piv=({buffer[0]},{buffer[1]},{buffer[2]}) ({buffer[3]},{buffer[4]},{buffer[5]}) ({buffer[6]},{buffer[7]},{buffer[8]})");
                }
            }

            var geometricTransformation = Matrix4x4.Identity;
            // The geometric offset only applies to this mesh's vertex data, not to the node's
            // transform. It is baked into vertices and normals here, and geometricTransformation
            // stays identity when the option is off.
            if (options.userOptions.UseGeometricTransformation)
            {
                double[] buffer = new double[9];
                ExposeNode_CopyGeometricTransformationToBuffer(nodePtr, buffer, FbxNode_EPivotSet.eSourcePivot);
                // A buffer of nine doubles holds position, rotation in degrees and scale; all
                // zeros with unit scale means no offset, so the vertex pass is skipped.
                if (buffer[0] != 0 || buffer[1] != 0 || buffer[2] != 0 ||
                    buffer[3] != 0 || buffer[4] != 0 || buffer[5] != 0 ||
                    buffer[6] != 1 || buffer[7] != 1 || buffer[8] != 1)
                {
                    // The rotation order comes from ProxyGetRotationOrder, so after space
                    // conversion the offset rotation is always treated as XYZ.
                    FbxEuler_EOrder rotationOrder = ProxyGetRotationOrder(options, nodePtr, FbxNode_EPivotSet.eSourcePivot);
                    Vector3 position = ReadFloatVectorFromBuffer(buffer, 0) * options.unitsScaleFactor;
                    // The three rotation values are degrees. GetQuaternionFromRotationOrder
                    // converts them with the chosen order.
                    Quaternion rotation = GetQuaternionFromRotationOrder(rotationOrder, ReadFloatVectorFromBuffer(buffer, 3));
                    // The offset's scale is used as stored, without unitsScaleFactor, because it
                    // is a ratio.
                    Vector3 scale = ReadFloatVectorFromBuffer(buffer, 6);
                    geometricTransformation = NumericsExtension.ComposeMatrix(position, rotation, scale);
                    
                    for (int i = 0; i < meshComponent.vertices.Length && !token.IsCancellationRequested; i++)
                    {
                        meshComponent.vertices[i] = NumericsExtension.MultiplyPoint(geometricTransformation, meshComponent.vertices[i]);                        
                    }

                    for (int i = 0; i < meshComponent.normals.Length && !token.IsCancellationRequested; i++)
                    {
                        meshComponent.normals[i] = NumericsExtension.MultiplyPointVector(geometricTransformation, meshComponent.normals[i]);
                    }
					
                    token.ThrowIfCancellationRequested();
                }
            }
            
            //We need to apply any geometric transformation when setting up the blendshapes
            foreach (Blendshape blendShape in meshComponent.blendshapes)
            {
                token.ThrowIfCancellationRequested();
                
                int nChannels = blendShape.numberOfChannels;
                for (int iChannel = 0; iChannel < nChannels; ++iChannel)
                {
                    BlendshapeChannel channel = blendShape.GetChannel(iChannel);
                    
                    token.ThrowIfCancellationRequested();
                    
                    // Channels with no shapes, or whose first shape is null, are skipped and keep
                    // their data unchanged.
                    if (channel.numberOfShapes == 0 || channel.Shapes[0] == null)
                    { 
                        continue;
                    }
					
                    foreach (BlendshapeShape shape in channel.Shapes)
                    {
                        token.ThrowIfCancellationRequested();
                        if (shape.vertices == null)
                        {
                            continue;
                        }
                        // The loop covers only the packed diff slots, so it is as long as the
                        // number of differing points, not the mesh's vertex count.
                        for (int i = 0; i < shape.numberOfDiffPoints && !token.IsCancellationRequested; i++)
                        {
                            // Shape vertices are packed: diff slot i refers to mesh vertex
                            // GetDiffIndexToVertexIndex(i), not to vertex i.
                            int vertIndex = shape.GetDiffIndexToVertexIndex(i);
                            if (shape.isAbsolute)
                            {
                                // Subtracting meshComponent.vertices needs the mesh vertices
                                // already transformed; the vertex loop above runs first for this
                                // reason.
                                shape.vertices[i] = NumericsExtension.MultiplyPoint(geometricTransformation, shape.vertices[i]) - meshComponent.vertices[vertIndex];
                            }
                            else
                            {
                                shape.vertices[i] = NumericsExtension.MultiplyPoint(geometricTransformation, shape.vertices[i]);
                            }
                        }

                        for (int i = 0; i < shape.numberOfDiffNormals && !token.IsCancellationRequested; i++)
                        {
                            // Normal diff slots are also packed; GetDiffIndexToNormalIndex gives
                            // the mesh normal that slot i belongs to.
                            int normalIndex = shape.GetDiffIndexToNormalIndex(i);
                            if (shape.isAbsolute)
                            {
                                shape.normals[i] = NumericsExtension.MultiplyPointVector(geometricTransformation, shape.normals[i]) - meshComponent.normals[normalIndex];
                            }
                            else
                            {
                                shape.normals[i] = NumericsExtension.MultiplyPointVector(geometricTransformation, shape.normals[i]);
                            }
                        }
                        
                        token.ThrowIfCancellationRequested();

                        // From here on every shape holds offsets, so transforming it again only
                        // moves the offset and never subtracts the mesh vertex a second time.
                        shape.SetAbsolute(false);
                    }
                }
            }
        }

        /// <summary>
        /// Picks the bone closest to the top of the hierarchy. Example: bones at levels 3, 2 and 2
        /// give the second bone. An empty array gives null.
        /// </summary>
        private static TransformComponent GetRootBoneOfSkinBones(TransformComponent[] bones, CancellationToken token)
        {
            if (bones.Length == 0)
            {
                return null;
            }

            var rootBone = bones[0];
            // The bone with the fewest ancestors becomes the root. On a tie, the earliest bone in
            // cluster order wins.
            var rootLevel = HierarchyLevel(rootBone);
            for (var i = 1; i < bones.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                var level = HierarchyLevel(bones[i]);
                if (level < rootLevel)
                {
                    rootBone = bones[i];
                    rootLevel = level;
                }
            }

            return rootBone;
        }

        /// <summary>
        /// Counts ancestors by following parent links. A root gives 0, and its child gives 1.
        /// </summary>
        private static int HierarchyLevel(TransformComponent transform)
        {
            // Starting at -1 gives a transform with no parent level 0.
            var level = -1;
            while (transform != null)
            {
                level++;
                transform = transform.parent;
            }

            return level;
        }

        /// <summary>
        /// Reads three consecutive doubles starting at startIndex and narrows them to float.
        /// Callers pass i*4 for buffers that hold four values per entry.
        /// </summary>
        private static Vector3 ReadFloatVectorFromBuffer(double[] buffer, int startIndex)
        {
            return new Vector3((float)buffer[startIndex], (float)buffer[startIndex + 1], (float)buffer[startIndex + 2]);
        }

        /// <summary>
        /// Same as the unscaled overload, but each component is multiplied by scale after
        /// narrowing. For example, 150.0 with a scale of 0.01 gives 1.5.
        /// </summary>
        private static Vector3 ReadFloatVectorFromBuffer(double[] buffer, int startIndex, float scale)
        {
            return new Vector3(scale * (float)buffer[startIndex], scale * (float)buffer[startIndex + 1], scale * (float)buffer[startIndex + 2]);
        }

        /// <summary>
        /// Float variant for buffers the native side fills with floats.
        /// </summary>
        private static Vector3 ReadFloatVectorFromBuffer(float[] buffer, int startIndex)
        {
            return new Vector3(buffer[startIndex], buffer[startIndex + 1], buffer[startIndex + 2]);
        }

        private static FbxEuler_EOrder ProxyGetRotationOrder(FbxImporterInternalOptions options, IntPtr nodePtr, FbxNode_EPivotSet pPivotSet = FbxNode_EPivotSet.eSourcePivot)
        {
            // After space conversion, or when the rotation properties are inactive, the node's
            // stored order is ignored and XYZ is used.
            if (!options.userOptions.ConvertSpace && ExposeNode_GetIsRotationPropertyActive(nodePtr))
            {
                return (FbxEuler_EOrder) ExposeNode_GetRotationOrder( nodePtr, pPivotSet);
            }
            return FbxEuler_EOrder.eOrderXYZ;
        }

        /// <summary>
        /// Builds the node's rotation from Euler angles in its rotation order. When the node's
        /// rotation properties are active, the pre- and post-rotation read from the source pivot
        /// set are added. The buffer holds six doubles: pre-rotation XYZ, then post-rotation XYZ,
        /// in degrees.
        /// </summary>
        private static Quaternion GetRotationWithPrePostRotationIfActive(FbxImporterInternalOptions options, IntPtr nodePtr, Vector3 eulerRotation)
        {
            Quaternion rot = GetQuaternionFromRotationOrder(ProxyGetRotationOrder(options, nodePtr), eulerRotation);
            if (ExposeNode_GetIsRotationPropertyActive(nodePtr))
            {
                double[] buffer = new double[6];
                ExposeNode_CopyPrePostRotationToBuffer( nodePtr, buffer, FbxNode_EPivotSet.eSourcePivot );
                Vector3 prerotationAngles = ReadFloatVectorFromBuffer( buffer, 0 );
                Vector3 postrotationAngles = ReadFloatVectorFromBuffer( buffer, 3 );
                Quaternion prerotation = GetQuaternionFromRotationOrder(FbxEuler_EOrder.eOrderXYZ, prerotationAngles);
                Quaternion postrotation = GetQuaternionFromRotationOrder(FbxEuler_EOrder.eOrderXYZ, postrotationAngles);
                // Pre-rotation goes on the left and post-rotation on the right of the animated
                // rotation; both are always treated as XYZ.
                return prerotation * rot * postrotation;
            }
            return rot;
        }

        /// <summary>
        /// Maps each supported rotation order to the axis sequence GetQuaternionFromAxis expects.
        /// For eOrderZXY the Z rotation is applied first, then X, then Y. Each axis still takes its
        /// own angle from euler.X, euler.Y or euler.Z.
        /// </summary>
        private static Quaternion GetQuaternionFromRotationOrder(FbxEuler_EOrder rotationOrder, Vector3 euler)
        {
            switch (rotationOrder)
            {
                case FbxEuler_EOrder.eOrderXYZ:
                    return GetQuaternionFromAxis(Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, euler);
                case FbxEuler_EOrder.eOrderXZY:
                    return GetQuaternionFromAxis(Vector3.UnitX, Vector3.UnitZ, Vector3.UnitY, euler);
                case FbxEuler_EOrder.eOrderYZX:
                    return GetQuaternionFromAxis(Vector3.UnitY, Vector3.UnitZ, Vector3.UnitX, euler);
                case FbxEuler_EOrder.eOrderYXZ:
                    return GetQuaternionFromAxis(Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ, euler);
                case FbxEuler_EOrder.eOrderZXY:
                    return GetQuaternionFromAxis(Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY, euler);
                case FbxEuler_EOrder.eOrderZYX:
                    return GetQuaternionFromAxis(Vector3.UnitZ, Vector3.UnitY, Vector3.UnitX, euler);
                case FbxEuler_EOrder.eOrderSphericXYZ:
                // Spheric XYZ and unknown orders log an error and yield identity, which silently
                // drops the rotation.
                default:
                    s_logger.Error($"Unsuported rotation order: {rotationOrder}");                        
                    return Quaternion.Identity;
            }
        }

        private static Quaternion GetQuaternionFromAxis(Vector3 axis1, Vector3 axis2, Vector3 axis3, Vector3 euler)
        {
            // Mathf.Deg2Rad is pi/180, so 90 degrees becomes about 1.5708 radians. The rotations are
            // multiplied in the order axis3 * axis2 * axis1, so axis1 is the first rotation
            // applied to a vector.
            return Quaternion.CreateFromAxisAngle(axis3, euler.Z * Mathf.Deg2Rad) *
                   Quaternion.CreateFromAxisAngle(axis2, euler.Y * Mathf.Deg2Rad) *
                   Quaternion.CreateFromAxisAngle(axis1, euler.X * Mathf.Deg2Rad);
        }
        
        /// <summary>
        /// Imports the node's materials. The per-polygon material indices come from the mesh's
        /// first material element. Then one MaterialComponent per material slot is added to the
        /// mesh's entity, in slot order. A node without materials returns before the index map is
        /// built.
        /// </summary>
        private static void ImportMaterials(FbxImporterInternalOptions options, IntPtr meshPtr, IntPtr nodePtr, MeshComponent meshComponent, int[] triangleMappingInformation,
            CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var materialCount = ExposeNode_GetMaterialCount(nodePtr);
            if (options.userOptions.Verbose)
            {
                s_logger.Information($"Material Count: {materialCount}!");
            }
            if (materialCount == 0)
            {
                return;
            }

            //associate mesh with material by polygon index
            var materialIndicesMap = AssociateMaterialToMesh(meshPtr, nodePtr, token);
            // Only the first material index set is used, giving one material index per polygon.
            if (materialIndicesMap != null && materialIndicesMap.Count > 0)
            {
                // Only set when a set exists. Otherwise materialIndices keeps its previous value
                // while material components are still added.
                meshComponent.materialIndices = materialIndicesMap[0];
            }
			
            for (var matIndex = 0; matIndex < materialCount && !token.IsCancellationRequested; matIndex++)
            {
                var materialPtr = ExposeNode_GetMaterialAt(nodePtr, matIndex);

                MaterialComponent materialComponent = ProcessMaterialAttributes(meshPtr, materialPtr, matIndex, token);
				
                materialComponent = ProcessMaterialTextures(options, materialComponent, materialPtr, token);
                // Components are added in slot order, which matches the slot numbers stored in
                // materialIndices.
                meshComponent.entity.AddComponent(materialComponent);
            }
            token.ThrowIfCancellationRequested();
        }

        /// <summary>
        /// Builds one colour per control point from the first layer whose colour mapping yields an
        /// index list. The colour table and index list come from HandleColors, and ArrangeColors
        /// spreads them over the control points. The final meshColors value is stored on the
        /// component, or null when no layer produced colours.
        /// </summary>
        private static void ImportVertexColors(FbxImporterInternalOptions options, IntPtr meshPtr, MeshComponent meshComponent,  List<int> triangleMappingInformation,
            CancellationToken token)
        {
            var noControlPoints = ExposeMesh_GetNumberOfControlPoints(meshPtr);
            var noPolygons = ExposeMesh_GetNumberOfPolygons(meshPtr);
            var layerCount = ExposeMesh_GetLayerCount(meshPtr);
            if (options.userOptions.Verbose)
            {
                s_logger.Information("NUMBER OF LAYERS: " + layerCount);
            }
            // Colours are only skipped when both counts are zero or less.
            if (noControlPoints <= 0 && noPolygons <= 0)
            {
                return;
            }
            Color[] meshColors = null;
            var colorIndexMap = new List<List<int>>();
            for (var i = 0; i < layerCount && !token.IsCancellationRequested; i++)
            {
                IntPtr currentLayer = ExposeMesh_GetLayerAt(meshPtr, i);
                var vertexColorCount = ExposeLayer_GetNumberOfVertexColors(currentLayer);

                if (vertexColorCount <= 0)
                {
                    meshColors = null;
                    continue;
                }

                // HandleColors returns the per-corner colour slot list and fills layerColors with
                // the layer's colour table.
                colorIndexMap.Add(HandleColors(currentLayer, vertexColorCount, noPolygons, meshPtr, triangleMappingInformation, out var layerColors, token));
                // colorIndexMap is indexed by layer number i but only grows for layers with
                // colours, so i matches its size only while no layer has been skipped.
                if (colorIndexMap[i] != null)
                {
                    meshColors = ArrangeColors(meshPtr, currentLayer, noPolygons, colorIndexMap[i],
                        layerColors, token);
                    break;
                }
            }
            token.ThrowIfCancellationRequested();
            meshComponent.colors = meshColors;
        }
		
        /// <summary>
        /// Only by-control-point and by-polygon-vertex mappings produce an array; every other mode
        /// gives null.
        /// </summary>
        private static Color[] ArrangeColors(IntPtr meshPtr, IntPtr currentLayer, int noOfPolygons, List<int> colorIndicesForLayer,
            Color[] meshColors, CancellationToken token)
        {
            FbxLayerElement_EReferenceMode referenceMode = (FbxLayerElement_EReferenceMode)ExposeLayer_GetColorRefferenceMode(currentLayer);
            FbxLayerElement_EMappingMode mappingMode = (FbxLayerElement_EMappingMode) ExposeLayer_GetColorMappingMode(currentLayer);

            switch (mappingMode)
            {
                case FbxLayerElement_EMappingMode.eNone:
                    return null;
                case FbxLayerElement_EMappingMode.eByControlPoint:
                    return ArrageColorsByControlPoint(meshPtr, currentLayer, referenceMode, noOfPolygons,
                        colorIndicesForLayer, meshColors, token);
                case FbxLayerElement_EMappingMode.eByPolygonVertex:
                    return ArrangeColorsByPolygonVertex(meshPtr, currentLayer, referenceMode, noOfPolygons,
                        colorIndicesForLayer, meshColors, token);
                case FbxLayerElement_EMappingMode.eByPolygon:
                    return null;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Visits every polygon corner and writes a colour into a per-control-point array. The
        /// colour slot comes from the index list at the running corner counter. The write position
        /// is the counter in direct mode and the corner's control point in index-to-direct mode.
        /// </summary>
        private static Color[] ArrangeColorsByPolygonVertex(IntPtr meshPtr, IntPtr currentLayer, FbxLayerElement_EReferenceMode referenceMode, int noOfPolygons,
            List<int> colorIndicesForLayer, Color[] meshColors, CancellationToken token)
        {
            var noControlPoints = ExposeMesh_GetNumberOfControlPoints(meshPtr);
            var pointVertexIndex = 0;
            Color[] colors = new Color[noControlPoints];
            for (int polygonIdx = 0; polygonIdx < noOfPolygons && !token.IsCancellationRequested; polygonIdx++)
            {
                var polygonSize = ExposeMesh_GetPolygonSize(meshPtr, polygonIdx);
                for (int controlPointIdxInPolygon = 0; controlPointIdxInPolygon < polygonSize; controlPointIdxInPolygon++)
                {
                    int transformationIfNeeded;
                    if (referenceMode == FbxLayerElement_EReferenceMode.eDirect)
                    {
                        transformationIfNeeded = pointVertexIndex;
                    }
                    else if (referenceMode == FbxLayerElement_EReferenceMode.eIndexToDirect)
                    {
                        transformationIfNeeded = ExposeMesh_GetPolygonVertex(meshPtr, polygonIdx, controlPointIdxInPolygon);
                    }
                    else
                    {
                        transformationIfNeeded = -1;
                        s_logger.Error("Error: FbxImporter:ArrangeColorsByPolygonVertex unhandled Refference mode");
                    }

                    // Each polygon vertex writes into a per-control-point array, so a shared
                    // vertex keeps the colour from its last visit.
                    colors[transformationIfNeeded] = meshColors[colorIndicesForLayer[pointVertexIndex]];
                    pointVertexIndex++;
                }
            }

            token.ThrowIfCancellationRequested();
            return colors;
        }

        /// <summary>
        /// Visits every polygon corner and stores, at that corner's control point, the colour named
        /// by the index list at the running corner counter.
        /// </summary>
        private static Color[] ArrageColorsByControlPoint(IntPtr meshPtr, IntPtr currentLayer, FbxLayerElement_EReferenceMode referenceMode, int noOfPolygons,
            List<int> colorIndicesForLayer, Color[] meshColors, CancellationToken token)
        {
            var noControlPoints = ExposeMesh_GetNumberOfControlPoints(meshPtr);
            var pointIndex = 0;
            Color[] colors = new Color[noControlPoints];
            for (int polygonIdx = 0; polygonIdx < noOfPolygons && !token.IsCancellationRequested; polygonIdx++)
            {
                var polygonSize = ExposeMesh_GetPolygonSize(meshPtr, polygonIdx);
                for (int controlPointIdxInPolygon = 0;
                    controlPointIdxInPolygon < polygonSize;
                    controlPointIdxInPolygon++)
                {
                    // the index of color at index pointIndex representing specific vertex
                    var vertexIndex = ExposeMesh_GetPolygonVertex(meshPtr, polygonIdx, controlPointIdxInPolygon);
                    colors[vertexIndex] = meshColors[colorIndicesForLayer[pointIndex]];
                    pointIndex++;
                }
            }

            token.ThrowIfCancellationRequested();
            return colors;
        }

        /// <summary>
        /// Reads the layer's whole colour table as RGBA floats into colorValues. It then builds the
        /// per-corner slot list for the two supported mappings and returns null for the others. An
        /// unknown mapping value throws ArgumentOutOfRangeException.
        /// </summary>
        private static List<int> HandleColors(IntPtr currentLayer, int vertexColorCount, int noOfPolygons, IntPtr meshPtr, List<int> triangleMappingInformation, out Color[] colorValues, CancellationToken token)
        {
            FbxLayerElement_EReferenceMode referenceMode = (FbxLayerElement_EReferenceMode)ExposeLayer_GetColorRefferenceMode(currentLayer);
            FbxLayerElement_EMappingMode mappingMode = (FbxLayerElement_EMappingMode) ExposeLayer_GetColorMappingMode(currentLayer);
            colorValues = new Color[vertexColorCount];

            for (var colorIndex = 0; colorIndex < vertexColorCount && !token.IsCancellationRequested; colorIndex++)
            {
                float[] colorValue = new float[4];
                ExposeLayer_GetVertexColor(currentLayer, colorIndex, colorValue);
                
                Color color = new Color(colorValue[0], colorValue[1], colorValue[2], colorValue[3]);
                colorValues[colorIndex] = color;
            }

            token.ThrowIfCancellationRequested();
            switch (mappingMode)
            {
                case FbxLayerElement_EMappingMode.eNone:
                    s_logger.Information("FbxLayerElement_EMappingMode.eNone: unsupported color mapping mode for polygon vertex");
                    return null;
                
                case FbxLayerElement_EMappingMode.eByControlPoint:
                    return HandleVertexColorByControlPoint(currentLayer, referenceMode, noOfPolygons, meshPtr, token);
                
                case FbxLayerElement_EMappingMode.eByPolygonVertex:
                    return HandleVertexColorByPolygonVertex(currentLayer, referenceMode, noOfPolygons,
                        meshPtr, token);
                
                case FbxLayerElement_EMappingMode.eByPolygon:
                    s_logger.Information("FbxLayerElement_EMappingMode.eByPolygon: unsupported color mapping mode for polygon vertex");
                    return null;
                
                case FbxLayerElement_EMappingMode.eByEdge: return null;
                
                case FbxLayerElement_EMappingMode.eAllSame:
                    s_logger.Information("FbxLayerElement_EMappingMode.eAllSame: unsupported color mapping mode for polygon vertex");
                    return null;
                
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Returns one entry per polygon corner, in visit order. In direct mode the entry is the
        /// corner's control point index; in index-to-direct mode it is that index looked up in the
        /// layer's index array.
        /// </summary>
        private static List<int> HandleVertexColorByControlPoint(IntPtr currentLayer, FbxLayerElement_EReferenceMode referenceMode, int noOfPolygons, IntPtr meshPtr, CancellationToken token)
        {
            List<int> controlPointVertexSourceIndices = new List<int>();
            for (int polygonIdx = 0; polygonIdx < noOfPolygons && !token.IsCancellationRequested; ++polygonIdx)
            {
                var polygonSize = ExposeMesh_GetPolygonSize(meshPtr, polygonIdx);
                for (int controlPointIdxInPolygon = 0; controlPointIdxInPolygon < polygonSize && !token.IsCancellationRequested;controlPointIdxInPolygon++)
                {
                    int color;
                    if (referenceMode == FbxLayerElement_EReferenceMode.eDirect)
                    {
                        var vertexIndex =
                            ExposeMesh_GetPolygonVertex(meshPtr, polygonIdx, controlPointIdxInPolygon);
                        color = vertexIndex;
                    }
                    else if (referenceMode == FbxLayerElement_EReferenceMode.eIndexToDirect)
                    {
                        var vertexSourceIndex =
                            ExposeMesh_GetPolygonVertex(meshPtr, polygonIdx, controlPointIdxInPolygon);
                        // In index-to-direct mode the control point index is looked up in the
                        // layer's index array to find the colour slot.
                        color = ExposeLayer_GetLayerIndexAt(currentLayer, vertexSourceIndex);
                    }
                    else
                    {
                        color = -1;
                        s_logger.Error(
                            "Error: FbxImporter:HandleVertexColorByControlPoint unhandled Refference mode");
                    }

                    controlPointVertexSourceIndices.Add(color);
                }
            }

            token.ThrowIfCancellationRequested();
            return controlPointVertexSourceIndices;
        }

        /// <summary>
        /// Returns one entry per polygon corner using a running corner counter. In direct mode the
        /// counter is the slot itself; in index-to-direct mode the counter is looked up in the
        /// layer's index array.
        /// </summary>
        private static List<int> HandleVertexColorByPolygonVertex(IntPtr currentLayer, FbxLayerElement_EReferenceMode referenceMode, int noOfPolygons, IntPtr meshPtr, CancellationToken token)
        {
            var controlPointVertexSourceIndices = new List<int>();
            var vertexIndex = 0;
            for (int polygonIdx = 0; polygonIdx < noOfPolygons && !token.IsCancellationRequested; ++polygonIdx)
            {
                var polygonSize = ExposeMesh_GetPolygonSize(meshPtr, polygonIdx);
                for (int i = 0; i < polygonSize && !token.IsCancellationRequested; i++)
                {
                    int layerIndex;
                    if (referenceMode == FbxLayerElement_EReferenceMode.eDirect)
                    {
                        layerIndex = vertexIndex;
                    }
                    else if (referenceMode == FbxLayerElement_EReferenceMode.eIndexToDirect)
                    {
                        layerIndex = ExposeLayer_GetLayerIndexAt(currentLayer, vertexIndex);
                    }
                    else
                    {
                        layerIndex = -1;
                        s_logger.Error("Error: FbxImporter:HandleVertexColorByControlPoint unhandled Refference mode");
                    }

                    controlPointVertexSourceIndices.Add(layerIndex);
                    vertexIndex++;
                }
            }

            token.ThrowIfCancellationRequested();
            return controlPointVertexSourceIndices;
        }

        /// <summary>
        /// Reads only material element 0 of the mesh. Null means the mesh has no material element.
        /// An empty list means the element has no index array or its by-polygon count does not
        /// match the polygon count. Otherwise the list holds one array with one material index per
        /// polygon.
        /// </summary>
        private static List<int[]> AssociateMaterialToMesh(IntPtr meshPtr, IntPtr nodePtr, CancellationToken token)
        {
            var materialElementCount = 0;
            IntPtr materialElement = ExposeMesh_GetElementMaterial(meshPtr, materialElementCount);			
            if (materialElement != IntPtr.Zero)
            {
                IntPtr materialIndicesPtr = ExposeMesh_GetElementMaterialIndexArray(meshPtr, materialElement);
                FbxLayerElement_EMappingMode mappingMode = (FbxLayerElement_EMappingMode)ExposeMesh_GetElementMaterialMappingMode(meshPtr, materialElement);
                List<int[]> materialPolygonMap = new List<int[]>();
                int[] polygonMappingContainer;
                if (materialIndicesPtr != IntPtr.Zero)
                {
                    switch (mappingMode)
                    {
                        case FbxLayerElement_EMappingMode.eByPolygon:
                            var indicesCount = ExposeMesh_GetElementMaterialIndicesCount(meshPtr, materialIndicesPtr);
                            // By-polygon indices are only taken when there is exactly one per
                            // polygon; otherwise nothing is added and the caller gets an empty
                            // list.
                            if (indicesCount == ExposeMesh_GetNumberOfPolygons(meshPtr))
                            {
                                polygonMappingContainer = new int[indicesCount];
                                for (int i = 0; i < indicesCount && !token.IsCancellationRequested; i++)
                                {
                                    polygonMappingContainer[i] = ExposeMesh_GetElementMaterialIndexAt(meshPtr, materialIndicesPtr, i);
                                }
                                token.ThrowIfCancellationRequested();
                                materialPolygonMap.Add(polygonMappingContainer);
                            }
                            break;
                        case FbxLayerElement_EMappingMode.eAllSame:
							// All-same mode repeats the first index for every polygon.
							var indexAt = ExposeMesh_GetElementMaterialIndexAt(meshPtr, materialIndicesPtr, 0);
							var noPolygons = ExposeMesh_GetNumberOfPolygons(meshPtr);
							polygonMappingContainer = new int[noPolygons];
                            for (int k = 0; k < noPolygons && !token.IsCancellationRequested; k++)
                            {
                                polygonMappingContainer[k] = indexAt;
                            }

                            token.ThrowIfCancellationRequested();
                            materialPolygonMap.Add(polygonMappingContainer);
                            break;
                        // Any other mapping mode aborts the whole import with an exception.
                        default:
                            throw new Exception($"Invalid mapping mode for material: {mappingMode}");
                    }
                }
				
                return materialPolygonMap;
            }

            return null;
        }
		
        /// <summary>
        /// Builds a MaterialComponent from the material's non-texture properties, choosing the
        /// branch by material class. Phong reads ambient, diffuse, specular, emissive and
        /// reflection colours and four factors. Lambert reads ambient, diffuse, emissive and
        /// transparency. Any other class reads ambient, diffuse and emissive and sets isLambert
        /// without calling SetShadingModel.
        /// </summary>
        private static MaterialComponent ProcessMaterialAttributes(IntPtr meshPtr, IntPtr materialPtr, int materialIndex, CancellationToken token)
        {
            // Create a storage container
            MaterialComponent materialComponent = new MaterialComponent();

            // Get the non-texture based material properties for our storage container
            float[] floatValues = new float[3];

            // Make the Default value 1 not 0 so the shader doesn't derp
            floatValues = ResetValuesToOne(floatValues);

            // The material name is read with the same length-then-copy pattern used for
            // blend-shape names.
            materialComponent.name = WrapperGetName(materialPtr, ExposeSurfMat_GetMaterialNameLength, ExposeSurfMat_GetMaterialName);

            if (ExposeSurfMat_MaterialClassIdIsFbxSurfacePhong(materialPtr))
            {
                materialComponent.SetShadingModel(false, true);
                ExposeSurfMat_GetAmbientColor(materialPtr, floatValues);
                // Phong colours get alpha 1; the Lambert and fallback branches below use alpha 0.
                Color ambientColor = new Color(floatValues[0], floatValues[1], floatValues[2], 1.0f);
                materialComponent.ambientColor = ambientColor;
								
                floatValues = ResetValuesToOne(floatValues);
                ExposeSurfMat_GetDiffuseColor(materialPtr, floatValues);
                Color diffuseColor = new Color(floatValues[0], floatValues[1], floatValues[2], 1.0f);
                materialComponent.diffuseColor = diffuseColor;
                            
                floatValues = ResetValuesToOne(floatValues);
                ExposeSurfMat_GetSpecular(materialPtr, floatValues);
                Color specularColor = new Color(floatValues[0], floatValues[1], floatValues[2], 1.0f);
                materialComponent.specularColor = specularColor;

                floatValues = ResetValuesToOne(floatValues);
                ExposeSurfMat_GetEmissive(materialPtr, floatValues);
                Color emissiveColor = new Color(floatValues[0], floatValues[1], floatValues[2], 1.0f);
                materialComponent.emissiveColor = emissiveColor;

                // The reflection array is stored by reference, so it is reassigned to a fresh
                // array right after.
                floatValues = ResetValuesToOne(floatValues);
                ExposeSurfMat_GetReflection(materialPtr, floatValues);
                materialComponent.reflection = floatValues;
                
                floatValues = ResetValuesToOne(new float[3]);
                materialComponent.transparencyFactor = ExposeSurfMat_GetTransparencyFactor(materialPtr);
                materialComponent.shininess = ExposeSurfMat_GetShininess(materialPtr);
                materialComponent.specularFactor = ExposeSurfMat_GetSpecularFactor(materialPtr);
                materialComponent.reflectionFactor = ExposeSurfMat_GetReflectionFactor(materialPtr);
            }
            else if (ExposeSurfMat_MaterialClassIdIsFbxSurfaceLambert(materialPtr))
            {
                materialComponent.SetShadingModel(true, false);
                        
                ExposeSurfMat_GetAmbientColor(materialPtr, floatValues);
                Color ambientColor = new Color(floatValues[0], floatValues[1], floatValues[2], 0.0f);
                materialComponent.ambientColor = ambientColor;
								
                floatValues = ResetValuesToOne(floatValues);
                ExposeSurfMat_GetDiffuseColor(materialPtr, floatValues);
                Color diffuseColor = new Color(floatValues[0], floatValues[1], floatValues[2], 0.0f);
                materialComponent.diffuseColor = diffuseColor;
							
                floatValues = ResetValuesToOne(floatValues);
                ExposeSurfMat_GetEmissive(materialPtr, floatValues);
                Color emissiveColor = new Color(floatValues[0], floatValues[1], floatValues[2], 0.0f);
                materialComponent.emissiveColor = emissiveColor;
				
                floatValues = ResetValuesToOne(floatValues);
                materialComponent.transparencyFactor = ExposeSurfMat_GetTransparencyFactor(materialPtr);
            }
            else
            {
                materialComponent.isLambert = true;
                ExposeSurfMat_GetAmbientColor(materialPtr, floatValues);
                Color ambientColor = new Color(floatValues[0], floatValues[1], floatValues[2], 0.0f);
                materialComponent.ambientColor = ambientColor;
								
                floatValues = ResetValuesToOne(floatValues);
                ExposeSurfMat_GetDiffuseColor(materialPtr, floatValues);
                Color diffuseColor = new Color(floatValues[0], floatValues[1], floatValues[2], 0.0f);
                materialComponent.diffuseColor = diffuseColor;
							
                floatValues = ResetValuesToOne(floatValues);
                ExposeSurfMat_GetEmissive(materialPtr, floatValues);
                Color emissiveColor = new Color(floatValues[0], floatValues[1], floatValues[2], 0.0f);
                materialComponent.emissiveColor = emissiveColor;
				
                floatValues = ResetValuesToOne(floatValues);
            }
			
            return materialComponent;
        }


        /// <summary>
        /// Looks up the files behind the material's texture properties and adds the valid ones to
        /// materialComponent.textures. The property's texture type picks the slot: diffuse,
        /// specular, emissive or normal, and both Bump and NormalMap go to normal. Property types
        /// not listed in the switch are ignored.
        /// </summary>
        private static MaterialComponent ProcessMaterialTextures(FbxImporterInternalOptions options, MaterialComponent materialComponent, IntPtr materialPtr,
            CancellationToken token)
        {

            // Textures are searched under the FBX file's folder, so without a file name there is
            // no folder to search.
            if (string.IsNullOrEmpty(options.userOptions.Filename))
            {
                return materialComponent;
            }

            int textureCount = ExposeSurfMat_GetTextureCount(materialPtr);
            for (int i = 0; i < textureCount && !token.IsCancellationRequested; i++)
            {
                IntPtr fbxProperties = ExposeSurfMat_GetPropertyAt(materialPtr, i);
                // Invalid properties are skipped without a log line.
                if (ExposeFbxProperty_IsValid(fbxProperties))
                {
                    int noSrcObjects = ExposeFbxProperty_GetTextureSrcObjectCount(fbxProperties);
                    
                    for (var j = 0; j < noSrcObjects && !token.IsCancellationRequested; j++)
                    {
                        if (ExposeFbxProperty_GetLayeredTextureGetSrcObject(fbxProperties, j) != IntPtr.Zero)
                        {
                            s_logger.Information("material is layered");
                            // A layered texture aborts the whole import instead of skipping the
                            // texture.
                            throw new Exception("Layerd Texture is currently unsupported\n");
                        }

                        IntPtr textureSrcObject = ExposeFbxProperty_GetTextureGetSrcObject(fbxProperties, j);
                        if (textureSrcObject != IntPtr.Zero)
                        {
                            string type = ExposeFbxProperty_GetTextureTypeMarshalled(fbxProperties);
                            IntPtr fileTexture = ExposeFbxProperty_GetTextureAsTextureFile(fbxProperties, textureSrcObject);
                            switch (type)
                            {
                                case "DiffuseColor":
                                {
                                    string fileTextureName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperties, fileTexture);
                                    string fileTexturePath = Path.GetDirectoryName(options.userOptions.Filename);
                                    string[] texLocation;

                                    // searching folders that are not accessible throws instead of returning no results
                                    try
                                    {
                                        // The texture is searched by file name only, recursively
                                        // under the FBX file's folder. The first match wins and
                                        // any folder path stored in the FBX is ignored.
                                        texLocation = Directory.GetFiles(fileTexturePath, "*" + Path.GetFileName(fileTextureName), 
                                            SearchOption.AllDirectories);
                                    }
                                    catch (UnauthorizedAccessException e)
                                    {
                                        s_logger.Error(e.Message);
                                        texLocation = Array.Empty<string>();
                                    }

                                    if (texLocation.Length != 0)
                                    {
                                        // The texture is only added when the file is not the FBX
                                        // itself and its leading bytes match a known image header;
                                        // otherwise only the log line is written.
                                        if (ValidateTextureFilePath(options, texLocation[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.DIFFUSE, new Texture(texLocation[0], TextureType.DIFFUSE));
                                        }
                                        if (options.userOptions.Verbose)
                                        {
                                            s_logger.Information("Diffuse Color map name: " + texLocation[0]);
                                        }
                                    }

                                    break;
                                }
                                case "SpecularColor":
                                {
                                    string fileTextureName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperties, fileTexture);
                                    string fileTexturePath = Path.GetDirectoryName(options.userOptions.Filename);
                                    // Unlike the diffuse case, access errors are not caught here
                                    // and will end the import.
                                    string[] texLocation = Directory.GetFiles(fileTexturePath, "*" + Path.GetFileName(fileTextureName), SearchOption.AllDirectories);
                                    
                                    if (texLocation.Length != 0)
                                    {
                                        if (ValidateTextureFilePath(options, texLocation[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.SPECULAR, new Texture(texLocation[0], TextureType.SPECULAR));
                                        }
                                        if (options.userOptions.Verbose)
                                        {
                                            s_logger.Information("Specular Color map name: " + texLocation[0]);
                                        }
                                    }
                                    break;
                                }
                                case "EmissiveColor":
                                {
                                    string fileTextureName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperties, fileTexture);
                                    string fileTexturePath = Path.GetDirectoryName(options.userOptions.Filename);
                                    string[] texLocation = Directory.GetFiles(fileTexturePath, "*" + Path.GetFileName(fileTextureName), SearchOption.AllDirectories);
                                    if (texLocation.Length != 0)
                                    {
                                        if (ValidateTextureFilePath(options, texLocation[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.EMISSIVE, new Texture(texLocation[0], TextureType.EMISSIVE));
                                        }
                                        if (options.userOptions.Verbose)
                                        {
                                            s_logger.Information("EmissiveColor Color map name: " + texLocation[0]);
                                        }
								
                                    }
                                    break;
                                }
                                case "Bump":
                                {
                                    string fileTextureName = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperties, fileTexture);												
                                    string fileTexturePath = Path.GetDirectoryName(options.userOptions.Filename);
                                    string[] texLocation = Directory.GetFiles(fileTexturePath, "*" + Path.GetFileName(fileTextureName), SearchOption.AllDirectories);
                                    if (texLocation.Length != 0)
                                    {
                                        if (ValidateTextureFilePath(options, texLocation[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.NORMAL, new Texture(texLocation[0], TextureType.NORMAL));
                                        }

                                        if (options.userOptions.Verbose)
                                        {
                                            s_logger.Information("Bump Color map name: " + texLocation[0]);
                                        }
                                    }
                                    break;
                                }
                                //likely bump in maya
                                case "NormalMap":
                                {
                                    string fileTextureName =
                                        ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperties, fileTexture);
                                    string fileTexturePath = Path.GetDirectoryName(options.userOptions.Filename);
                                    string[] texLocation = Directory.GetFiles(fileTexturePath,
                                        "*" + Path.GetFileName(fileTextureName), SearchOption.AllDirectories);
                                    if (texLocation.Length != 0)
                                    {
                                        if (ValidateTextureFilePath(options, texLocation[0]))
                                        {
                                            materialComponent.textures.Add(TextureType.NORMAL,
                                                new Texture(texLocation[0], TextureType.NORMAL));
                                        }

                                        if (options.userOptions.Verbose)
                                        {
                                            s_logger.Information("Normal Color map name: " + texLocation[0]);
                                        }
                                    }

                                    break;
                                }
                            }
                        }
                    }
                }
            }
            token.ThrowIfCancellationRequested();
            return materialComponent;
        }

        /**
         * Gets a scene from our fbx file.
         *
         * @param fbxFileName the fbx file name
         * @return the scene from the fbx file
         */
        public static IntPtr GetSceneFromFile(string fbxFileName)
        {
            s_logger.Verbose("FBX Importer trying to load scene from '" + fbxFileName + "'");
            FbxImporterOptions options = new FbxImporterOptions
            {
                OverrideRootName = false,
                ImportAnimations = false,
                redirectStdHandles = true,
                ImportMaterials = false,
                Filename = fbxFileName
            };
            
            options._forceSmoothingGroups = false;

            IntPtr scenePtr = ExposeScene_LoadFbxFromFile(new StringBuilder(fbxFileName), options.redirectStdHandles);
            if (!ExposeScene_IsSceneValid(scenePtr))
            {
                // On an invalid scene zero is returned, and the loaded scene pointer is not
                // destroyed here.
                return IntPtr.Zero;
            }

            return scenePtr;
        }

        /// <summary>
        /// The counter is called once per node that has a mesh, with that mesh's polygon count.
        /// </summary>
        public static void SceneNodesPolygonIterator(IntPtr scenePtr, Action<IntPtr, int> counter, CancellationToken token)
        {
            // Throws if the scene has no root node. Each mesh's polygon count is read as the
            // native mesh currently holds it; nothing here triangulates the mesh.
            ForEachNodeInSceneDo(scenePtr, nodePtr =>
            {
                token.ThrowIfCancellationRequested();
                var meshPtr = ExposeNode_GetMesh(nodePtr);
                if (meshPtr == IntPtr.Zero)
                {
                    return;
                }

                var noPolygons = ExposeMesh_GetNumberOfPolygons(meshPtr);
                s_logger.Verbose($"- node ({nodePtr}): {noPolygons} polygons");
                counter(nodePtr, noPolygons);
            });
        }

        /// <summary>
        /// Reports the raw texture file name stored in the FBX for every texture source object of
        /// every material on every node. Nothing here searches for the file on disk or checks its
        /// header, unlike material import, and property validity is not checked first.
        /// </summary>
        public static void SceneNodesTextureIterator(IntPtr scenePtr, Action<IntPtr, string> counter, CancellationToken token)
        {
            ForEachNodeInSceneDo(scenePtr, nodePtr =>
            {
                if (nodePtr == IntPtr.Zero)
                {
                    return;
                }
                var materialCount = ExposeNode_GetMaterialCount(nodePtr);
                if (materialCount == 0)
                {
                    return;
                }

                for (var matIndex = 0; matIndex < materialCount; matIndex++)
                {
                    token.ThrowIfCancellationRequested();
                    IntPtr materialPtr = ExposeNode_GetMaterialAt(nodePtr, matIndex);
                    int textureCount = ExposeSurfMat_GetTextureCount(materialPtr);
                    // Every texture property of the material is walked, and a layered texture
                    // throws, which ends the walk for all nodes.
                    for (int i = 0; i < textureCount; i++)
                    {
                        token.ThrowIfCancellationRequested();
                        IntPtr fbxProperties = ExposeSurfMat_GetPropertyAt(materialPtr, i);
                        int noSrcObjects = ExposeFbxProperty_GetTextureSrcObjectCount(fbxProperties);

                        for (var j = 0; j < noSrcObjects; j++)
                        {
                            token.ThrowIfCancellationRequested();
                            if (ExposeFbxProperty_GetLayeredTextureGetSrcObject(fbxProperties, j) != IntPtr.Zero)
                            {
                                throw new Exception("Layered Texture is currently unsupported\n");
                            }

                            var textureSrcObject = ExposeFbxProperty_GetTextureGetSrcObject(fbxProperties, j);
                            if (textureSrcObject == IntPtr.Zero)
                            {
                                continue;
                            }

                            var fileTexture = ExposeFbxProperty_GetTextureAsTextureFile(fbxProperties,
                                textureSrcObject);
                            var textureFilePath = ExposeFbxProperty_GetFileTextureFileNameMarshalled(fbxProperties,
                                fileTexture);
                            if (!string.IsNullOrWhiteSpace(textureFilePath))
                            {
                                s_logger.Verbose("- found texture file at '" + textureFilePath + "'");
                                // Blank texture names are skipped; a layered texture throws and
                                // ends the whole walk.
                                counter(nodePtr, textureFilePath);
                            }
                        }
                    }
                }
            });
        }
    }
}
