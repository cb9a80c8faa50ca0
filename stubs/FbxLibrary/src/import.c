/* Stand-in for the native FBX SDK wrapper: the entry points EntitiesExporters' FbxImporter and StudioRuntimes' FbxValidator
 * call to load a scene and read it back. Names and signatures follow SharpFbx's FbxSdkWrapper.cs; BOOL
 * returns without [MarshalAs(I1)] are 4 bytes. The scene is kept in the units and the left-handed,
 * Y-up axes the exporters wrote it in, so the unit and axis conversions have nothing to do. */
#include "fbx.h"
#include <math.h>

static const double IDENTITY_TRS[9] = { 0, 0, 0, 0, 0, 0, 1, 1, 1 };

#define NAME_GETTERS(length, copy) \
    API int32_t length(void *ptr) { return ptr ? (int32_t)strlen(((Obj *)ptr)->name) : 0; } \
    API void copy(void *ptr, char *buffer, int32_t size) { copy_text(ptr ? ((Obj *)ptr)->name : "", buffer, size); }

static void copy_floats(float *out, const float *in, int n)
{
    if (out && in) memcpy(out, in, n * sizeof(float));
}

static void copy_doubles(double *out, const Doubles *in)
{
    if (out && in->n) memcpy(out, in->v, in->n * sizeof(double));
}

static void copy_ints(int32_t *out, const Ints *in)
{
    if (out && in->n) memcpy(out, in->v, in->n * sizeof(int));
}

/* ---- the scene ---- */

API void *ExposeScene_LoadFbxFromFile(char *fileName, bool redirectStdHandles)
{
    return scene_read(fileName);
}

API void ExposeScene_Destroy(void *scenePtr)
{
    scene_free(scenePtr);
}

API bool ExposeScene_IsSceneValid(void *scenePtr)
{
    return scenePtr && ((Scene *)scenePtr)->root;
}

API void *ExposeScene_GetRootNode(void *scenePtr)
{
    return ((Scene *)scenePtr)->root;
}

API int32_t ExposeScene_GetErrorOutputFileBufferSize(void *scenePtr)
{
    return scenePtr ? text_size(((Scene *)scenePtr)->err) : 0;
}

API void ExposeScene_CopyErrorOutputFileToBuffer(void *scenePtr, char *buffer, int32_t bufferSize)
{
    if (scenePtr) copy_text(((Scene *)scenePtr)->err, buffer, bufferSize);
}

API void ExposeScene_SetUnitScaleToCm(void *scenePtr) {}
API float ExposeScene_GetUnitScalingFactor(void *scenePtr) { return 1.0f; }
API void ExposeScene_SetLeftHandAxisSystem(void *scenePtr) {}
API int32_t ExposeScene_GetUpVector(void *scenePtr) { return 2; }         /* eYAxis */
API int32_t ExposeScene_GetFrontVector(void *scenePtr) { return 2; }      /* eParityOdd */
API int32_t ExposeScene_GetCoordSystem(void *scenePtr) { return 1; }      /* eLeftHanded */
API int32_t ExposeScene_GetOriginalUpAxis(void *scenePtr) { return 1; }   /* Y */

API int32_t ExposeScene_GetNumberOfAnimationStacks(void *scenePtr)
{
    return has_keys(scenePtr) ? 1 : 0;
}

API void *ExposeScene_GetAnimationStackAtIndex(void *scenePtr, int32_t index)
{
    return index == 0 ? &((Scene *)scenePtr)->stack : NULL;
}

/* ---- poses ---- */

static Pose *pose_at(void *scenePtr, int32_t poseIndex)
{
    Scene *s = scenePtr;
    return poseIndex >= 0 && poseIndex < s->poses.n ? s->poses.v[poseIndex] : NULL;
}

API int32_t ExposeScene_FindBindPoseForMesh(void *scenePtr, uint64_t meshNodeId, int32_t lowerPoseIndex)
{
    Scene *s = scenePtr;
    for (int i = lowerPoseIndex < 0 ? 0 : lowerPoseIndex; i < s->poses.n; i++) {
        Pose *p = s->poses.v[i];
        for (int j = 0; p->bind && j < p->n; j++)
            if (p->ids[j] == meshNodeId) return i;
    }
    return -1;
}

