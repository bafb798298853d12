/*
 * SubstanceImporter.c - a stand-in for the native Substance engine library
 * libSubstanceImporter, which the plug-in reaches through DllImport. The real
 * engine is a texture renderer that cannot be had here; this file implements
 * the same C entry points over a plain-text description of the archive.
 *
 * Build: gcc -shared -fPIC -O2 -o libSubstanceImporter.so SubstanceImporter.c -lm -lpthread
 *
 * STAND-IN .sbsar FORMAT (plain text, one record per line, fields split by '|')
 *   The first line must be exactly   SBSAR-STANDIN 1   (else the file is malformed).
 *   Empty lines and lines starting with '#' are skipped; a trailing '\r' is ignored.
 *   graph|<package url>|<label>|<x> <y> <z>          starts a graph; physical size
 *   input|<id>|<identifier>|<label>|<group>|<value type>|<widget>|<default>|<min>|<max>|<visible 0/1>
 *   output|<id>|<identifier>|<label>|<channel>|<linked input identifier>|<textured 0/1>
 *   preset|<label>                                    starts a preset of the current graph
 *   set|<input identifier>|<value>                    a value of the current preset
 * input/output/preset lines belong to the last graph, set lines to the last preset.
 * Ids are unsigned decimals. Value types and widgets use the numbering of graph.cs
 * (Float 0, Float2 1, Float3 2, Float4 3, Integer 4, Image 5, String 6, Font 7,
 * Integer2 8, Integer3 9, Integer4 10; NoWidget 0, Slider 1, Angle 2, Color 3,
 * Togglebutton 4, Combobox 5, Image 6, Position 7); channels the ChannelUse
 * numbering. Values are text as Input_GetValue gives it ("0.5", "3", "0.5,0.25,1",
 * "10,10"; an image input holds a file name). <min>/<max> empty = no range.
 * Texts cannot contain '|'. The engine inputs use the labels "$outputsize" (Integer2,
 * "a,b": textures are 2^a x 2^b pixels, exponents clamped to 0..12, 256x256 when
 * missing or unreadable) and "$randomseed". The link of an output may be empty.
 * File_Open fails on a missing file, a wrong header, an unknown record, a wrong
 * field count, a bad number, a record outside its graph/preset, a duplicate
 * identifier, a link or preset value naming an unknown input, or no graph at all.
 *
 * RULES OF THIS STAND-IN
 * - Channel_IsSupported(c): true for 0 <= c <= 54 (Channel_Diffuse..Channel_PhysicalSize).
 * - Textured outputs are those marked textured 1; only they are rendered.
 *   Outputs start enabled.
 * - Render fills a BGRA texture (ChannelOrder 2) with one flat colour taken from the
 *   linked input's current value: Float3 "r,g,b" / Float4 "r,g,b,a" (0..1) as they
 *   are (alpha 255 unless Float4); any other numeric type gives grey from its first
 *   component: (v-min)/(max-min) when the input has a range, else v clamped to 0..1
 *   (so a toggle is black/white and an integer >= 1 is white); image/string inputs
 *   and outputs without link give mid grey (128).
 * - Every change of a graph's input values (SetValue, SetValueAsImage, Reset,
 *   Preset_Apply) bumps the graph's revision. With force == 0, Render skips an
 *   output that has a texture rendered at the current revision.
 * - Changing an image input's text (SetValue, Reset, preset) drops the image bytes
 *   and its hash (ImageUserData back to 0).
 * - Progress: 0 at start, done*99/todo after each output, 100 at the end; the
 *   callback gets the same steps. A renderer does not own its files.
 */
#define _POSIX_C_SOURCE 200809L
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include <time.h>
#include <pthread.h>

