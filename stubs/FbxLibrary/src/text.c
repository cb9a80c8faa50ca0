/* Stand-in for the native FBX SDK wrapper: the file a scene is saved to and loaded from. It is the
 * stand-in's own plain text, not FBX. The first line says so; then one line an object, property or
 * key, where strings come last on a line, start with '"' and carry spaces, '%' and control bytes as
 * %XX:
 *   scene <fps> <format> <embed> "<version> "<clip>
 *   texture <use> <mapping> <materialUse> <swapUV> <t u v> <s u v> <r u v> "<name> "<file>
 *   material <phong> "<name>       color <0 ambient..4 reflection> r g b
 *                                  factors <transparency> <shininess> <specular> <reflection>
 *                                  map <0 diffuse, 1 emissive, 2 normal, 3 specular> <texture>
 *   blendshape "<name>   channel <deform> <weightsCount> "<name>   shape <weight> <absolute> "<name>
 *   sp x y z w (shape point)
 *   node <id> <parent> <skeleton type> <hash> <size> <rotation order> <shading> "<name> "<namespace>
 *   T x y z   R x y z w   S x y z   pre x y z w
 *   key <0 T, 1 R, 2 S> <slot> <ms> <interpolation> <values>   blendkey <index> <ms> <value> "<name>
 *   use <material>   mesh <skins>   cp x y z w   tri a b c
 *   normals|uvset|materials <mapping> <reference>, then v <values> and i <index> lines
 *   cluster <bone id> <link mode>   cm <16>   clm <16>   w <control point> <weight>
 *   deformer <blendshape>   pose <bind> "<name>   pn <node id> <16>
 * Textures, materials and blend shapes are numbered in file order; nodes come parents first. */
#include "fbx.h"
#include <locale.h>

static const char HEADER[] = "# FbxLibrary stand-in scene: written by a stand-in for the native FBX SDK wrapper, not a real FBX file";

static void put_text(FILE *f, const char *text)
{
    fputs(" \"", f);
    for (const unsigned char *c = (const unsigned char *)text; *c; c++)
        if (*c <= ' ' || *c == '%' || *c == 127) fprintf(f, "%%%02X", *c); else fputc(*c, f);
}

static void put_line(FILE *f, const char *tag, const double *v, int n)
{
    fputs(tag, f);
    for (int i = 0; i < n; i++) fprintf(f, " %.17g", v[i]);
    fputc('\n', f);
}

static void put_floats(FILE *f, const char *tag, int first, const float *v, int n)
{
    fprintf(f, "%s %d", tag, first);
    for (int i = 0; i < n; i++) fprintf(f, " %.9g", v[i]);
    fputc('\n', f);
}

static int index_of(Ptrs *p, void *item)
{
    for (int i = 0; i < p->n; i++)
        if (p->v[i] == item) return i;
    return -1;
}

static void put_element(FILE *f, const char *tag, Element *e, int stride)
{
    if (!e) return;
    fprintf(f, "%s %d %d\n", tag, e->mapping, e->reference);
    for (int i = 0; stride && i + stride <= e->values.n; i += stride) put_line(f, "v", e->values.v + i, stride);
    for (int i = 0; i < e->index.n; i++) fprintf(f, "i %d\n", e->index.v[i]);
}

static void put_mesh(FILE *f, Scene *s, Mesh *m)
{
    fprintf(f, "mesh %d\n", m->skins);
    for (int i = 0; i + 4 <= m->points.n; i += 4) put_line(f, "cp", m->points.v + i, 4);
    for (int i = 0; i + 3 <= m->polys.n; i += 3) fprintf(f, "tri %d %d %d\n", m->polys.v[i], m->polys.v[i + 1], m->polys.v[i + 2]);
    put_element(f, "normals", m->layer.normals, 4);
    for (int i = 0; i < m->uvs.n; i++) put_element(f, "uvset", m->uvs.v[i], 2);
    put_element(f, "materials", m->layer.materials, 0);
    for (int i = 0; i < m->nclusters; i++) {
        Cluster *c = m->clusters + i;
        fprintf(f, "cluster %llu %d\n", (unsigned long long)c->link, c->mode);
        put_line(f, "cm", c->transform, 16);
        put_line(f, "clm", c->linkTransform, 16);
        for (int j = 0; j < c->index.n; j++) fprintf(f, "w %d %.17g\n", c->index.v[j], c->weights.v[j]);
    }
    for (int i = 0; i < m->deformers.n; i++) fprintf(f, "deformer %d\n", index_of(&s->blends, m->deformers.v[i]));
}

