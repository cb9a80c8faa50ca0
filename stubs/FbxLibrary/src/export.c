/* Stand-in for the native FBX SDK wrapper: the entry points the exporters call (FbxRepresentation's SharpFbx scene and
 * EntitiesExporters' FBXExporter) to build a scene and save it. The animator handle is the scene itself. Names and
 * signatures follow SharpFbx's FbxSdkWrapper.cs; BOOL parameters without [MarshalAs(I1)] are 4 bytes. */
#include "fbx.h"

static Node *node_of(void *cl, uint64_t id)
{
    Node *n = find_node(cl, id);
    if (!n) say(cl, 0, "no node with id %llu", (unsigned long long)id);
    return n;
}

static Mesh *mesh_of(void *cl, uint64_t id)
{
    Node *n = node_of(cl, id);
    if (n && !n->mesh) say(cl, 0, "node %s has no mesh", n->o.name);
    return n ? n->mesh : NULL;
}

/* ---- the animator ---- */

API void *CloneAnimator_New(double fps, double scaleFactor, double mult, const char *clipName)
{
    return scene_new(fps, clipName);
}

API void *CloneAnimator_GetExposeScenePtr(void *cl, bool redirectStdHandles)
{
    return cl;
}

API void CloneAnimator_Destroy(void *cl)
{
    scene_free(cl);
}

API uint64_t CloneAnimator_SetNode(void *cl, uint64_t parentId, const char *nodeName, const char *namespaceName,
                                   int32_t entityGuidHash, int32_t boneType)
{
    Scene *s = cl;
    Node *parent = find_node(s, parentId);
    Node *n = node_new(s, s->nextId, parent ? parent : s->root, nodeName);
    free(n->ns);
    n->ns = dup(namespaceName);
    n->hash = entityGuidHash;
    n->attr = boneType;
    return n->id;
}

API void CloneAnimator_SetNodeTransform(void *cl, uint64_t nodeId, const double *translation, const double *rotationQ,
                                        const double *scale)
{
    Node *n = node_of(cl, nodeId);
    if (!n) return;
    memcpy(n->t, translation, sizeof n->t);
    memcpy(n->q, rotationQ, sizeof n->q);
    memcpy(n->s, scale, sizeof n->s);
}

API void CloneAnimator_SetNodeDOF(void *cl, uint64_t nodeId, int32_t rotationOrder, const double *preRotationQ)
{
    Node *n = find_node(cl, nodeId);
    if (!n) return;
    n->rotOrder = rotationOrder;
    memcpy(n->pre, preRotationQ, sizeof n->pre);
}

API void CloneAnimator_SetSkeletonAtNode(void *cl, uint64_t nodeId, int32_t boneType, double skeletonSize)
{
    Node *n = node_of(cl, nodeId);
    if (!n) return;
    n->attr = boneType;
    n->size = skeletonSize;
}

/* ---- keys: Begin sizes the slots (keeping what is there), SetKey fills one, AddKey appends ---- */

API void CloneAnimator_AddKeyBegin(void *cl, uint64_t nodeId, int32_t numberOfTranslationKeys,
                                   int32_t numberOfRotationKeys, int32_t numberOfScalingKeys)
{
    Node *n = find_node(cl, nodeId);
    int counts[3] = { numberOfTranslationKeys, numberOfRotationKeys, numberOfScalingKeys };
    for (int c = 0; n && c < 3; c++)
        if (counts[c] > n->nkeys[c]) key_slot(n, c, counts[c] - 1);
}

static void set_key(Node *n, int channel, int slot, double timeMS, const double *value, int interp)
{
    Key *k = key_slot(n, channel, slot);
    k->time = timeMS;
    memcpy(k->v, value, (channel == 1 ? 4 : 3) * sizeof(double));
    k->interp = interp;
    k->set = 1;
}

API void CloneAnimator_SetKey(void *cl, uint64_t nodeId, int32_t keyIndex, double timeMS, const double *translation,
                              const double *rotationQ, const double *scale, int32_t interpolationType)
{
    Node *n = node_of(cl, nodeId);
    const double *values[3] = { translation, rotationQ, scale };
    for (int c = 0; n && keyIndex >= 0 && c < 3; c++)
        if (values[c]) set_key(n, c, keyIndex, timeMS, values[c], interpolationType);
}