API bool ExposeScene_IsPoseBindPose(void *scenePtr, int32_t poseIndex)
{
    Pose *p = pose_at(scenePtr, poseIndex);
    return p && p->bind;
}

/* A bind pose is valid when every node it holds is in the scene; the status says which is not. */
static const char *pose_problem(void *scenePtr, Pose *p, char *text, size_t size)
{
    if (!p || !p->bind) return "not a bind pose";
    for (int i = 0; i < p->n; i++)
        if (!find_node(scenePtr, p->ids[i])) {
            snprintf(text, size, "node %llu of pose %s is not in the scene", (unsigned long long)p->ids[i], p->o.name);
            return text;
        }
    return "";
}

API bool ExposeScene_IsPoseValidBindPose(void *scenePtr, int32_t poseIndex, uint64_t rootNodeId)
{
    char text[256];
    return !*pose_problem(scenePtr, pose_at(scenePtr, poseIndex), text, sizeof text);
}

API void *ExposeScene_GetIsPoseValidBindPoseStatus(void *scenePtr, int32_t poseIndex, uint64_t rootNodeId)
{
    char text[256];
    return own(scenePtr, sizeof(Obj), K_STATUS, pose_problem(scenePtr, pose_at(scenePtr, poseIndex), text, sizeof text));
}

API int32_t ExposeScene_GetNumberOfNodesInPose(void *scenePtr, int32_t poseIndex)
{
    Pose *p = pose_at(scenePtr, poseIndex);
    return p ? p->n : 0;
}

API uint64_t ExposeScene_CopyMatrixOfPoseNode(void *scenePtr, int32_t poseIndex, int32_t nodeIndex, double *matrix)
{
    Pose *p = pose_at(scenePtr, poseIndex);
    if (!p || nodeIndex < 0 || nodeIndex >= p->n) return 0;
    memcpy(matrix, p->matrices + 16 * nodeIndex, 16 * sizeof(double));
    return p->ids[nodeIndex];
}

API int32_t ExposeStatus_GetMessageSize(void *ptr)
{
    return ptr ? text_size(((Obj *)ptr)->name) : 0;
}

API void ExposeStatus_GetMessage(void *ptr, char *buffer, int32_t bufferSize)
{
    copy_text(ptr ? ((Obj *)ptr)->name : "", buffer, bufferSize);
}

/* ---- nodes ---- */

NAME_GETTERS(ExposeNode_GetLengthOfName, ExposeNode_CopyNameToBuffer)

API int32_t ExposeNode_GetChildCount(void *nodePtr)
{
    return ((Node *)nodePtr)->children.n;
}

API void *ExposeNode_GetChildAtIndex(void *nodePtr, int32_t idx)
{
    Node *n = nodePtr;
    return idx >= 0 && idx < n->children.n ? n->children.v[idx] : NULL;
}

API uint64_t ExposeNode_GetUniqueID(void *nodePtr)
{
    return nodePtr ? ((Node *)nodePtr)->id : 0;
}

API bool ExposeNode_IsSkeletonBone(void *nodePtr)
{
    return ((Node *)nodePtr)->attr >= 0;
}

API int32_t ExposeNode_GetSkeletonType(void *nodePtr) { return ((Node *)nodePtr)->attr; }
API double ExposeNode_GetSkeletonSize(void *nodePtr) { return ((Node *)nodePtr)->size; }
API double ExposeNode_GetSkeletonLength(void *nodePtr) { return ((Node *)nodePtr)->size; }

API void ExposeNode_EvaluateLocalTransform(void *nodePtr, double *matrix)
{
    local_matrix(nodePtr, 0, 0, matrix);
}

API void ExposeNode_EvaluateLocalTransformAtTime(void *nodePtr, double timeS, double *buffer)
{
    local_matrix(nodePtr, timeS * 1000, 1, buffer);
}

API int32_t ExposeNode_GetIsRotationPropertyActive(void *nodePtr)
{
    return ((Node *)nodePtr)->rotOrder >= 0;
}