static void put_node(FILE *f, Scene *s, Node *n)
{
    if (n != s->root) {
        fprintf(f, "node %llu %llu %d %d %.17g %d %d", (unsigned long long)n->id, (unsigned long long)n->parent->id,
                n->attr, n->hash, n->size, n->rotOrder, n->shading);
        put_text(f, n->o.name);
        put_text(f, n->ns);
        fputc('\n', f);
        put_line(f, "T", n->t, 3);
        put_line(f, "R", n->q, 4);
        put_line(f, "S", n->s, 3);
        put_line(f, "pre", n->pre, 4);
        for (int c = 0; c < 3; c++)
            for (int i = 0; i < n->nkeys[c]; i++) {
                Key *k = n->keys[c] + i;
                if (!k->set) continue;
                fprintf(f, "key %d %d %.17g %d", c, i, k->time, k->interp);
                put_line(f, "", k->v, c == 1 ? 4 : 3);
            }
        for (int i = 0; i < n->nblendKeys; i++) {
            BlendKey *b = n->blendKeys + i;
            fprintf(f, "blendkey %d %.9g %.9g", b->index, b->time, b->value);
            put_text(f, b->name);
            fputc('\n', f);
        }
        for (int i = 0; i < n->materials.n; i++) fprintf(f, "use %d\n", index_of(&s->materials, n->materials.v[i]));
        if (n->mesh) put_mesh(f, s, n->mesh);
    }
    for (int i = 0; i < n->children.n; i++) put_node(f, s, n->children.v[i]);
}

static void put_scene(FILE *f, Scene *s, int format, const char *version, int fps, int embed)
{
    fprintf(f, "%s\nscene %d %d %d", HEADER, fps, format, embed);
    put_text(f, version);
    put_text(f, s->stack.name);
    fputc('\n', f);
    for (int i = 0; i < s->textures.n; i++) {
        Texture *t = s->textures.v[i];
        fprintf(f, "texture %d %d %d %d %.9g %.9g %.9g %.9g %.9g %.9g", t->use, t->mapping, t->materialUse, t->swapUV,
                t->t[0], t->t[1], t->s[0], t->s[1], t->r[0], t->r[1]);
        put_text(f, t->o.name);
        put_text(f, t->file);
        fputc('\n', f);
    }
    for (int i = 0; i < s->materials.n; i++) {
        Material *m = s->materials.v[i];
        fprintf(f, "material %d", m->phong);
        put_text(f, m->o.name);
        fputc('\n', f);
        float *colors[5] = { m->ambient, m->diffuse, m->emissive, m->specular, m->reflection };
        for (int c = 0; c < 5; c++) put_floats(f, "color", c, colors[c], 3);
        fprintf(f, "factors %.9g %.9g %.9g %.9g\n", m->transparency, m->shininess, m->specularFactor, m->reflectionFactor);
        for (int c = 0; c < TEX_CHANNELS; c++)
            if (m->props[c].texture) fprintf(f, "map %d %d\n", c, index_of(&s->textures, m->props[c].texture));
    }
    for (int i = 0; i < s->blends.n; i++) {
        Blend *b = s->blends.v[i];
        fprintf(f, "blendshape");
        put_text(f, b->o.name);
        fputc('\n', f);
        for (int j = 0; j < b->channels.n; j++) {
            Channel *c = b->channels.v[j];
            fprintf(f, "channel %.17g %d", c->deform, c->weightsCount);
            put_text(f, c->o.name);
            fputc('\n', f);
            for (int k = 0; k < c->shapes.n; k++) {
                Shape *sh = c->shapes.v[k];
                fprintf(f, "shape %.17g %d", c->weights.v[k], c->absolute.v[k]);
                put_text(f, sh->o.name);
                fputc('\n', f);
                for (int p = 0; p + 4 <= sh->points.n; p += 4) put_line(f, "sp", sh->points.v + p, 4);
                put_element(f, "normals", sh->layer.normals, 4);
            }
        }
    }
    put_node(f, s, s->root);
    for (int i = 0; i < s->poses.n; i++) {
        Pose *p = s->poses.v[i];
        fprintf(f, "pose %d", p->bind);
        put_text(f, p->o.name);
        fputc('\n', f);
        for (int j = 0; j < p->n; j++) {
            fprintf(f, "pn %llu", (unsigned long long)p->ids[j]);
            put_line(f, "", p->matrices + 16 * j, 16);
        }
    }
}

/* Numbers are written and read in the C locale, whatever the process has set. */
int scene_write(Scene *s, const char *path, int format, const char *version, int fps, int embed)
{
    FILE *f = fopen(path, "w");
    if (!f) return 0;
    locale_t c = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0), old = uselocale(c);
    put_scene(f, s, format, version, fps, embed);
    uselocale(old);
    freelocale(c);
    int failed = ferror(f);
    return !(fclose(f) | failed);
}

/* ---- reading ---- */

static char *decode(char *token)
{
    char *out = ++token, *in = token;
    for (; *in; in++) {
        unsigned int byte;
        if (*in == '%' && sscanf(in + 1, "%2x", &byte) == 1) { *out++ = (char)byte; in += 2; }
        else *out++ = *in;
    }
    *out = 0;
    return token;
}