typedef struct { char *s; } Holder;
typedef struct { unsigned char *buf; int w, h; } Texture;
typedef struct {
  unsigned id; char *ident, *label, *group, *def, *val, *min, *max;
  int type, widget, visible, imgsize, hash; unsigned char *img; struct Graph *graph;
} Input;
typedef struct {
  unsigned id; char *ident, *label, *linkname;
  int channel, link, textured, enabled, rendered; unsigned rev; Texture tex;
} Output;
typedef struct { char *ident, *val; } Setting;
typedef struct { char *label; Setting *set; int nset; } Preset;
typedef struct { Preset *p; int n; } Presets;
typedef struct Graph {
  char *url, *label; float size[3]; unsigned rev;
  Input *in; int nin; Output *out; int nout; Presets presets;
} Graph;
typedef struct { char *path; Graph *g; int ng; } File;
typedef struct { File **f; int nf; int progress; unsigned total, rendering; } Renderer;
typedef void (*ProgressFn)(int, const char *);

static pthread_mutex_t g_mx = PTHREAD_MUTEX_INITIALIZER;
static ProgressFn g_progress;

static char *sdup(const char *s) {
  size_t n = strlen(s ? s : "") + 1; char *d = malloc(n);
  if (d) memcpy(d, s ? s : "", n);
  return d;
}
static void hold(void *h, const char *s) {
  Holder *sh = h; if (!sh) return;
  free(sh->s); sh->s = sdup(s);
}
static void replace(char **dst, const char *s) { char *d = sdup(s); if (d) { free(*dst); *dst = d; } }

/* Locale independent number parsing ("0.5", "-1e-05"). */
static int num(const char **pp, double *out) {
  const char *p = *pp; double v = 0, sc = 1; int neg = 0, dig = 0;
  while (*p == ' ' || *p == '\t') p++;
  if (*p == '-' || *p == '+') neg = (*p++ == '-');
  for (; *p >= '0' && *p <= '9'; p++, dig = 1) v = v * 10 + (*p - '0');
  if (*p == '.') for (p++; *p >= '0' && *p <= '9'; p++, dig = 1) v += (*p - '0') * (sc /= 10);
  if (!dig) return 0;
  if (*p == 'e' || *p == 'E') {
    const char *q = p + 1; int e = 0, en = 0, ed = 0;
    if (*q == '-' || *q == '+') en = (*q++ == '-');
    for (; *q >= '0' && *q <= '9'; q++, ed = 1) e = e * 10 + (*q - '0');
    if (ed) { v *= pow(10, en ? -e : e); p = q; }
  }
  while (*p == ' ' || *p == '\t') p++;
  *out = neg ? -v : v; *pp = p;
  return 1;
}
/* Parses up to max numbers split by sep; returns the count, or -1 on junk. */
static int nums(const char *s, char sep, double *v, int max) {
  int n = 0;
  if (!s || !*s) return 0;
  for (;;) {
    double d; if (!num(&s, &d)) return -1;
    if (n < max) v[n] = d;
    n++;
    if (!*s) return n;
    if (*s++ != sep) return -1;
  }
}
static int whole(const char *s, double *v) { return nums(s, ',', v, 1) == 1; }

/* ---------- StringHolder ---------- */
void *Substance_StringHolder_New(void) { return calloc(1, sizeof(Holder)); }
void Substance_StringHolder_Delete(void *h) { if (h) { free(((Holder *)h)->s); free(h); } }
const char *Substance_StringHolder_Get(void *h) { return h ? ((Holder *)h)->s : NULL; }