API int32_t ExposeNode_GetRotationOrder(void *nodePtr, int32_t pPivotSet)
{
    int order = ((Node *)nodePtr)->rotOrder;
    return order < 0 ? 0 : order;
}

/* The stand-in sets no geometric offsets or pivots: T 0, R 0, S 1. */
API void ExposeNode_CopyGeometricTransformationToBuffer(void *nodePtr, double *buffer, int32_t pPivotSet)
{
    memcpy(buffer, IDENTITY_TRS, sizeof IDENTITY_TRS);
}

API void ExposeNode_CopyPivotTransformationToBuffer(void *nodePtr, double *buffer, int32_t pPivotSet)
{
    memcpy(buffer, IDENTITY_TRS, sizeof IDENTITY_TRS);
}

/* Curves of the node's translation, rotation (XYZ Euler degrees) and scale keys; NULL where none. */
API void *ExposeNode_GetLclTranslationCurve(void *nodePtr, void *animationLayerPtr, int32_t xyz)
{
    return xyz >= 0 && xyz < 3 ? node_curve(nodePtr, 0, xyz) : NULL;
}

API void *ExposeNode_GetLclRotationCurve(void *nodePtr, void *animationLayerPtr, int32_t xyz)
{
    return xyz >= 0 && xyz < 3 ? node_curve(nodePtr, 1, xyz) : NULL;
}

API void *ExposeNode_GetLclScaleCurve(void *nodePtr, void *animationLayerPtr, int32_t xyz)
{
    return xyz >= 0 && xyz < 3 ? node_curve(nodePtr, 2, xyz) : NULL;
}

API int32_t ExposeNode_GetMaterialCount(void *nodePtr)
{
    return ((Node *)nodePtr)->materials.n;
}

API void *ExposeNode_GetMaterialAt(void *nodePtr, int32_t i)
{
    Node *n = nodePtr;
    return i >= 0 && i < n->materials.n ? n->materials.v[i] : NULL;
}

/* ---- animation: one stack with one layer, curves built from the node keys ---- */

NAME_GETTERS(ExposeAnimationStack_GetLengthOfName, ExposeAnimationStack_CopyNameToBuffer)
NAME_GETTERS(ExposeAnimationLayer_GetLengthOfName, ExposeAnimationLayer_CopyNameToBuffer)

API int32_t ExposeAnimationStack_GetNumberOfAnimationLayers(void *animationStackPtr)
{
    return 1;
}

API void *ExposeAnimationStack_GetAnimationLayerAtIndex(void *animationStackPtr, int32_t index)
{
    return index == 0 ? &((Obj *)animationStackPtr)->scene->layer : NULL;
}

API int32_t ExposeAnimationCurve_GetNumberOfKeys(void *animationCurvePtr)
{
    return animationCurvePtr ? ((Curve *)animationCurvePtr)->n : 0;
}

API void *ExposeAnimationCurve_GetAnimationCurveKeyAtIndex(void *animationCurvePtr, int32_t index)
{
    Curve *c = animationCurvePtr;
    return c && index >= 0 && index < c->n ? c->keys + index : NULL;
}

API int64_t ExposeAnimationCurveKey_GetTimeInMilliseconds(void *animationCurveKeyPtr)
{
    return ((CurveKey *)animationCurveKeyPtr)->ms;
}

API float ExposeAnimationCurveKey_GetValue(void *animationCurveKeyPtr)
{
    return ((CurveKey *)animationCurveKeyPtr)->value;
}

/* ---- meshes ---- */

API void ExposeMesh_Triangulate(void *meshPtr, void *scenePtr) {}         /* meshes hold triangles only */

API int32_t ExposeMesh_GetNumberOfControlPoints(void *meshPtr) { return ((Mesh *)meshPtr)->points.n / 4; }
API int32_t ExposeMesh_GetNumberOfPolygons(void *meshPtr) { return ((Mesh *)meshPtr)->polys.n / 3; }
API int32_t ExposeMesh_GetNumberOfPolygonsVertices(void *meshPtr) { return ((Mesh *)meshPtr)->polys.n; }
API int32_t ExposeMesh_GetPolygonSize(void *ptr, int32_t p) { return 3; }