API void CloneAnimator_AddKey(void *cl, uint64_t nodeId, double timeMS, const double *translation, const double *rotationQ,
                              const double *scale, int32_t interpolationType, bool applyTranslation, bool applyRotation,
                              bool applyScale, bool useConstKeyReducer)
{
    Node *n = node_of(cl, nodeId);
    const double *values[3] = { translation, rotationQ, scale };
    bool apply[3] = { applyTranslation, applyRotation, applyScale };
    for (int c = 0; n && c < 3; c++)
        if (apply[c] && values[c]) set_key(n, c, n->nkeys[c], timeMS, values[c], interpolationType);
}

API void CloneAnimator_AddKeyEnd(void *cl, uint64_t nodeId)
{
}

API void CloneAnimator_AddBlendAnimation(void *cl, uint64_t nodeId, const char *blendName, int32_t blendShapeIndex,
                                         float timeMS, float value)
{
    Node *n = node_of(cl, nodeId);
    if (!n) return;
    n->blendKeys = realloc(n->blendKeys, (n->nblendKeys + 1) * sizeof(BlendKey));
    n->blendKeys[n->nblendKeys++] = (BlendKey){ dup(blendName), blendShapeIndex, timeMS, value };
}

API void CloneAnimator_ConvertPivotAnimation(void *cl, double frameRate, int32_t keyReduce)
{
    /* The stand-in sets no pivots, so there is nothing to convert. */
}

/* ---- meshes ---- */

API void CloneAnimator_CreateTriangleMeshAtNode(void *cl, int32_t noControlPoints, const double *controlPoints,
                                                int32_t noTriangles, const int32_t *triangleVertexToControlPointMap,
                                                uint64_t nodeId)
{
    Node *n = node_of(cl, nodeId);
    if (!n) return;
    Mesh *m = n->mesh = own(cl, sizeof(Mesh), K_MESH, n->o.name);
    add_doubles(&m->points, controlPoints, 4 * noControlPoints);
    add_ints(&m->polys, triangleVertexToControlPointMap, 3 * noTriangles);
}

static Element *copy_element(Scene *s, int mapping, int reference, const double *values, int count, const int *refs, int nrefs)
{
    Element *e = element_new(s, mapping, reference);
    add_doubles(&e->values, values, count);
    add_ints(&e->index, refs, refs ? nrefs : 0);
    return e;
}

API void CloneAnimator_AppendNormalsToMeshAtNode(void *cl, uint64_t nodeId, int32_t mappingMode, int32_t referenceMode,
                                                 int32_t noNormals, const double *normals, const int32_t *referenceMap)
{
    Mesh *m = mesh_of(cl, nodeId);
    if (m) m->layer.normals = copy_element(cl, mappingMode, referenceMode, normals, 4 * noNormals, referenceMap, noNormals);
}

API void CloneAnimator_AppendUVToMeshAtNode(void *cl, uint64_t nodeId, int32_t mappingMode, int32_t referenceMode,
                                            int32_t noTextureCoords, const double *textureCoords, const int32_t *referenceMap)
{
    Mesh *m = mesh_of(cl, nodeId);
    if (m) push(&m->uvs, copy_element(cl, mappingMode, referenceMode, textureCoords, 2 * noTextureCoords, referenceMap, noTextureCoords));
}

/* One cluster a bone; a bone id that names no node drops its cluster. The cluster matrices are the
 * mesh's and the bone's global matrices at bind time (bind_matrix). */
API void CloneAnimator_AppendSkinningToMeshAtNode(void *cl, uint64_t nodeId, int32_t noClusters, const uint64_t *boneNames,
                                                  const int32_t *linkModes, const int32_t *weightCounts,
                                                  const int32_t *controlPointIndex, const double *weights)
{
    Mesh *m = mesh_of(cl, nodeId);
    if (!m) return;
    double meshMatrix[16];
    bind_matrix(cl, find_node(cl, nodeId), meshMatrix);
    m->skins = 1;
    m->clusters = realloc(m->clusters, (m->nclusters + noClusters) * sizeof(Cluster));
    for (int i = 0, offset = 0; i < noClusters; offset += weightCounts[i++]) {
        Node *bone = boneNames[i] ? find_node(cl, boneNames[i]) : NULL;
        if (!bone) { say(cl, 0, "cluster %d of %s has no bone node: dropped", i, m->o.name); continue; }
        Cluster *c = memset(m->clusters + m->nclusters++, 0, sizeof(Cluster));
        c->link = bone->id;
        c->mode = linkModes ? linkModes[i] : 0;
        add_ints(&c->index, controlPointIndex + offset, weightCounts[i]);
        add_doubles(&c->weights, weights + offset, weightCounts[i]);
        memcpy(c->transform, meshMatrix, sizeof meshMatrix);
        bind_matrix(cl, bone, c->linkTransform);
    }
}