/* ---------- parsing ---------- */
static void free_graph(Graph *g) {
  int i, j;
  for (i = 0; i < g->nin; i++) {
    Input *in = &g->in[i];
    free(in->ident); free(in->label); free(in->group); free(in->def);
    free(in->val); free(in->min); free(in->max); free(in->img);
  }
  for (i = 0; i < g->nout; i++) {
    Output *o = &g->out[i];
    free(o->ident); free(o->label); free(o->linkname); free(o->tex.buf);
  }
  for (i = 0; i < g->presets.n; i++) {
    Preset *p = &g->presets.p[i];
    for (j = 0; j < p->nset; j++) { free(p->set[j].ident); free(p->set[j].val); }
    free(p->label); free(p->set);
  }
  free(g->in); free(g->out); free(g->presets.p); free(g->url); free(g->label);
}
static void free_graphs(File *f) {
  int i;
  for (i = 0; i < f->ng; i++) free_graph(&f->g[i]);
  free(f->g); f->g = NULL; f->ng = 0;
}
static int find_input(Graph *g, const char *ident) {
  int i;
  for (i = 0; i < g->nin; i++) if (!strcmp(g->in[i].ident, ident)) return i;
  return -1;
}
static int find_output(Graph *g, const char *ident) {
  int i;
  for (i = 0; i < g->nout; i++) if (!strcmp(g->out[i].ident, ident)) return i;
  return -1;
}
static int uint_field(const char *s, unsigned *u, unsigned max) {
  double d;
  if (!whole(s, &d) || d < 0 || d > max || d != floor(d)) return 0;
  *u = (unsigned)d;
  return 1;
}
#define GROW(arr, n) do { \
    void *t_ = realloc(arr, ((n) + 1) * sizeof *(arr)); \
    if (!t_) return 0; \
    (arr) = t_; memset(&(arr)[n], 0, sizeof *(arr)); \
  } while (0)

static int parse_line(File *f, char *line) {
  char *fl[12]; int n = 0; unsigned u[4]; Graph *g = f->ng ? &f->g[f->ng - 1] : NULL;
  for (fl[n++] = line; *line; line++)
    if (*line == '|') { *line = 0; if (n == 12) return 0; fl[n++] = line + 1; }
  if (!strcmp(fl[0], "graph") && n == 4) {
    const char *p = fl[3]; double v[3]; int i;
    for (i = 0; i < 3; i++) if (!num(&p, &v[i])) return 0;
    if (*p) return 0;
    GROW(f->g, f->ng); g = &f->g[f->ng++];
    g->url = sdup(fl[1]); g->label = sdup(fl[2]); g->rev = 1;
    for (i = 0; i < 3; i++) g->size[i] = (float)v[i];
  } else if (!strcmp(fl[0], "input") && n == 11 && g) {
    Input *in;
    if (!uint_field(fl[1], &u[0], 0xFFFFFFFFu) || !uint_field(fl[5], &u[1], 10) ||
        !uint_field(fl[6], &u[2], 7) || !uint_field(fl[10], &u[3], 1) || !*fl[2] ||
        find_input(g, fl[2]) >= 0) return 0;
    GROW(g->in, g->nin); in = &g->in[g->nin++];
    in->id = u[0]; in->type = (int)u[1]; in->widget = (int)u[2]; in->visible = (int)u[3];
    in->ident = sdup(fl[2]); in->label = sdup(fl[3]); in->group = sdup(fl[4]);
    in->def = sdup(fl[7]); in->val = sdup(fl[7]); in->min = sdup(fl[8]); in->max = sdup(fl[9]);
  } else if (!strcmp(fl[0], "output") && n == 7 && g) {
    Output *o; double ch;
    if (!uint_field(fl[1], &u[0], 0xFFFFFFFFu) || !whole(fl[4], &ch) || ch != floor(ch) ||
        !uint_field(fl[6], &u[1], 1) || !*fl[2] || find_output(g, fl[2]) >= 0) return 0;
    GROW(g->out, g->nout); o = &g->out[g->nout++];
    o->id = u[0]; o->channel = (int)ch; o->textured = (int)u[1]; o->enabled = 1; o->link = -1;
    o->ident = sdup(fl[2]); o->label = sdup(fl[3]); o->linkname = sdup(fl[5]);
  } else if (!strcmp(fl[0], "preset") && n == 2 && g) {
    GROW(g->presets.p, g->presets.n);
    g->presets.p[g->presets.n++].label = sdup(fl[1]);
  } else if (!strcmp(fl[0], "set") && n == 3 && g && g->presets.n) {
    Preset *p = &g->presets.p[g->presets.n - 1];
    GROW(p->set, p->nset);
    p->set[p->nset].ident = sdup(fl[1]); p->set[p->nset++].val = sdup(fl[2]);
  } else return 0;
  return 1;
}
/* Resolves output links and checks preset settings name known inputs. */
static int resolve(File *f) {
  int i, j, k;
  if (!f->ng) return 0;
  for (i = 0; i < f->ng; i++) {
    Graph *g = &f->g[i];
    for (j = 0; j < g->nin; j++) g->in[j].graph = g;
    for (j = 0; j < g->nout; j++) {
      Output *o = &g->out[j];
      if (*o->linkname && (o->link = find_input(g, o->linkname)) < 0) return 0;
    }
    for (j = 0; j < g->presets.n; j++)
      for (k = 0; k < g->presets.p[j].nset; k++)
        if (find_input(g, g->presets.p[j].set[k].ident) < 0) return 0;
  }
  return 1;
}