API int32_t ExposeMesh_GetPolygonVertex(void *ptr, int32_t p, int32_t v)
{
    Mesh *m = ptr;
    int at = 3 * p + v;
    return at >= 0 && at < m->polys.n ? m->polys.v[at] : -1;
}

API void ExposeMesh_CopyMeshInformationToBuffers(void *meshPtr, double *controlPointBuffer, int32_t *polygonSizeBuffer,
                                                 int32_t *polygonVertexToControlPointBuffer)
{
    Mesh *m = meshPtr;
    copy_doubles(controlPointBuffer, &m->points);
    for (int i = 0; polygonSizeBuffer && i < m->polys.n / 3; i++) polygonSizeBuffer[i] = 3;
    copy_ints(polygonVertexToControlPointBuffer, &m->polys);
}

static const Element NO_ELEMENT;

static const Element *normals_of(void *meshPtr)
{
    Element *e = ((Mesh *)meshPtr)->layer.normals;
    return e ? e : &NO_ELEMENT;
}

API int32_t ExposeMesh_GetNumberOfNormals(void *meshPtr) { return normals_of(meshPtr)->values.n / 4; }
API int32_t ExposeMesh_GetNumberOfNormalReferences(void *meshPtr) { return normals_of(meshPtr)->index.n; }
API int32_t ExposeMesh_GetNormalMappingMode(void *meshPtr) { return normals_of(meshPtr)->mapping; }
API int32_t ExposeMesh_GetNormalReferenceMode(void *meshPtr) { return normals_of(meshPtr)->reference; }

API void ExposeMesh_CopyNormalsToBuffer(void *meshPtr, double *normalsBuffer, int32_t *referenceBuffer)
{
    copy_doubles(normalsBuffer, &normals_of(meshPtr)->values);
    copy_ints(referenceBuffer, &normals_of(meshPtr)->index);
}

/* Area-weighted normals a control point (eByControlPoint, eDirect). */
API void ExposeMesh_GenerateNormals(void *meshPtr)
{
    Mesh *m = meshPtr;
    int count = m->points.n / 4;
    double *p = m->points.v, *n = calloc(4 * (size_t)count + 1, sizeof(double));
    for (int t = 0; t + 3 <= m->polys.n; t += 3) {
        int a = m->polys.v[t], b = m->polys.v[t + 1], c = m->polys.v[t + 2];
        if (a < 0 || b < 0 || c < 0 || a >= count || b >= count || c >= count) continue;
        double u[3], w[3];
        for (int i = 0; i < 3; i++) { u[i] = p[4 * b + i] - p[4 * a + i]; w[i] = p[4 * c + i] - p[4 * a + i]; }
        double f[3] = { u[1] * w[2] - u[2] * w[1], u[2] * w[0] - u[0] * w[2], u[0] * w[1] - u[1] * w[0] };
        for (int i = 0; i < 3; i++) { n[4 * a + i] += f[i]; n[4 * b + i] += f[i]; n[4 * c + i] += f[i]; }
    }
    for (int v = 0; v < count; v++) {
        double *x = n + 4 * v, len = x[0] * x[0] + x[1] * x[1] + x[2] * x[2];
        if (len > 0) for (int i = 0; i < 3; i++) x[i] /= sqrt(len);
    }
    Element *e = m->layer.normals = element_new(m->o.scene, 1, 0);
    add_doubles(&e->values, n, 4 * count);
    free(n);
}

API int32_t ExposeMesh_HasSmoothingGroups(void *ptr) { return 0; }
API int32_t ExposeMesh_GetSmoothingGroupMapping(void *meshPtr) { return 0; }
API int32_t ExposeMesh_GetSmoothingGroupByPolygon(void *meshPtr, int32_t polyIndex) { return 0; }
API void ExposeMesh_GenerateSmoothingGroups(void *ptr, void *scenePtr) {}
API int32_t ExposeMesh_GetElementPolygonGroupCount(void *ptr) { return 0; }

API int32_t ExposeMesh_GetUvSetCount(void *ptr) { return ((Mesh *)ptr)->uvs.n; }

