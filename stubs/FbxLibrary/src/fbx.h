/* Stand-in for the native FBX SDK wrapper "FbxLibrary" that SharpFbx's FbxSdkWrapper.cs binds (not in this
 * repository, and no package serves it). It exports only the flat C functions the project's FBX jobs
 * reach, over one plain in-memory scene: nodes, meshes and their layer elements, skins and clusters,
 * poses, materials and textures, blend shapes, and animation keys. What is set reads back. A scene is
 * saved as a plain text file of this stand-in's own (text.c), not as a real FBX file, and read back
 * from that same form.
 *
 * Conventions of the binding: vectors and quaternions are flat double arrays (quaternion x, y, z, w),
 * a matrix is 16 doubles row-major in System.Numerics layout (translation in 12..14, local = S*R*T),
 * positions are in centimetres, node ids are uint64 with 0 meaning "none" (the scene root). */
#ifndef FBX_STANDIN_H
#define FBX_STANDIN_H

#define _POSIX_C_SOURCE 200809L
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define API __attribute__((visibility("default")))

typedef struct { double *v; int n, cap; } Doubles;
typedef struct { int *v; int n, cap; } Ints;
typedef struct { void **v; int n, cap; } Ptrs;

/* Every object a scene hands out starts with Obj and is freed with the scene. */
enum Kind { K_NODE, K_MESH, K_ELEMENT, K_MATERIAL, K_TEXTURE, K_BLEND, K_CHANNEL, K_SHAPE, K_POSE, K_STATUS };
typedef struct Obj { struct Obj *next; struct Scene *scene; int kind; char *name; } Obj;

/* A layer element: normals (4 doubles a value), UVs (2 a value) or material indices (index only). */
typedef struct { Obj o; int mapping, reference; Doubles values; Ints index; } Element;
typedef struct { Element *normals, *materials; } Layer;

typedef struct { double time; double v[4]; int interp, set; } Key;      /* time in ms */
typedef struct { int64_t ms; float value; } CurveKey;
typedef struct { int n; CurveKey *keys; } Curve;             /* owned by its node */
typedef struct { char *name; int index; float time, value; } BlendKey;

typedef struct { uint64_t link; int mode; Ints index; Doubles weights; double transform[16], linkTransform[16]; } Cluster;

typedef struct Mesh {
    Obj o;
    Doubles points;             /* control points, 4 doubles each */
    Ints polys;                 /* triangles, 3 control point indices each */
    Layer layer;
    Ptrs uvs;                   /* Element* */
    int skins, nclusters;
    Cluster *clusters;
    Ptrs deformers;             /* Blend* */
} Mesh;

typedef struct Node {
    Obj o;
    uint64_t id;
    char *ns;
    int hash, attr, rotOrder, shading, removed, dirty;   /* attr: skeleton type 0..3, -1 none */
    double size, t[3], q[4], s[3], pre[4];
    struct Node *parent;
    Ptrs children, materials;
    Mesh *mesh;
    Key *keys[3]; int nkeys[3];                          /* translation, rotation, scale slots */
    int *sorted[3], nsorted[3];                          /* set slots in time order */
    Curve *curves[9];
    BlendKey *blendKeys; int nblendKeys;
} Node;

enum { TEX_DIFFUSE, TEX_EMISSIVE, TEX_NORMAL, TEX_SPECULAR, TEX_CHANNELS };
typedef struct Texture {
    Obj o; char *file; int use, mapping, materialUse, swapUV; float t[2], s[2], r[2];
} Texture;
typedef struct { const char *type; Texture *texture; } Property;
typedef struct {
    Obj o; int phong;
    float ambient[3], diffuse[3], emissive[3], specular[3], reflection[3];
    float transparency, shininess, specularFactor, reflectionFactor;
    Property props[TEX_CHANNELS];
} Material;

typedef struct { Obj o; Ptrs channels; } Blend;
typedef struct { Obj o; double deform; int weightsCount; Ptrs shapes; Doubles weights; Ints absolute; } Channel;
typedef struct { Obj o; int count; Doubles points; Layer layer; } Shape;

typedef struct { Obj o; int bind, n, cap; uint64_t *ids; double *matrices; } Pose;

typedef struct Scene {
    Obj *objects;
    Node *root;
    Ptrs nodes, materials, textures, blends, poses;
    uint64_t nextId;
    double fps;
    Obj stack, layer;           /* the one animation stack (named after the clip) and its layer */
    char *out, *err;            /* what the wrapper would print, and its errors */
} Scene;

/* model.c */
void *own(Scene *s, size_t size, int kind, const char *name);
char *dup(const char *text);
void push(Ptrs *p, void *item);
void add_doubles(Doubles *d, const double *v, int n);
void add_ints(Ints *d, const int *v, int n);
void say(Scene *s, int error, const char *fmt, ...);
int text_size(const char *text);
void copy_text(const char *text, char *buffer, int size);
Scene *scene_new(double fps, const char *clip);
void scene_free(Scene *s);
Node *node_new(Scene *s, uint64_t id, Node *parent, const char *name);
Node *find_node(Scene *s, uint64_t id);
void node_detach(Node *n);
Key *key_slot(Node *n, int channel, int slot);
int has_keys(Scene *s);
void local_matrix(Node *n, double ms, int animated, double m[16]);
void global_matrix(Node *n, double m[16]);
Curve *node_curve(Node *n, int channel, int axis);
Pose *pose_new(Scene *s, const char *name, int bind);
void pose_add(Pose *p, uint64_t id, const double m[16]);
void bind_matrix(Scene *s, Node *n, double m[16]);
Element *element_new(Scene *s, int mapping, int reference);
Material *material_new(Scene *s, const char *name, int phong);

/* text.c */
int scene_write(Scene *s, const char *path, int format, const char *version, int fps, int embed);
Scene *scene_read(const char *path);

#endif