/* ---------- File ---------- */
void *Substance_File_New(const char *path) {
  File *f = calloc(1, sizeof *f);
  if (f) f->path = sdup(path);
  return f;
}
void Substance_File_Delete(void *fp) {
  File *f = fp; if (!f) return;
  free_graphs(f); free(f->path); free(f);
}
unsigned char Substance_File_Open(void *fp) {
  File *f = fp; FILE *in; char *text = NULL, *line, *next; long len; int ok = 1, first = 1;
  if (!f) return 0;
  free_graphs(f);
  if (!f->path || !(in = fopen(f->path, "rb"))) return 0;
  if (fseek(in, 0, SEEK_END) || (len = ftell(in)) < 0 || fseek(in, 0, SEEK_SET) ||
      !(text = malloc((size_t)len + 1)) || fread(text, 1, (size_t)len, in) != (size_t)len) ok = 0;
  fclose(in);
  if (ok) text[len] = 0;
  if (ok && strlen(text) != (size_t)len) ok = 0; /* binary data */
  for (line = text; ok && line; line = next) {
    size_t l;
    if ((next = strchr(line, '\n'))) *next++ = 0;
    l = strlen(line);
    if (l && line[l - 1] == '\r') line[--l] = 0;
    if (first) { ok = !strcmp(line, "SBSAR-STANDIN 1"); first = 0; }
    else if (l && line[0] != '#') ok = parse_line(f, line);
  }
  free(text);
  if (ok) ok = resolve(f);
  if (!ok) free_graphs(f);
  return (unsigned char)ok;
}
int Substance_File_GraphInstance_Count(void *f) { return f ? ((File *)f)->ng : 0; }
void *Substance_File_GraphInstance_GetAt(void *fp, int i) {
  File *f = fp;
  return (f && i >= 0 && i < f->ng) ? &f->g[i] : NULL;
}
void Substance_File_Source(void *f, void *h) { hold(h, f ? ((File *)f)->path : ""); }

/* ---------- GraphInstance / GraphDescription (one instance per graph: same handle) ---------- */
void *Substance_GraphInstance_Description(void *g) { return g; }
int Substance_GraphInstance_InputCount(void *g) { return g ? ((Graph *)g)->nin : 0; }
void *Substance_GraphInstance_InputGetAt(void *gp, int i) {
  Graph *g = gp;
  return (g && i >= 0 && i < g->nin) ? &g->in[i] : NULL;
}
int Substance_GraphInstance_OutputCount(void *g) { return g ? ((Graph *)g)->nout : 0; }
void *Substance_GraphInstance_OutputGetAt(void *gp, int i) {
  Graph *g = gp;
  return (g && i >= 0 && i < g->nout) ? &g->out[i] : NULL;
}
static Output *textured_at(Graph *g, int i) {
  int j, n = 0;
  for (j = 0; g && j < g->nout; j++)
    if (g->out[j].textured && n++ == i) return &g->out[j];
  return NULL;
}
int Substance_GraphInstance_TexturedOutputCount(void *g) {
  int n = 0;
  while (textured_at(g, n)) n++;
  return n;
}
void *Substance_GraphInstance_TexturedOutputGetAt(void *g, int i) { return i < 0 ? NULL : textured_at(g, i); }

