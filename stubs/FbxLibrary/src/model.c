/* Stand-in for the native FBX SDK wrapper: the in-memory scene behind every handle (see fbx.h), its
 * logs, and the transform math (local S*R*T matrices, globals, keys evaluated at a time). */
#include "fbx.h"
#include <math.h>
#include <stdarg.h>

void *own(Scene *s, size_t size, int kind, const char *name)
{
    Obj *o = calloc(1, size);
    o->scene = s;
    o->kind = kind;
    o->name = dup(name);
    o->next = s->objects;
    s->objects = o;
    return o;
}

char *dup(const char *text)
{
    return strdup(text ? text : "");
}

void push(Ptrs *p, void *item)
{
    if (p->n == p->cap) p->v = realloc(p->v, (p->cap = p->cap ? p->cap * 2 : 8) * sizeof(void *));
    p->v[p->n++] = item;
}

void add_doubles(Doubles *d, const double *v, int n)
{
    if (n <= 0) return;
    if (d->n + n > d->cap) d->v = realloc(d->v, (d->cap = (d->n + n) * 2) * sizeof(double));
    if (v) memcpy(d->v + d->n, v, n * sizeof(double)); else memset(d->v + d->n, 0, n * sizeof(double));
    d->n += n;
}

void add_ints(Ints *d, const int *v, int n)
{
    if (n <= 0) return;
    if (d->n + n > d->cap) d->v = realloc(d->v, (d->cap = (d->n + n) * 2) * sizeof(int));
    if (v) memcpy(d->v + d->n, v, n * sizeof(int)); else memset(d->v + d->n, 0, n * sizeof(int));
    d->n += n;
}

/* Appends a line to the scene's output (error = 0) or error log. */
void say(Scene *s, int error, const char *fmt, ...)
{
    char line[1024];
    va_list args;
    va_start(args, fmt);
    vsnprintf(line, sizeof line, fmt, args);
    va_end(args);
    char **log = error ? &s->err : &s->out;
    size_t old = *log ? strlen(*log) : 0;
    *log = realloc(*log, old + strlen(line) + 2);
    strcpy(*log + old, line);
    strcat(*log, "\n");
}

/* Log and message sizes count the terminator; an empty text has size 0. */
int text_size(const char *text)
{
    return text && *text ? (int)strlen(text) + 1 : 0;
}

void copy_text(const char *text, char *buffer, int size)
{
    if (buffer && size > 0) snprintf(buffer, size, "%s", text ? text : "");
}

Scene *scene_new(double fps, const char *clip)
{
    Scene *s = calloc(1, sizeof(Scene));
    s->fps = fps;
    s->nextId = 1;
    s->stack.name = dup(clip);
    s->layer.name = dup("BaseLayer");
    s->stack.scene = s->layer.scene = s;
    s->root = node_new(s, 0, NULL, "RootNode");
    return s;
}

static void drop_curves(Node *n)
{
    for (int i = 0; i < 9; i++) {
        if (n->curves[i]) free(n->curves[i]->keys);
        free(n->curves[i]);
        n->curves[i] = NULL;
    }
}

void scene_free(Scene *s)
{
    if (!s) return;
    for (Obj *o = s->objects, *next; o; o = next) {
        next = o->next;
        if (o->kind == K_NODE) {
            Node *n = (Node *)o;
            free(n->ns); free(n->children.v); free(n->materials.v);
            for (int c = 0; c < 3; c++) { free(n->keys[c]); free(n->sorted[c]); }
            drop_curves(n);
            for (int i = 0; i < n->nblendKeys; i++) free(n->blendKeys[i].name);
            free(n->blendKeys);
        } else if (o->kind == K_MESH) {
            Mesh *m = (Mesh *)o;
            free(m->points.v); free(m->polys.v); free(m->uvs.v); free(m->deformers.v);
            for (int i = 0; i < m->nclusters; i++) { free(m->clusters[i].index.v); free(m->clusters[i].weights.v); }
            free(m->clusters);
        } else if (o->kind == K_ELEMENT) { free(((Element *)o)->values.v); free(((Element *)o)->index.v); }
        else if (o->kind == K_TEXTURE) free(((Texture *)o)->file);
        else if (o->kind == K_BLEND) free(((Blend *)o)->channels.v);
        else if (o->kind == K_CHANNEL) {
            Channel *c = (Channel *)o;
            free(c->shapes.v); free(c->weights.v); free(c->absolute.v);
        } else if (o->kind == K_SHAPE) free(((Shape *)o)->points.v);
        else if (o->kind == K_POSE) { free(((Pose *)o)->ids); free(((Pose *)o)->matrices); }
        free(o->name);
        free(o);
    }
    free(s->nodes.v); free(s->materials.v); free(s->textures.v); free(s->blends.v); free(s->poses.v);
    free(s->stack.name); free(s->layer.name); free(s->out); free(s->err);
    free(s);
}