/* A bind pose of the mesh node and its bones, as they are posed now; bone id 0 names no node. */
API void CloneAnimator_CreateBindPoseForMesh(void *cl, uint64_t meshNodeName, int32_t noBones, const uint64_t *boneNodeNames)
{
    Node *mesh = node_of(cl, meshNodeName);
    if (!mesh) return;
    Pose *p = pose_new(cl, mesh->o.name, 1);
    double m[16];
    global_matrix(mesh, m);
    pose_add(p, mesh->id, m);
    for (int i = 0; i < noBones; i++) {
        Node *bone = boneNodeNames[i] ? node_of(cl, boneNodeNames[i]) : NULL;
        if (!bone) continue;
        global_matrix(bone, m);
        pose_add(p, bone->id, m);
    }
}

API int32_t CloneAnimator_CreatePose(void *cl, const char *poseName, int32_t isBindPose)
{
    pose_new(cl, poseName, isBindPose != 0);
    return ((Scene *)cl)->poses.n - 1;
}

API void CloneAnimator_AddPoseTransform(void *cl, int32_t poseIndex, uint64_t nodeId, const double *matrix)
{
    Scene *s = cl;
    if (poseIndex >= 0 && poseIndex < s->poses.n) pose_add(s->poses.v[poseIndex], nodeId, matrix);
}

/* Writes <filename>.fbx in the stand-in's text form, whatever the format and version asked for. */
API bool CloneAnimator_Export(void *cl, int32_t fileFormat, const char *filename, const char *fileVersion, bool useUnroll,
                              bool useKeyReducer, bool useResampler, int32_t fps, bool embedMedia)
{
    char *path = malloc(strlen(filename) + 5);
    strcat(strcpy(path, filename), ".fbx");
    int ok = scene_write(cl, path, fileFormat, fileVersion, fps, embedMedia);
    say(cl, !ok, ok ? "exported %s" : "cannot write %s", path);
    free(path);
    return ok;
}

/* ---- the scene ---- */

API void *ExposeScene_FindNodeWithId(void *scenePtr, uint64_t nodeId)
{
    return find_node(scenePtr, nodeId);
}

API void ExposeScene_RemoveNode(void *scenePtr, uint64_t nodeId)
{
    Node *n = find_node(scenePtr, nodeId);
    if (!n || n == ((Scene *)scenePtr)->root) return;
    node_detach(n);
    n->removed = 1;
}

API void *ExposeScene_CreateBlendShape(void *scenePtr, const char *nodeName)
{
    Blend *b = own(scenePtr, sizeof(Blend), K_BLEND, nodeName);
    push(&((Scene *)scenePtr)->blends, b);
    return b;
}

API void *ExposeScene_CreateBlendshapeChannel(void *scenePtr, const char *nodeName)
{
    return own(scenePtr, sizeof(Channel), K_CHANNEL, nodeName);
}

API void *ExposeScene_CreateShape(void *scenePtr, const char *nodeName)
{
    return own(scenePtr, sizeof(Shape), K_SHAPE, nodeName);
}

/* The output log is handed out once: a copy empties it. */
API int32_t ExposeScene_GetOutputFileBufferSize(void *scenePtr)
{
    return scenePtr ? text_size(((Scene *)scenePtr)->out) : 0;
}

API void ExposeScene_CopyOutputFileToBuffer(void *scenePtr, char *buffer, int32_t bufferSize)
{
    Scene *s = scenePtr;
    if (!s) return;
    copy_text(s->out, buffer, bufferSize);
    free(s->out);
    s->out = NULL;
}

/* ---- nodes, meshes, layers ---- */

API void *ExposeNode_GetMesh(void *nodePtr)
{
    return nodePtr ? ((Node *)nodePtr)->mesh : NULL;
}

API void ExposeNode_AddMaterial(void *nodePtr, void *materialPtr)
{
    if (nodePtr && materialPtr) push(&((Node *)nodePtr)->materials, materialPtr);
}