typedef struct {
    Scene *s;
    double d[20];
    int nd, ns;
    char *str[2];
    Node *node; Mesh *mesh; Layer *layer; Element *element; Cluster *cluster;
    Material *material; Blend *blend; Channel *channel; Shape *shape; Pose *pose;
} Reader;

static void *item(Ptrs *p, double index)
{
    return index >= 0 && index < p->n ? p->v[(int)index] : NULL;
}

static Element *new_element(Reader *r)
{
    return r->layer ? r->element = element_new(r->s, (int)r->d[0], (int)r->d[1]) : NULL;
}

/* One line; returns 0 when the line does not fit what came before it. */
static int read_line(Reader *r, const char *tag)
{
    Scene *s = r->s;
    double *d = r->d;
#define IS(word, numbers, strings) (!strcmp(tag, word) && r->nd >= (numbers) && r->ns >= (strings))
    if (IS("scene", 3, 2)) {
        s->fps = d[0];
        free(s->stack.name);
        s->stack.name = dup(r->str[1]);
    } else if (IS("texture", 10, 2)) {
        Texture *t = own(s, sizeof(Texture), K_TEXTURE, r->str[0]);
        t->file = dup(r->str[1]);
        t->use = (int)d[0]; t->mapping = (int)d[1]; t->materialUse = (int)d[2]; t->swapUV = (int)d[3];
        for (int i = 0; i < 2; i++) { t->t[i] = (float)d[4 + i]; t->s[i] = (float)d[6 + i]; t->r[i] = (float)d[8 + i]; }
        push(&s->textures, t);
    } else if (IS("material", 1, 1)) r->material = material_new(s, r->str[0], (int)d[0]);
    else if (IS("color", 4, 0) && r->material && d[0] >= 0 && d[0] < 5) {
        Material *m = r->material;
        float *colors[5] = { m->ambient, m->diffuse, m->emissive, m->specular, m->reflection };
        for (int i = 0; i < 3; i++) colors[(int)d[0]][i] = (float)d[1 + i];
    } else if (IS("factors", 4, 0) && r->material) {
        Material *m = r->material;
        m->transparency = (float)d[0]; m->shininess = (float)d[1]; m->specularFactor = (float)d[2]; m->reflectionFactor = (float)d[3];
    } else if (IS("map", 2, 0) && r->material && d[0] >= 0 && d[0] < TEX_CHANNELS && item(&s->textures, d[1]))
        r->material->props[(int)d[0]].texture = item(&s->textures, d[1]);
    else if (IS("blendshape", 0, 1)) {
        r->blend = own(s, sizeof(Blend), K_BLEND, r->str[0]);
        push(&s->blends, r->blend);
    } else if (IS("channel", 2, 1) && r->blend) {
        Channel *c = r->channel = own(s, sizeof(Channel), K_CHANNEL, r->str[0]);
        c->deform = d[0];
        c->weightsCount = (int)d[1];
        push(&r->blend->channels, c);
    } else if (IS("shape", 2, 1) && r->channel) {
        int absolute = (int)d[1];
        r->shape = own(s, sizeof(Shape), K_SHAPE, r->str[0]);
        r->layer = &r->shape->layer;
        push(&r->channel->shapes, r->shape);
        add_doubles(&r->channel->weights, d, 1);
        add_ints(&r->channel->absolute, &absolute, 1);
    } else if (IS("sp", 4, 0) && r->shape) {
        add_doubles(&r->shape->points, d, 4);
        r->shape->count++;
    } else if (IS("node", 7, 2)) {
        Node *parent = find_node(s, (uint64_t)d[1]);
        if (!parent || d[0] < 1 || find_node(s, (uint64_t)d[0])) return 0;
        Node *n = r->node = node_new(s, (uint64_t)d[0], parent, r->str[0]);
        free(n->ns);
        n->ns = dup(r->str[1]);
        n->attr = (int)d[2]; n->hash = (int)d[3]; n->size = d[4]; n->rotOrder = (int)d[5]; n->shading = (int)d[6];
        r->mesh = NULL; r->layer = NULL; r->shape = NULL;
    } else if (IS("T", 3, 0) && r->node) memcpy(r->node->t, d, 3 * sizeof(double));
    else if (IS("R", 4, 0) && r->node) memcpy(r->node->q, d, 4 * sizeof(double));
    else if (IS("S", 3, 0) && r->node) memcpy(r->node->s, d, 3 * sizeof(double));
    else if (IS("pre", 4, 0) && r->node) memcpy(r->node->pre, d, 4 * sizeof(double));
    else if (IS("key", 7, 0) && r->node && d[0] >= 0 && d[0] < 3 && d[1] >= 0 && r->nd >= (d[0] == 1 ? 8 : 7)) {
        Key *k = key_slot(r->node, (int)d[0], (int)d[1]);
        k->time = d[2];
        k->interp = (int)d[3];
        memcpy(k->v, d + 4, (d[0] == 1 ? 4 : 3) * sizeof(double));
        k->set = 1;
    } else if (IS("blendkey", 3, 1) && r->node) {
        Node *n = r->node;
        n->blendKeys = realloc(n->blendKeys, (n->nblendKeys + 1) * sizeof(BlendKey));
        n->blendKeys[n->nblendKeys++] = (BlendKey){ dup(r->str[0]), (int)d[0], (float)d[1], (float)d[2] };
    } else if (IS("use", 1, 0) && r->node && item(&s->materials, d[0])) push(&r->node->materials, item(&s->materials, d[0]));
    else if (IS("mesh", 1, 0) && r->node) {
        r->mesh = r->node->mesh = own(s, sizeof(Mesh), K_MESH, r->node->o.name);
        r->mesh->skins = (int)d[0];
        r->layer = &r->mesh->layer;
    } else if (IS("cp", 4, 0) && r->mesh) add_doubles(&r->mesh->points, d, 4);
    else if (IS("tri", 3, 0) && r->mesh) {
        int v[3] = { (int)d[0], (int)d[1], (int)d[2] };
        add_ints(&r->mesh->polys, v, 3);
    } else if (IS("normals", 2, 0) && new_element(r)) r->layer->normals = r->element;
    else if (IS("uvset", 2, 0) && r->mesh && new_element(r)) push(&r->mesh->uvs, r->element);
    else if (IS("materials", 2, 0) && r->mesh && new_element(r)) r->mesh->layer.materials = r->element;
    else if (IS("v", 1, 0) && r->element) add_doubles(&r->element->values, d, r->nd);
    else if (IS("i", 1, 0) && r->element) {
        int v = (int)d[0];
        add_ints(&r->element->index, &v, 1);
    } else if (IS("cluster", 2, 0) && r->mesh) {
        Mesh *m = r->mesh;
        m->clusters = realloc(m->clusters, (m->nclusters + 1) * sizeof(Cluster));
        r->cluster = memset(m->clusters + m->nclusters++, 0, sizeof(Cluster));
        r->cluster->link = (uint64_t)d[0];
        r->cluster->mode = (int)d[1];
    } else if (IS("cm", 16, 0) && r->cluster) memcpy(r->cluster->transform, d, 16 * sizeof(double));
    else if (IS("clm", 16, 0) && r->cluster) memcpy(r->cluster->linkTransform, d, 16 * sizeof(double));
    else if (IS("w", 2, 0) && r->cluster) {
        int v = (int)d[0];
        add_ints(&r->cluster->index, &v, 1);
        add_doubles(&r->cluster->weights, d + 1, 1);
    } else if (IS("deformer", 1, 0) && r->mesh && item(&s->blends, d[0])) push(&r->mesh->deformers, item(&s->blends, d[0]));
    else if (IS("pose", 1, 1)) r->pose = pose_new(s, r->str[0], (int)d[0]);
    else if (IS("pn", 17, 0) && r->pose) pose_add(r->pose, (uint64_t)d[0], d + 1);
    else return 0;
    return 1;
#undef IS
}

