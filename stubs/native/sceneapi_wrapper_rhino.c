/* Stand-in for DorveLio Studio's connection library (a renderer, not on these machines). It renders
 * nothing: every call it receives is written as one line, its name and its arguments, arrays in
 * full; between openFile and closeFile to that file, and from a successful connect to disconnect
 * to standard output. A call received while neither is so is kept, in order, and written first
 * when the next file opens or the next connection succeeds (after the connect line); a failed
 * connect drops them. Its own studio version comes from DORVELIO_STUDIO_VERSION ("major.minor",
 * default 14.2). */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static FILE *file, *pending;
static char *pendingText;
static size_t pendingSize;
static int live, sentThisSession, hadModelBefore, nextId, major, minor;
static char lastError[256];

static void put(const char *format, ...)
{
    va_list args;
    if (!file && !live && !pending)
        pending = open_memstream(&pendingText, &pendingSize);
    FILE *out = file ? file : live ? stdout : pending;
    va_start(args, format);
    vfprintf(out, format, args);
    va_end(args);
}

/* Writes the kept calls where the output now goes (send) or drops them. */
static void takePending(int send)
{
    if (!pending)
        return;
    fclose(pending);
    pending = NULL;
    if (send)
        put("%s", pendingText);
    free(pendingText);
}

static void endLine(void)
{
    put("\n");
    if (live)
        fflush(stdout);
}

#define ARRAY(format, values, count) do { put(" %d [", count); \
    for (int i_ = 0; i_ < (count); i_++) { put(i_ ? " " format : format, values[i_]); } put("]"); } while (0)

#define CALL0(name) void name(void) { put(#name); endLine(); }
#define CALL_S(name) void name(const char *s) { put(#name " \"%s\"", s); endLine(); }
#define CALL_I(name) void name(int i) { put(#name " %d", i); endLine(); }
#define CALL_F(name) void name(float f) { put(#name " %g", f); endLine(); }
#define CALL_FF(name) void name(float u, float v) { put(#name " %g %g", u, v); endLine(); }
#define CALL_FFF(name) void name(float r, float g, float b) { put(#name " %g %g %g", r, g, b); endLine(); }
#define CALL_DDD(name) void name(double x, double y, double z) { put(#name " %g %g %g", x, y, z); endLine(); }
#define CALL_FLOATS(name) void name(const float *v, int n) { put(#name); ARRAY("%g", v, n); endLine(); }
#define CALL_ID(name) void name(int *id) { *id = ++nextId; put(#name " %d", *id); endLine(); }

void openFile(const char *fileName)
{
    file = fopen(fileName, "w");
    if (file)
        takePending(1);
}
void closeFile(void) { if (file) fclose(file); file = NULL; }

int setActiveCam(const char *name)
{
    put("setActiveCam \"%s\"", name);
    endLine();
    return 1;
}

int connect(const char *modelName, int minVersion, int maxVersion, int update, const char *rhinoVersion)
{
    const char *version = getenv("DORVELIO_STUDIO_VERSION");
    major = 14;
    minor = 2;
    if (version)
        sscanf(version, "%d.%d", &major, &minor);
    if (major < minVersion || major > maxVersion)
    {
        snprintf(lastError, sizeof lastError, "DorveLio Studio %d.%d is not within versions %d to %d", major, minor, minVersion, maxVersion);
        takePending(0);
        return 0;
    }
    live = 1;
    sentThisSession = 0;
    put("connect \"%s\" %d %d %d \"%s\"", modelName, minVersion, maxVersion, update, rhinoVersion);
    endLine();
    takePending(1);
    fflush(stdout);
    return 1;
}

void disconnect(void)
{
    put("disconnect");
    endLine();
    hadModelBefore |= sentThisSession;
    live = 0;
}

int hadModel(void) { return hadModelBefore; }
void getError(char *text, int length) { snprintf(text, length, "%s", lastError); }
void getKSSVersion(int *majorVersion, int *minorVersion) { *majorVersion = major; *minorVersion = minor; }

void beginGroup(const char *name)
{
    sentThisSession |= live;
    put("beginGroup \"%s\"", name);
    endLine();
}