void Substance_GraphDescription_Label(void *g, void *h) { hold(h, g ? ((Graph *)g)->label : ""); }
void Substance_GraphDescription_PackageUrl(void *g, void *h) { hold(h, g ? ((Graph *)g)->url : ""); }
void Substance_GraphDescription_PhysicalSize(void *gp, float *x, float *y, float *z) {
  Graph *g = gp;
  if (x) *x = g ? g->size[0] : 0;
  if (y) *y = g ? g->size[1] : 0;
  if (z) *z = g ? g->size[2] : 0;
}
void Substance_GraphDescription_SetPhysicalSize(void *gp, float x, float y, float z) {
  Graph *g = gp;
  if (g) { g->size[0] = x; g->size[1] = y; g->size[2] = z; }
}
void *Substance_GraphDescription_Presets(void *g) { return g ? &((Graph *)g)->presets : NULL; }
int Substance_Presets_Count(void *p) { return p ? ((Presets *)p)->n : 0; }
void *Substance_Presets_GetAt(void *pp, int i) {
  Presets *p = pp;
  return (p && i >= 0 && i < p->n) ? &p->p[i] : NULL;
}
void Substance_Preset_Label(void *p, void *h) { hold(h, p ? ((Preset *)p)->label : ""); }

/* ---------- Input ---------- */
/* Sets the text of an input (caller holds g_mx). */
static void set_value(Input *in, const char *s) {
  replace(&in->val, s);
  if (in->type == 5) { free(in->img); in->img = NULL; in->imgsize = 0; in->hash = 0; }
  in->graph->rev++;
}
void Substance_Preset_Apply(void *pp, void *gp) {
  Preset *p = pp; Graph *g = gp; int i, k;
  if (!p || !g) return;
  pthread_mutex_lock(&g_mx);
  for (i = 0; i < p->nset; i++)
    if ((k = find_input(g, p->set[i].ident)) >= 0) set_value(&g->in[k], p->set[i].val);
  pthread_mutex_unlock(&g_mx);
}
void Substance_Input_Label(void *in, void *h) { hold(h, in ? ((Input *)in)->label : ""); }
void Substance_Input_Group(void *in, void *h) { hold(h, in ? ((Input *)in)->group : ""); }
void Substance_Input_UserFriendlyId(void *in, void *h) { hold(h, in ? ((Input *)in)->ident : ""); }
unsigned Substance_Input_Id(void *in) { return in ? ((Input *)in)->id : 0; }
int Substance_Input_ValueType(void *in) { return in ? ((Input *)in)->type : -1; }
int Substance_Input_GuiWidget(void *in) { return in ? ((Input *)in)->widget : 0; }
unsigned char Substance_Input_IsVisible(void *in) { return in && ((Input *)in)->visible; }
unsigned char Substance_Input_IsNumerical(void *in) {
  int t = in ? ((Input *)in)->type : -1;
  return (t >= 0 && t <= 4) || (t >= 8 && t <= 10);
}
void Substance_Input_GetValue(void *in, void *h) {
  pthread_mutex_lock(&g_mx);
  hold(h, in ? ((Input *)in)->val : "");
  pthread_mutex_unlock(&g_mx);
}
void Substance_Input_SetValue(void *in, const char *s) {
  if (!in) return;
  pthread_mutex_lock(&g_mx);
  set_value(in, s);
  pthread_mutex_unlock(&g_mx);
}
void Substance_Input_Reset(void *ip) {
  Input *in = ip; if (!in) return;
  pthread_mutex_lock(&g_mx);
  set_value(in, in->def);
  pthread_mutex_unlock(&g_mx);
}
void Substance_Input_SetValueAsImage(void *ip, const void *bytes, int size, int hash) {
  Input *in = ip; unsigned char *copy;
  if (!in || size < 0 || (size && !bytes) || !(copy = malloc(size ? (size_t)size : 1))) return;
  if (size) memcpy(copy, bytes, (size_t)size);
  pthread_mutex_lock(&g_mx);
  free(in->img); in->img = copy; in->imgsize = size; in->hash = hash; in->graph->rev++;
  pthread_mutex_unlock(&g_mx);
}
int Substance_Input_ImageUserData(void *in) { return in ? ((Input *)in)->hash : 0; }
unsigned char Substance_Input_MinMax(void *ip, void *hmin, void *hmax) {
  Input *in = ip;
  if (!in || (!*in->min && !*in->max)) return 0;
  hold(hmin, in->min); hold(hmax, in->max);
  return 1;
}