/* Always gives a scene; a file that cannot be read leaves its reason in the scene's error log. */
Scene *scene_read(const char *path)
{
    Scene *s = scene_new(30, "");
    FILE *f = fopen(path, "r");
    if (!f) { say(s, 1, "cannot open %s", path); return s; }
    locale_t c = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0), old = uselocale(c);
    Reader r = { .s = s };
    char *line = NULL, *save, *tag, *token;
    size_t cap = 0;
    int number = 0;
    while (getline(&line, &cap, f) > 0) {
        if (++number == 1 && strncmp(line, HEADER, strlen(HEADER))) break;
        if (!(tag = strtok_r(line, " \t\r\n", &save)) || *tag == '#') continue;
        r.nd = r.ns = 0;
        int ok = 1;
        while (ok && (token = strtok_r(NULL, " \t\r\n", &save))) {
            char *end;
            if (*token == '"') ok = r.ns < 2 ? (r.str[r.ns++] = decode(token), 1) : 0;
            else ok = !r.ns && r.nd < 20 && (r.d[r.nd++] = strtod(token, &end), !*end);
        }
        if (!ok || !read_line(&r, tag)) { say(s, 1, "%s:%d: cannot read a '%s' line here", path, number, tag); break; }
    }
    if (number <= 1 && !s->err) say(s, 1, "%s is not a scene file of this stand-in", path);
    uselocale(old);
    freelocale(c);
    free(line);
    fclose(f);
    say(s, 0, "loaded %s", path);
    return s;
}