API void *ExposeMesh_GetGeometryElementUV(void *ptr, int32_t i)
{
    Mesh *m = ptr;
    return i >= 0 && i < m->uvs.n ? m->uvs.v[i] : NULL;
}

/* The UV index of a polygon corner in the first UV set (its index array, or the corner itself). */
API int32_t ExposeMesh_GetTextureUVIndex(void *ptr, int32_t i, int32_t j)
{
    Mesh *m = ptr;
    Element *e = m->uvs.n ? m->uvs.v[0] : NULL;
    int corner = 3 * i + j;
    return e && corner < e->index.n ? e->index.v[corner] : corner;
}

API int32_t ExposeGeometryElementUV_GetReferenceMode(void *gElementUv) { return ((Element *)gElementUv)->reference; }
API int32_t ExposeFbxLayerElementUV_GetMappingMode(void *uvElement) { return ((Element *)uvElement)->mapping; }
API int32_t ExposeFbxLayerElementUV_GetDirectArrayLength(void *uvElement) { return ((Element *)uvElement)->values.n / 2; }

API int32_t ExposeFbxLayerElementUV_GetIndexArrayAt(void *uvElement, int32_t i)
{
    Element *e = uvElement;
    return i >= 0 && i < e->index.n ? e->index.v[i] : i;
}

API void ExposeGeometryElementUV_GetDirectArrayAt(void *gElementUv, int32_t i, float *uv)
{
    Element *e = gElementUv;
    int in = i >= 0 && 2 * i + 1 < e->values.n;
    uv[0] = in ? (float)e->values.v[2 * i] : 0;
    uv[1] = in ? (float)e->values.v[2 * i + 1] : 0;
}

/* ---- skin ---- */

static Cluster *cluster_at(void *meshPtr, int32_t skinIdx, int32_t clusterIdx)
{
    Mesh *m = meshPtr;
    return skinIdx == 0 && clusterIdx >= 0 && clusterIdx < m->nclusters ? m->clusters + clusterIdx : NULL;
}

API int32_t ExposeMesh_GetNumberOfSkinDerformers(void *meshPtr) { return ((Mesh *)meshPtr)->skins; }

API int32_t ExposeMesh_GetNumberOfClusters(void *meshPtr, int32_t skinIdx)
{
    return skinIdx == 0 ? ((Mesh *)meshPtr)->nclusters : 0;
}

API int32_t ExposeMesh_GetNumberOfWeights(void *meshPtr, int32_t skinIdx, int32_t clusterIdx)
{
    Cluster *c = cluster_at(meshPtr, skinIdx, clusterIdx);
    return c ? c->index.n : 0;
}

API int32_t ExposeMesh_GetClusterLinkMode(void *meshPtr, int32_t skinIdx, int32_t clusterIdx)
{
    Cluster *c = cluster_at(meshPtr, skinIdx, clusterIdx);
    return c ? c->mode : 0;
}

API void *ExposeMesh_GetClusterLink(void *meshPtr, int32_t skinIdx, int32_t clusterIdx)
{
    Cluster *c = cluster_at(meshPtr, skinIdx, clusterIdx);
    return c ? find_node(((Mesh *)meshPtr)->o.scene, c->link) : NULL;
}

API void ExposeMesh_CopyClusterWeights(void *meshPtr, int32_t skinIdx, int32_t clusterIdx, int32_t *controlPoints, double *weights)
{
    Cluster *c = cluster_at(meshPtr, skinIdx, clusterIdx);
    if (!c) return;
    copy_ints(controlPoints, &c->index);
    copy_doubles(weights, &c->weights);
}

API void ExposeMesh_GetClusterTransformLinkMatrix(void *meshPtr, int32_t skinIdx, int32_t clusterIdx, double *matrix)
{
    Cluster *c = cluster_at(meshPtr, skinIdx, clusterIdx);
    if (c) memcpy(matrix, c->linkTransform, sizeof c->linkTransform);
}

API void ExposeMesh_GetClusterTransformMatrix(void *meshPtr, int32_t skinIdx, int32_t clusterIdx, double *matrix)
{
    Cluster *c = cluster_at(meshPtr, skinIdx, clusterIdx);
    if (c) memcpy(matrix, c->transform, sizeof c->transform);
}

