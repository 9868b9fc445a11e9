/* Stand-in for the maker's native conferencing library (BRIRONO_CF_NativeLib), which cannot be had
   here. Only the functions the client's KioBrironoCF imports. There is no engine, camera or
   network behind it: it takes the client's calls, keeps the volume, mute and device choices it
   is given, lists one camera, speaker and microphone, and tells the client through its callbacks
   when a room is joined (a message) or left. */
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <pthread.h>

typedef void (*OnError)(const char *msg);
typedef void (*OnLeave)(void);
typedef void (*OnMsg)(const char *msg);

static void **callbacks;
static int callbacksLen;
static int initialized;
static double speakerVolume = 100;
static int micMuted;
static char videoDevice[64] = "cam0", speakerDevice[64] = "spk0", micDevice[64] = "mic0";

void *MemAlloc(int size) { return malloc(size); }
void MemFree(void *m) { free(m); }

/* 2 is the Agora engine, the only one this library serves. */
int CreateBrironoCF(int apiType, void **appCallbacks, int appCallbacksLen)
{
    if (apiType != 2 || appCallbacksLen < 3) return 0;
    callbacks = malloc(sizeof(void *) * appCallbacksLen);
    memcpy(callbacks, appCallbacks, sizeof(void *) * appCallbacksLen);
    callbacksLen = appCallbacksLen;
    return 1;
}

void DestroyBrironoCF(void) { free(callbacks); callbacks = NULL; callbacksLen = 0; initialized = 0; }

int InitAgora_BrironoCF(void *renderWnd, const char *svcApiKey, int uid, double previewMaxW, double previewMaxH, int previewMaxWIsPx, int previewMaxHIsPx)
{
    if (!callbacks) return -1;
    if (!renderWnd || !svcApiKey || !*svcApiKey) return -2;
    initialized = 1;
    return 0;
}

int JoinRoom_BrironoCF(const char *name, const char *info)
{
    char msg[300];
    if (!initialized) return -1;
    if (!name || !*name) return -2;
    snprintf(msg, sizeof msg, "Joined room %s", name);
    ((OnMsg)callbacks[2])(msg);
    return 0;
}

/* The engine reports a left channel later, from a thread of its own. */
static void *Left(void *onLeave) { ((OnLeave)onLeave)(); return NULL; }

void Leave_BrironoCF(void)
{
    pthread_t thread;
    if (initialized && pthread_create(&thread, NULL, Left, callbacks[1]) == 0) pthread_detach(thread);
}

void SetPreview_BrironoCF(int on) { }

void SetSpeakerVolume_BrironoCF(double perc) { speakerVolume = perc < 0 ? 0 : perc > 100 ? 100 : perc; }
double GetSpeakerVolume_BrironoCF(void) { return speakerVolume; }

void MuteMic_BrironoCF(int v) { micMuted = v != 0; }
int IsMicMuted_BrironoCF(void) { return micMuted; }

/* A list of id/name pairs ending with NULL; the caller frees each string and the list. */
static char **DeviceList(const char *id, const char *name)
{
    char **list = malloc(sizeof(char *) * 3);
    list[0] = strdup(id);
    list[1] = strdup(name);
    list[2] = NULL;
    return list;
}

char **GetAllVideoDevices_BrironoCF(void) { return DeviceList("cam0", "Camera"); }
char **GetAllSpeakerDevices_BrironoCF(void) { return DeviceList("spk0", "Speakers"); }
char **GetAllMicDevices_BrironoCF(void) { return DeviceList("mic0", "Microphone"); }

static int SetDevice(char *dest, const char *id, const char *known)
{
    if (!id || strcmp(id, known) != 0) return -1;
    strncpy(dest, id, 63);
    return 0;
}

int SetVideoDeviceById_BrironoCF(const char *v) { return SetDevice(videoDevice, v, "cam0"); }
int SetSpeakerDeviceById_BrironoCF(const char *v) { return SetDevice(speakerDevice, v, "spk0"); }
int SetMicDeviceById_BrironoCF(const char *v) { return SetDevice(micDevice, v, "mic0"); }