void transform(const float *matrix) { put("transform"); ARRAY("%g", matrix, 16); endLine(); }
void addIndices(const int *indices, int n) { put("addIndices"); ARRAY("%d", indices, n); endLine(); }
void addTrimKnots(const double *knots, int n) { put("addTrimKnots"); ARRAY("%g", knots, n); endLine(); }
void addSurfaceKnots(const double *u, int nu, const double *v, int nv)
{
    put("addSurfaceKnots");
    ARRAY("%g", u, nu);
    ARRAY("%g", v, nv);
    endLine();
}
void setNURBSParams(double uMin, double uMax, double vMin, double vMax, int uOrder, int vOrder)
{
    put("setNURBSParams %g %g %g %g %d %d", uMin, uMax, vMin, vMax, uOrder, vOrder);
    endLine();
}
void addSurfaceControlPoint(double x, double y, double z, double w) { put("addSurfaceControlPoint %g %g %g %g", x, y, z, w); endLine(); }
void addTrimDomain(double min, double max) { put("addTrimDomain %g %g", min, max); endLine(); }
void setWindow(double left, double right, double bottom, double top) { put("setWindow %g %g %g %g", left, right, bottom, top); endLine(); }
void setFov(double fov) { put("setFov %g", fov); endLine(); }
void setTexture(int parameter, const char *path) { put("setTexture %d \"%s\"", parameter, path); endLine(); }
void setTextureScale(int parameter, float u, float v) { put("setTextureScale %d %g %g", parameter, u, v); endLine(); }
void setTextureShift(int parameter, float u, float v) { put("setTextureShift %d %g %g", parameter, u, v); endLine(); }
void setTextureAngle(int parameter, float angle) { put("setTextureAngle %d %g", parameter, angle); endLine(); }

CALL0(endGroup) CALL0(endInstanceObject) CALL0(endNURBSInstance) CALL0(setMaterial) CALL0(endCamera)
CALL_S(beginInstanceObject) CALL_S(beginTriangleObject) CALL_S(beginNURBSObject) CALL_S(beginNURBSInstance)
CALL_S(setMaterialName) CALL_S(setDiffuseTexture) CALL_S(setBumpTexture) CALL_S(setOpacityTexture) CALL_S(beginCamera)
CALL_I(setFlags) CALL_I(setInstanceId) CALL_I(addTrimCount) CALL_I(addTrimInside) CALL_I(addTrimOrder)
CALL_I(setMaterialType) CALL_I(setGeometryThinWalled) CALL_I(setProjection) CALL_I(setUseOpenPBR)
CALL_ID(endTriangleObject) CALL_ID(endNURBSObject)
CALL_FLOATS(addVertices) CALL_FLOATS(addNormals) CALL_FLOATS(addUvs)
CALL_DDD(addTrimControlPoint) CALL_DDD(setLocation) CALL_DDD(setDirection) CALL_DDD(setUp)
CALL_FF(setDiffuseTextureScale) CALL_FF(setBumpTextureScale) CALL_FF(setOpacityTextureScale)
CALL_FFF(setBaseColor) CALL_FFF(setSpecularColor) CALL_FFF(setTransmissionColor) CALL_FFF(setTransmissionScatter)
CALL_FFF(setSubsurfaceColor) CALL_FFF(setSubsurfaceRadiusScale) CALL_FFF(setCoatColor) CALL_FFF(setFuzzColor)
CALL_FFF(setEmissionColor) CALL_FFF(setDiffuse)
CALL_F(setBaseWeight) CALL_F(setBaseMetalness) CALL_F(setBaseDiffuseRoughness) CALL_F(setSpecularWeight)
CALL_F(setSpecularRoughness) CALL_F(setSpecularRoughnessAnisotropy) CALL_F(setSpecularIor) CALL_F(setTransmissionWeight)
CALL_F(setTransmissionDepth) CALL_F(setTransmissionScatterAni) CALL_F(setTransmissionDispScale)
CALL_F(setTransmissionDispAbbeNumber) CALL_F(setSubsurfaceWeight) CALL_F(setSubsurfaceRadius)
CALL_F(setSubsurfaceScatterAnisotropy) CALL_F(setCoatWeight) CALL_F(setCoatRoughness) CALL_F(setCoatRoughnessAnisotropy)
CALL_F(setCoatIOR) CALL_F(setCoatDarkening) CALL_F(setFuzzWeight) CALL_F(setFuzzRoughness) CALL_F(setEmissionLuminance)
CALL_F(setThinFilmWeight) CALL_F(setThinFilmThickness) CALL_F(setThinFilmIOR) CALL_F(setGeometryOpacity)
CALL_F(setSpecular) CALL_F(setRoughness) CALL_F(setMetallic) CALL_F(setIOR) CALL_F(setMeterScale)