/* ---- material elements ---- */

API void *ExposeMesh_GetElementMaterial(void *ptr, int32_t index)
{
    return index == 0 ? ((Mesh *)ptr)->layer.materials : NULL;
}

/* The element stands for its own index array. */
API void *ExposeMesh_GetElementMaterialIndexArray(void *ptr, void *targetGeometryElementMaterial)
{
    return targetGeometryElementMaterial;
}

API int32_t ExposeMesh_GetElementMaterialMappingMode(void *ptr, void *targetGeometryElementMaterial)
{
    return ((Element *)targetGeometryElementMaterial)->mapping;
}

API int32_t ExposeMesh_GetElementMaterialIndicesCount(void *ptr, void *targetElementArrayTemplate)
{
    return ((Element *)targetElementArrayTemplate)->index.n;
}

API int32_t ExposeMesh_GetElementMaterialIndexAt(void *ptr, void *targetElementArrayTemplate, int32_t i)
{
    Element *e = targetElementArrayTemplate;
    return i >= 0 && i < e->index.n ? e->index.v[i] : 0;
}

/* ---- blend shapes: the geometry is the mesh itself ---- */

API void *ExposeFbxGeometry_New(void *meshPtr) { return meshPtr; }

API int32_t ExposeFbxGeometry_GetDeformerTypeCount(void *exposeGeometryPtr, int32_t type)
{
    Mesh *m = exposeGeometryPtr;
    return type == 2 ? m->deformers.n : type == 1 ? m->skins : 0;      /* eBlendShape, eSkin */
}

API void *ExposeFbxGeometry_GetBlendshapeDeformer(void *exposeGeometryPtr, int32_t blendshapeIndex)
{
    Mesh *m = exposeGeometryPtr;
    return blendshapeIndex >= 0 && blendshapeIndex < m->deformers.n ? m->deformers.v[blendshapeIndex] : NULL;
}

NAME_GETTERS(ExposeBlendshape_GetShapeNameLength, ExposeBlendshape_GetShapeName)
NAME_GETTERS(ExposeBlendshapeChannel_GetBlendshapeNameLength, ExposeBlendshapeChannel_GetBlendshapeName)
NAME_GETTERS(ExposeShape_GetShapeNameLength, ExposeShape_GetShapeName)

API int32_t ExposeBlendshape_GetShapeChannelCount(void *blendshapePtr) { return ((Blend *)blendshapePtr)->channels.n; }

API void *ExposeBlendshape_GetShapeChannel(void *blendshapePtr, int32_t channelIndex)
{
    Blend *b = blendshapePtr;
    return channelIndex >= 0 && channelIndex < b->channels.n ? b->channels.v[channelIndex] : NULL;
}

API float ExposeBlendshapeChannel_GetDeformValue(void *blendShapeChannelPtr) { return (float)((Channel *)blendShapeChannelPtr)->deform; }
API int32_t ExposeBlendshapeChannel_GetTargetShapeCount(void *blendShapeChannelPtr) { return ((Channel *)blendShapeChannelPtr)->shapes.n; }

API void *ExposeBlendshapeChannel_GetTargetShape(void *blendShapeChannelPtr, int32_t shapeIndex)
{
    Channel *c = blendShapeChannelPtr;
    return shapeIndex >= 0 && shapeIndex < c->shapes.n ? c->shapes.v[shapeIndex] : NULL;
}

API float ExposeBlendshapeChannel_GetWeights(void *blendShapeChannelPtr, int32_t index)
{
    Channel *c = blendShapeChannelPtr;
    return index >= 0 && index < c->weights.n ? (float)c->weights.v[index] : 0;
}

API int32_t ExposeShape_GetControlPointsCount(void *shapePtr) { return ((Shape *)shapePtr)->points.n / 4; }

API bool ExposeShape_GetControlPointBuffer(void *shapePtr, double *buffer)
{
    copy_doubles(buffer, &((Shape *)shapePtr)->points);
    return true;
}

API int32_t ExposeShape_GetLayerCount(void *shapePtr) { return ((Shape *)shapePtr)->layer.normals ? 1 : 0; }