Node *node_new(Scene *s, uint64_t id, Node *parent, const char *name)
{
    Node *n = own(s, sizeof(Node), K_NODE, name);
    n->id = id;
    n->ns = dup("");
    n->attr = n->rotOrder = -1;
    n->size = 100;
    n->q[3] = n->pre[3] = n->s[0] = n->s[1] = n->s[2] = 1;
    n->parent = parent;
    if (parent) push(&parent->children, n);
    if (id) push(&s->nodes, n);
    if (id >= s->nextId) s->nextId = id + 1;
    return n;
}

/* Id 0 is the scene root; removed nodes are no longer found. */
Node *find_node(Scene *s, uint64_t id)
{
    if (id == 0) return s->root;
    Node *n = id <= (uint64_t)s->nodes.n ? s->nodes.v[id - 1] : NULL;
    if (!n || n->id != id)
        for (int i = 0; i < s->nodes.n && (!n || n->id != id); i++) n = s->nodes.v[i];
    return n && n->id == id && !n->removed ? n : NULL;
}

/* Takes the node out of the tree; its children move up to its parent. */
void node_detach(Node *n)
{
    Node *p = n->parent;
    if (!p) return;
    for (int i = 0; i < p->children.n; i++)
        if (p->children.v[i] == n) { memmove(p->children.v + i, p->children.v + i + 1, (p->children.n - i - 1) * sizeof(void *)); p->children.n--; break; }
    for (int i = 0; i < n->children.n; i++) { Node *c = n->children.v[i]; c->parent = p; push(&p->children, c); }
    n->children.n = 0;
    n->parent = NULL;
}

/* The key slot, grown as needed; the node's time order and curves are rebuilt on the next read. */
Key *key_slot(Node *n, int channel, int slot)
{
    if (slot >= n->nkeys[channel]) {
        n->keys[channel] = realloc(n->keys[channel], (slot + 1) * sizeof(Key));
        memset(n->keys[channel] + n->nkeys[channel], 0, (slot + 1 - n->nkeys[channel]) * sizeof(Key));
        n->nkeys[channel] = slot + 1;
    }
    n->dirty = 1;
    drop_curves(n);
    return n->keys[channel] + slot;
}

static void sort_keys(Node *n)
{
    if (!n->dirty) return;
    for (int c = 0; c < 3; c++) {
        int k = 0, *o = n->sorted[c] = realloc(n->sorted[c], (n->nkeys[c] + 1) * sizeof(int));
        for (int i = 0; i < n->nkeys[c]; i++) {
            if (!n->keys[c][i].set) continue;
            int j = k++;
            for (; j > 0 && n->keys[c][o[j - 1]].time > n->keys[c][i].time; j--) o[j] = o[j - 1];
            o[j] = i;
        }
        n->nsorted[c] = k;
    }
    n->dirty = 0;
}

static int tree_has_keys(Node *n)
{
    for (int c = 0; c < 3; c++)
        for (int i = 0; i < n->nkeys[c]; i++)
            if (n->keys[c][i].set) return 1;
    for (int i = 0; i < n->children.n; i++)
        if (tree_has_keys(n->children.v[i])) return 1;
    return 0;
}