API void SetShadingMode(void *nodePtr, int32_t shadingMode)
{
    if (nodePtr) ((Node *)nodePtr)->shading = shadingMode;
}

API void *ExposeMesh_GetLayerAt(void *meshPtr, int32_t index)
{
    return meshPtr && index == 0 ? &((Mesh *)meshPtr)->layer : NULL;
}

/* Placed on layer 0 at once; eAllSame and eIndexToDirect until set. */
API void *ExposeMesh_NewLayerElementMaterial(void *ptr, const char *name)
{
    Mesh *m = ptr;
    return m->layer.materials = element_new(m->o.scene, 5, 2);
}

API int32_t ExposeMesh_AddDeformer(void *ptr, void *blendShapePtr)
{
    Mesh *m = ptr;
    push(&m->deformers, blendShapePtr);
    return m->deformers.n - 1;
}

API void *ExposeLayer_SetMaterials(void *ptr, void *elementMaterialPtr)
{
    return ((Layer *)ptr)->materials = elementMaterialPtr;
}

API void ExposeElementMaterial_SetMappingMode(void *layerElementMaterialPtr, int32_t mapping)
{
    ((Element *)layerElementMaterialPtr)->mapping = mapping;
}

API void ExposeElementMaterial_SetReferenceMode(void *layerElementMaterialPtr, int32_t reference)
{
    ((Element *)layerElementMaterialPtr)->reference = reference;
}

API void ExposeElementMaterial_AddToIndexArray(void *layerElementMaterialPtr, int32_t materialIndex)
{
    add_ints(&((Element *)layerElementMaterialPtr)->index, &materialIndex, 1);
}

/* ---- materials and textures ---- */

API void *ExposeSurfaceMaterialLambert_New(void *scenePtr, const char *name) { return material_new(scenePtr, name, 0); }
API void *ExposeSurfaceMaterialPhong_New(void *scenePtr, const char *name) { return material_new(scenePtr, name, 1); }

#define COLOR_SETTER(fn, field) API void fn(void *materialPtr, const float *color) { memcpy(((Material *)materialPtr)->field, color, 3 * sizeof(float)); }
#define FACTOR_SETTER(fn, field) API void fn(void *materialPtr, float factor) { ((Material *)materialPtr)->field = factor; }
COLOR_SETTER(ExposeSurfaceMaterialLambert_SetAmbient, ambient)
COLOR_SETTER(ExposeSurfaceMaterialLambert_SetDiffuse, diffuse)
COLOR_SETTER(ExposeSurfaceMaterialLambert_SetEmissive, emissive)
FACTOR_SETTER(ExposeSurfaceMaterialLambert_SetTransparencyFactor, transparency)
COLOR_SETTER(ExposeSurfaceMaterialPhong_SetAmbient, ambient)
COLOR_SETTER(ExposeSurfaceMaterialPhong_SetDiffuse, diffuse)
COLOR_SETTER(ExposeSurfaceMaterialPhong_SetEmissive, emissive)
COLOR_SETTER(ExposeSurfaceMaterialPhong_SetSpecular, specular)
COLOR_SETTER(ExposeSurfaceMaterialPhong_SetReflection, reflection)
FACTOR_SETTER(ExposeSurfaceMaterialPhong_SetTransparencyFactor, transparency)
FACTOR_SETTER(ExposeSurfaceMaterialPhong_SetShininess, shininess)
FACTOR_SETTER(ExposeSurfaceMaterialPhong_SetSpecularFactor, specularFactor)
FACTOR_SETTER(ExposeSurfaceMaterialPhong_SetReflectionFactor, reflectionFactor)

/* The material may be NULL (neither Lambert nor Phong): then nothing is set. */
#define TEXTURE_SETTER(fn, channel) \
    API void fn(void *ptr, void *texturePtr, bool isPhong, bool isLambert) { if (ptr) ((Material *)ptr)->props[channel].texture = texturePtr; }
TEXTURE_SETTER(ExposeSurfMat_SetBaseTexture, TEX_DIFFUSE)
TEXTURE_SETTER(ExposeSurfMat_SetEmissiveTexture, TEX_EMISSIVE)
TEXTURE_SETTER(ExposeSurfMat_SetNormalTexture, TEX_NORMAL)
TEXTURE_SETTER(ExposeSurfMat_SetSpecularTexture, TEX_SPECULAR)