API void *ExposeShape_GetLayerAt(void *shapePtr, int32_t index)
{
    return shapePtr && index == 0 ? &((Shape *)shapePtr)->layer : NULL;
}

API void *ExposeLayer_GetNormalsElement(void *ptr)
{
    return ptr ? ((Layer *)ptr)->normals : NULL;
}

/* Returns non-zero when the element holds values. */
API int32_t ExposeLayerElementNormal_CopyToBuffer(void *layerElementNormal, double *buffer, int32_t *references)
{
    Element *e = layerElementNormal;
    if (!e) return 0;
    copy_doubles(buffer, &e->values);
    copy_ints(references, &e->index);
    return e->values.n > 0;
}

API int32_t ExposeLayerElementNormal_GetMappingMode(void *layerElementNormal)
{
    return layerElementNormal ? ((Element *)layerElementNormal)->mapping : 0;
}

API int32_t ExposeLayerElementNormal_GetReferenceMode(void *layerElementNormal)
{
    return layerElementNormal ? ((Element *)layerElementNormal)->reference : 0;
}

/* ---- materials and their texture channels ---- */

NAME_GETTERS(ExposeSurfMat_GetMaterialNameLength, ExposeSurfMat_GetMaterialName)

API int32_t ExposeSurfMat_MaterialClassIdIsFbxSurfacePhong(void *ptr) { return ((Material *)ptr)->phong; }
API int32_t ExposeSurfMat_MaterialClassIdIsFbxSurfaceLambert(void *ptr) { return !((Material *)ptr)->phong; }

API void ExposeSurfMat_GetAmbientColor(void *ptr, float *color) { copy_floats(color, ((Material *)ptr)->ambient, 3); }
API void ExposeSurfMat_GetDiffuseColor(void *ptr, float *color) { copy_floats(color, ((Material *)ptr)->diffuse, 3); }
API void ExposeSurfMat_GetEmissive(void *ptr, float *color) { copy_floats(color, ((Material *)ptr)->emissive, 3); }
API void ExposeSurfMat_GetSpecular(void *ptr, float *color) { copy_floats(color, ((Material *)ptr)->specular, 3); }
API void ExposeSurfMat_GetReflection(void *ptr, float *color) { copy_floats(color, ((Material *)ptr)->reflection, 3); }
API float ExposeSurfMat_GetTransparencyFactor(void *ptr) { return ((Material *)ptr)->transparency; }
API float ExposeSurfMat_GetShininess(void *ptr) { return ((Material *)ptr)->shininess; }
API float ExposeSurfMat_GetSpecularFactor(void *ptr) { return ((Material *)ptr)->specularFactor; }
API float ExposeSurfMat_GetReflectionFactor(void *ptr) { return ((Material *)ptr)->reflectionFactor; }

/* Every material has the four texture channels, set or not. */
API int32_t ExposeSurfMat_GetTextureCount(void *ptr) { return TEX_CHANNELS; }

API void *ExposeSurfMat_GetPropertyAt(void *ptr, int32_t i)
{
    return i >= 0 && i < TEX_CHANNELS ? ((Material *)ptr)->props + i : NULL;
}

API bool ExposeFbxProperty_IsValid(void *ptr) { return ptr != NULL; }
API int32_t ExposeFbxProperty_GetTextureSrcObjectCount(void *ptr) { return ptr && ((Property *)ptr)->texture ? 1 : 0; }
API void *ExposeFbxProperty_GetLayeredTextureGetSrcObject(void *ptr, int32_t i) { return NULL; }

API void *ExposeFbxProperty_GetTextureGetSrcObject(void *ptr, int32_t i)
{
    return ptr && i == 0 ? ((Property *)ptr)->texture : NULL;
}

API void *ExposeFbxProperty_GetTextureType(void *ptr)
{
    return ptr ? (void *)((Property *)ptr)->type : NULL;
}

API void *ExposeFbxProperty_GetTextureAsTextureFile(void *ptr, void *texture) { return texture; }

API void *ExposeFbxProperty_GetFileTextureFileName(void *ptr, void *fileTexture)
{
    return fileTexture ? ((Texture *)fileTexture)->file : NULL;
}