int has_keys(Scene *s)
{
    return tree_has_keys(s->root);
}

/* ---- math ---- */

static void quat_mul(const double a[4], const double b[4], double r[4])
{
    double x = a[3] * b[0] + a[0] * b[3] + a[1] * b[2] - a[2] * b[1];
    double y = a[3] * b[1] + a[1] * b[3] + a[2] * b[0] - a[0] * b[2];
    double z = a[3] * b[2] + a[2] * b[3] + a[0] * b[1] - a[1] * b[0];
    double w = a[3] * b[3] - a[0] * b[0] - a[1] * b[1] - a[2] * b[2];
    r[0] = x; r[1] = y; r[2] = z; r[3] = w;
}

static void mat_mul(const double a[16], const double b[16], double r[16])
{
    double t[16];
    for (int i = 0; i < 4; i++)
        for (int j = 0; j < 4; j++)
            t[i * 4 + j] = a[i * 4] * b[j] + a[i * 4 + 1] * b[4 + j] + a[i * 4 + 2] * b[8 + j] + a[i * 4 + 3] * b[12 + j];
    memcpy(r, t, sizeof t);
}

/* S*R*T for row vectors, R as System.Numerics builds it from a quaternion. */
static void srt(const double t[3], const double q[4], const double s[3], double m[16])
{
    double len = sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2] + q[3] * q[3]);
    double x = q[0] / len, y = q[1] / len, z = q[2] / len, w = q[3] / len;
    double r[9] = {
        1 - 2 * (y * y + z * z), 2 * (x * y + w * z), 2 * (x * z - w * y),
        2 * (x * y - w * z), 1 - 2 * (x * x + z * z), 2 * (y * z + w * x),
        2 * (x * z + w * y), 2 * (y * z - w * x), 1 - 2 * (x * x + y * y) };
    for (int i = 0; i < 3; i++) {
        for (int j = 0; j < 3; j++) m[i * 4 + j] = r[i * 3 + j] * s[i];
        m[i * 4 + 3] = 0;
        m[12 + i] = t[i];
    }
    m[15] = 1;
}

static void slerp(const double a[4], const double b[4], double f, double r[4])
{
    double d = a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3], sign = d < 0 ? -1 : 1, wa = 1 - f, wb = f;
    d *= sign;
    if (d < 0.9995) {
        double angle = acos(d), sn = sin(angle);
        wa = sin((1 - f) * angle) / sn;
        wb = sin(f * angle) / sn;
    }
    for (int i = 0; i < 4; i++) r[i] = wa * a[i] + sign * wb * b[i];
}

/* Value of a key channel at a time: held before the first and after the last key, held through a
 * constant key (interpolation 1), otherwise linear (slerp for rotations). A time within half a
 * millisecond of a key (as its curve reports it, in whole ms) reads that key. No keys: out is kept. */
static void eval_channel(Node *n, int c, double ms, double *out)
{
    sort_keys(n);
    int k = n->nsorted[c], *o = n->sorted[c], dims = c == 1 ? 4 : 3, lo = 0, hi = k - 1;
    if (!k) return;
    Key *keys = n->keys[c], *a, *b = NULL;
    while (lo < hi) {
        int mid = (lo + hi + 1) / 2;
        if (keys[o[mid]].time <= ms + 0.5) lo = mid; else hi = mid - 1;
    }
    a = keys + o[lo];
    if (ms > a->time + 0.5 && lo + 1 < k && a->interp != 1) b = keys + o[lo + 1];
    if (!b) { memcpy(out, a->v, dims * sizeof(double)); return; }
    double f = (ms - a->time) / (b->time - a->time);
    if (c == 1) slerp(a->v, b->v, f, out);
    else for (int i = 0; i < 3; i++) out[i] = a->v[i] + (b->v[i] - a->v[i]) * f;
}

/* The local matrix: the set transform, or the keys evaluated at ms; the pre-rotation applies while
 * the node's rotation order is set (SetNodeDOF with order >= 0). */