API void *ExposeFbxFileTexture_New(void *scenePtr, const char *name)
{
    Texture *t = own(scenePtr, sizeof(Texture), K_TEXTURE, name);
    t->file = dup("");
    t->s[0] = t->s[1] = 1;
    push(&((Scene *)scenePtr)->textures, t);
    return t;
}

API void ExposeFbxFileTexture_SetFileName(void *fileTexturePtr, const char *filename)
{
    Texture *t = fileTexturePtr;
    free(t->file);
    t->file = dup(filename);
}

#define TEXTURE_INT(fn, field) API void fn(void *fileTexturePtr, int32_t value) { ((Texture *)fileTexturePtr)->field = value; }
#define TEXTURE_PAIR(fn, field) API void fn(void *fileTexturePtr, const float *values) { memcpy(((Texture *)fileTexturePtr)->field, values, 2 * sizeof(float)); }
TEXTURE_INT(ExposeFbxFileTexture_SetTextureUse, use)
TEXTURE_INT(ExposeFbxFileTexture_SetMappingType, mapping)
TEXTURE_INT(ExposeFbxFileTexture_SetMaterialUse, materialUse)
TEXTURE_INT(ExposeFbxFileTexture_SetSwapUV, swapUV)
TEXTURE_PAIR(ExposeFbxFileTexture_SetTranslation, t)
TEXTURE_PAIR(ExposeFbxFileTexture_SetScale, s)
TEXTURE_PAIR(ExposeFbxFileTexture_SetRotation, r)

/* ---- blend shapes ---- */

API void ExposeShape_InitControlPoints(void *shapePtr, int32_t index)
{
    Shape *sh = shapePtr;
    sh->count = index;
    sh->points.n = 0;
    add_doubles(&sh->points, NULL, 4 * index);
}

/* Without indices the buffer holds every control point. */
API void ExposeShape_SetControlPointBuffer(void *shapePtr, const double *buffer, int32_t numberOfIndices, const int32_t *indices)
{
    Shape *sh = shapePtr;
    for (int i = 0; i < (indices ? numberOfIndices : sh->count); i++) {
        int at = indices ? indices[i] : i;
        if (at >= 0 && at < sh->count) memcpy(sh->points.v + 4 * at, buffer + 4 * i, 4 * sizeof(double));
    }
}

API void *ExposeShape_CreateElementNormal(void *shapePtr)
{
    Shape *sh = shapePtr;
    return sh->layer.normals = element_new(sh->o.scene, 0, 0);
}

API int32_t ExposeLayerElementNormal_SetMappingMode(void *layerElementNormal, int32_t mode)
{
    ((Element *)layerElementNormal)->mapping = mode;
    return 1;
}

API int32_t ExposeLayerElementNormal_SetReferenceMode(void *layerElementNormal, int32_t mode)
{
    ((Element *)layerElementNormal)->reference = mode;
    return 1;
}

API int32_t ExposeLayerElementNormal_CopyFromBuffer(void *layerElementNormal, int32_t count, const double *buffer,
                                                    int32_t referenceCount, const int32_t *references)
{
    Element *e = layerElementNormal;
    e->values.n = e->index.n = 0;
    add_doubles(&e->values, buffer, buffer ? 4 * count : 0);
    add_ints(&e->index, references, references ? referenceCount : 0);
    return 1;
}

API bool ExposeBlendshapeChannel_AddTargetShape(void *blendShapeChannelPtr, void *shapePtr, double fullDeformPercent, bool isAbsolute)
{
    Channel *c = blendShapeChannelPtr;
    int absolute = isAbsolute;
    push(&c->shapes, shapePtr);
    add_doubles(&c->weights, &fullDeformPercent, 1);
    add_ints(&c->absolute, &absolute, 1);
    return true;
}

API void ExposeBlendshapeChannel_SetDeformValue(void *blendShapeChannelPtr, double value)
{
    ((Channel *)blendShapeChannelPtr)->deform = value;
}

API void ExposeBlendshapeChannel_SetWeightsCount(void *blendShapeChannelPtr, int32_t value)
{
    ((Channel *)blendShapeChannelPtr)->weightsCount = value;
}

API bool ExposeBlendshape_AddBlendshapeChannel(void *blendshapePtr, void *channelPtr)
{
    push(&((Blend *)blendshapePtr)->channels, channelPtr);
    return true;
}
