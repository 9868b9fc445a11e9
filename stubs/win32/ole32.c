/* Stand-in for ole32.dll (Windows itself, the host) on Linux, for the client's Core Audio calls:
 * CoCreateInstance makes the device enumerator (MMDeviceEnumerator), whose default endpoint
 * activates its IAudioEndpointVolume; Mono's COM interop calls them through their vtables. There
 * is no sound device behind them: the endpoint keeps the level that is set. Built with gcc into
 * libole32.so; the engine stand-in's library is linked against it, so that it is loaded in the
 * client as on Windows and Mono's CoCreateInstance finds it there. */
#include <stdint.h>
#include <string.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;
#define S_OK 0
#define E_NOTIMPL ((int32_t)0x80004001)
#define E_NOINTERFACE ((int32_t)0x80004002)
#define E_POINTER ((int32_t)0x80004003)
#define REGDB_E_CLASSNOTREG ((int32_t)0x80040154)

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_MMDeviceEnumerator = { 0xBCDE0395, 0xE52F, 0x467C, { 0x8E, 0x3D, 0xC4, 0x57, 0x92, 0x91, 0x69, 0x2E } };
static const GUID IID_IMMDeviceEnumerator = { 0xA95664D2, 0x9614, 0x4F35, { 0xA7, 0x46, 0xDE, 0x8D, 0xB6, 0x36, 0x17, 0xE6 } };
static const GUID IID_IMMDevice = { 0xD666063F, 0x1587, 0x4E43, { 0x81, 0xF1, 0xB9, 0x48, 0xE8, 0x07, 0x36, 0x3F } };
static const GUID IID_IAudioEndpointVolume = { 0x5CDF2C82, 0x841E, 0x4546, { 0x97, 0x22, 0x0C, 0xF7, 0x40, 0x78, 0x22, 0x9A } };

/* The three objects live as long as the process: one enumerator, its default endpoint, and the
 * endpoint's volume. */
typedef struct { void **vtable; const GUID *iid; } object;
static float level = 1.0f;

static int32_t QueryInterface(object *self, const GUID *iid, void **out)
{
    if (!out) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof *iid) && memcmp(iid, self->iid, sizeof *iid)) { *out = NULL; return E_NOINTERFACE; }
    *out = self;
    return S_OK;
}
static uint32_t AddRef(object *self) { return 1; }
static uint32_t Release(object *self) { return 1; }
/* Slots before the ones the client calls. */
static int32_t NotImplemented(object *self) { return E_NOTIMPL; }

static int32_t SetMasterVolumeLevelScalar(object *self, float value, const GUID *context) { level = value; return S_OK; }
static int32_t GetMasterVolumeLevelScalar(object *self, float *value) { *value = level; return S_OK; }
static void *volume_vtable[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented,
    NotImplemented, SetMasterVolumeLevelScalar, NotImplemented, GetMasterVolumeLevelScalar };
static object volume = { volume_vtable, &IID_IAudioEndpointVolume };

static int32_t Activate(object *self, const GUID *iid, uint32_t context, void *parameters, void **out)
{
    return QueryInterface(&volume, iid, out);
}
static void *device_vtable[] = { QueryInterface, AddRef, Release, Activate };
static object device = { device_vtable, &IID_IMMDevice };

static int32_t GetDefaultAudioEndpoint(object *self, int32_t flow, int32_t role, void **out)
{
    *out = &device;
    return S_OK;
}
static void *enumerator_vtable[] = { QueryInterface, AddRef, Release, NotImplemented, GetDefaultAudioEndpoint };
static object enumerator = { enumerator_vtable, &IID_IMMDeviceEnumerator };

int32_t CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    if (memcmp(clsid, &CLSID_MMDeviceEnumerator, sizeof *clsid)) { *out = NULL; return REGDB_E_CLASSNOTREG; }
    return QueryInterface(&enumerator, iid, out);
}