void local_matrix(Node *n, double ms, int animated, double m[16])
{
    double t[3], q[4], s[3];
    memcpy(t, n->t, sizeof t); memcpy(q, n->q, sizeof q); memcpy(s, n->s, sizeof s);
    if (animated) { eval_channel(n, 0, ms, t); eval_channel(n, 1, ms, q); eval_channel(n, 2, ms, s); }
    if (n->rotOrder >= 0) quat_mul(n->pre, q, q);
    srt(t, q, s, m);
}

void global_matrix(Node *n, double m[16])
{
    double p[16];
    local_matrix(n, 0, 0, m);
    for (Node *a = n->parent; a; a = a->parent) {
        local_matrix(a, 0, 0, p);
        mat_mul(m, p, m);
    }
}

/* Rotation keys read as XYZ Euler degrees. */
static double euler(const double q[4], int axis)
{
    double x = q[0], y = q[1], z = q[2], w = q[3], sy = 2 * (w * y - z * x);
    double r = axis == 0 ? atan2(2 * (w * x + y * z), 1 - 2 * (x * x + y * y))
             : axis == 1 ? asin(sy > 1 ? 1 : sy < -1 ? -1 : sy)
             : atan2(2 * (w * z + x * y), 1 - 2 * (y * y + z * z));
    return r * 180 / 3.14159265358979323846;
}

/* One axis of a node's translation (0), rotation (1) or scale (2) keys as a curve; NULL without keys. */
Curve *node_curve(Node *n, int channel, int axis)
{
    sort_keys(n);
    Curve **slot = n->curves + channel * 3 + axis;
    if (*slot || !n->nsorted[channel]) return *slot;
    Curve *c = *slot = calloc(1, sizeof(Curve));
    c->n = n->nsorted[channel];
    c->keys = calloc(c->n, sizeof(CurveKey));
    for (int i = 0; i < c->n; i++) {
        Key *k = n->keys[channel] + n->sorted[channel][i];
        c->keys[i].ms = llround(k->time);
        c->keys[i].value = (float)(channel == 1 ? euler(k->v, axis) : k->v[axis]);
    }
    return c;
}

Pose *pose_new(Scene *s, const char *name, int bind)
{
    Pose *p = own(s, sizeof(Pose), K_POSE, name);
    p->bind = bind;
    push(&s->poses, p);
    return p;
}

void pose_add(Pose *p, uint64_t id, const double m[16])
{
    if (p->n == p->cap) {
        p->cap = p->cap ? p->cap * 2 : 8;
        p->ids = realloc(p->ids, p->cap * sizeof(uint64_t));
        p->matrices = realloc(p->matrices, p->cap * 16 * sizeof(double));
    }
    p->ids[p->n] = id;
    memcpy(p->matrices + 16 * p->n++, m, 16 * sizeof(double));
}

/* A node's global matrix at bind time: from the last bind pose that holds it, else its current one. */
void bind_matrix(Scene *s, Node *n, double m[16])
{
    for (int i = s->poses.n - 1; i >= 0; i--) {
        Pose *p = s->poses.v[i];
        for (int j = 0; p->bind && j < p->n; j++)
            if (p->ids[j] == n->id) { memcpy(m, p->matrices + 16 * j, 16 * sizeof(double)); return; }
    }
    global_matrix(n, m);
}

Element *element_new(Scene *s, int mapping, int reference)
{
    Element *e = own(s, sizeof(Element), K_ELEMENT, "");
    e->mapping = mapping;
    e->reference = reference;
    return e;
}

Material *material_new(Scene *s, const char *name, int phong)
{
    static const char *types[TEX_CHANNELS] = { "DiffuseColor", "EmissiveColor", "NormalMap", "SpecularColor" };
    Material *m = own(s, sizeof(Material), K_MATERIAL, name);
    m->phong = phong;
    for (int i = 0; i < TEX_CHANNELS; i++) m->props[i].type = types[i];
    push(&s->materials, m);
    return m;
}