/* ---------- Output / Texture ---------- */
void Substance_Output_Label(void *o, void *h) { hold(h, o ? ((Output *)o)->label : ""); }
void Substance_Output_UserFriendlyId(void *o, void *h) { hold(h, o ? ((Output *)o)->ident : ""); }
unsigned Substance_Output_Id(void *o) { return o ? ((Output *)o)->id : 0; }
int Substance_Output_Channel(void *o) { return o ? ((Output *)o)->channel : -1; }
unsigned char Substance_Output_IsEnabled(void *o) { return o && ((Output *)o)->enabled; }
void Substance_Output_Enable(void *o, int enable) { if (o) ((Output *)o)->enabled = enable != 0; }
void *Substance_Output_Texture(void *op) {
  Output *o = op; void *t;
  pthread_mutex_lock(&g_mx);
  t = (o && o->rendered) ? &o->tex : NULL;
  pthread_mutex_unlock(&g_mx);
  return t;
}
int Substance_Texture_ChannelOrder(void *t) { return t ? 2 : 0; }
void Substance_Texture_Size(void *tp, int *w, int *h) {
  Texture *t = tp;
  if (w) *w = t ? t->w : 0;
  if (h) *h = t ? t->h : 0;
}
int Substance_Texture_BufferSize(void *tp) { Texture *t = tp; return t ? t->w * t->h * 4 : 0; }
void *Substance_Texture_Buffer(void *t) { return t ? ((Texture *)t)->buf : NULL; }
unsigned char Substance_Channel_IsSupported(int c) { return c >= 0 && c <= 54; }

/* ---------- Renderer ---------- */
void SubstanceSetCallbacks(ProgressFn fn) { __atomic_store_n(&g_progress, fn, __ATOMIC_SEQ_CST); }
static void report(Renderer *r, int step, const char *msg) {
  ProgressFn fn = __atomic_load_n(&g_progress, __ATOMIC_SEQ_CST);
  __atomic_store_n(&r->progress, step, __ATOMIC_SEQ_CST);
  if (fn) fn(step, msg);
}
static double now_ms(void) {
  struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
  return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}
void *Substance_Renderer_New(void) { return calloc(1, sizeof(Renderer)); }
void Substance_Renderer_Delete(void *r) { if (r) { free(((Renderer *)r)->f); free(r); } }
void Substance_Renderer_AddFile(void *rp, void *f) {
  Renderer *r = rp; File **t;
  if (!r || !f || !(t = realloc(r->f, (r->nf + 1) * sizeof *t))) return;
  r->f = t; r->f[r->nf++] = f;
}
int Substance_Renderer_Progress(void *r) { return r ? __atomic_load_n(&((Renderer *)r)->progress, __ATOMIC_SEQ_CST) : 0; }
void Substance_Renderer_Timings(void *rp, unsigned *total, unsigned *rendering, unsigned *r1, unsigned *r2) {
  Renderer *r = rp;
  if (total) *total = r ? r->total : 0;
  if (rendering) *rendering = r ? r->rendering : 0;
  if (r1) *r1 = 0;
  if (r2) *r2 = 0;
}
/* The flat BGRA colour of an output, from its linked input's current value (g_mx held). */
static void colour(Graph *g, Output *o, unsigned char px[4]) {
  double v[4], lo, hi, c[4] = {0.5, 0.5, 0.5, 1}; int i, n; Input *in;
  if (o->link >= 0) {
    in = &g->in[o->link]; n = nums(in->val, ',', v, 4);
    if ((in->type == 2 || in->type == 3) && n >= 3) {
      for (i = 0; i < 3; i++) c[i] = v[i];
      if (in->type == 3 && n >= 4) c[3] = v[3];
    } else if (Substance_Input_IsNumerical(in) && n >= 1) {
      if (whole(in->min, &lo) && whole(in->max, &hi) && hi > lo) v[0] = (v[0] - lo) / (hi - lo);
      c[0] = c[1] = c[2] = v[0];
    }
  }
  for (i = 0; i < 4; i++) {
    double x = c[i] < 0 ? 0 : c[i] > 1 ? 1 : c[i];
    px[i == 3 ? 3 : 2 - i] = (unsigned char)(x * 255 + 0.5);
  }
}
static void texture_size(Graph *g, int *w, int *h) {
  int k = -1, i; double v[2];
  for (i = 0; k < 0 && i < g->nin; i++) if (!strcmp(g->in[i].label, "$outputsize")) k = i;
  if (k < 0 || nums(g->in[k].val, ',', v, 2) != 2) v[0] = v[1] = 8;
  for (i = 0; i < 2; i++) v[i] = v[i] < 0 ? 0 : v[i] > 12 ? 12 : floor(v[i]);
  *w = 1 << (int)v[0]; *h = 1 << (int)v[1];
}
static int stale(Graph *g, Output *o, int force) {
  return o->enabled && o->textured && (force || !o->rendered || o->rev != g->rev);
}
unsigned char Substance_Renderer_Render(void *rp, int force) {
  Renderer *r = rp; int a, b, c, todo = 0, done = 0, ok = 1; double t0 = now_ms(), busy = 0;
  if (!r) return 0;
  report(r, 0, "start");
  for (a = 0; a < r->nf; a++)
    for (b = 0; b < r->f[a]->ng; b++)
      for (c = 0; c < r->f[a]->g[b].nout; c++) todo += stale(&r->f[a]->g[b], &r->f[a]->g[b].out[c], force);
  for (a = 0; a < r->nf; a++)
    for (b = 0; b < r->f[a]->ng; b++) {
      Graph *g = &r->f[a]->g[b];
      for (c = 0; c < g->nout; c++) {
        Output *o = &g->out[c]; unsigned char px[4], *buf, *old; int w, h; size_t i; unsigned rev;
        double t1 = now_ms();
        if (!stale(g, o, force)) continue;
        pthread_mutex_lock(&g_mx);
        colour(g, o, px); texture_size(g, &w, &h); rev = g->rev;
        pthread_mutex_unlock(&g_mx);
        if (!(buf = malloc((size_t)w * h * 4))) { ok = 0; continue; }
        for (i = 0; i < (size_t)w * h; i++) memcpy(buf + 4 * i, px, 4);
        pthread_mutex_lock(&g_mx);
        old = o->tex.buf; o->tex.buf = buf; o->tex.w = w; o->tex.h = h;
        o->rendered = 1; o->rev = rev;
        pthread_mutex_unlock(&g_mx);
        free(old);
        busy += now_ms() - t1;
        done++;
        report(r, todo ? (done < todo ? done : todo) * 99 / todo : 99, o->ident);
      }
    }
  r->rendering = (unsigned)busy;
  r->total = (unsigned)(now_ms() - t0);
  report(r, 100, "done");
  return (unsigned char)ok;
}
