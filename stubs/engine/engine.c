/* Stand-in for the browser engine's native library (the host renderer), built twice from this
 * file, as libKioWare_Client_Platform.so and libDormeRo_Client_Platform.so, the two names the
 * client imports it under. Memory blocks are plain C; everything else runs in the managed half
 * (Engine.StandIn.dll, stubs/engine/Native.cs), which shares one state between both names.
 * It renders nothing and runs no JavaScript. */
#define _GNU_SOURCE
#include <signal.h>
#include <stdlib.h>
#include "../win32/managed.h"

void *MemAlloc(int size) { return calloc(1, size > 0 ? size : 1); }
void *MemFree(void *m) { free(m); return NULL; }

void InstallWindowsHooks(void *msgWnd, uint32_t pointsExitMsg, uint32_t kbdSecurityDeviceMsg, uint64_t keyBlock,
    void *customKeys, int customKeysLen, uint32_t mouseBlock, BOOL dumpKeys, BOOL allowUnsafeAltGr)
{
    CALL("InstallWindowsHooks", &msgWnd, &pointsExitMsg, &kbdSecurityDeviceMsg, &keyBlock, &customKeys, &customKeysLen,
        &mouseBlock, &dumpKeys, &allowUnsafeAltGr);
}
void UninstallWindowsHooks(BOOL disableKbdFlt) { CALL("UninstallWindowsHooks", &disableKbdFlt); }

void *Create_KioBrowserEngine(void **logCallbacks, const char *engineLibPath, void **callbacks, int len)
{
    return R_PTR("Create_KioBrowserEngine", &logCallbacks, &engineLibPath, &callbacks, &len);
}
int GetEngineVersion_KioBrowserEngine(void *p) { return R_INT("GetEngineVersion_KioBrowserEngine", &p); }
int Stop_KioBrowserEngine(void *p) { return R_INT("Stop_KioBrowserEngine", &p); }
void *CreateBrowser_KioBrowserEngine(void *p, void *hostWnd, const char *url, BOOL transparent, BOOL isPopup,
    BOOL isKeyboard, const char *cacheDirName)
{
    return R_PTR("CreateBrowser_KioBrowserEngine", &p, &hostWnd, &url, &transparent, &isPopup, &isKeyboard, &cacheDirName);
}
void *FindBrowserById_KioBrowserEngine(void *p, void *id) { return R_PTR("FindBrowserById_KioBrowserEngine", &p, &id); }
void RunMessageLoop_KioBrowserEngine(void *p) { CALL("RunMessageLoop_KioBrowserEngine", &p); }
void ClearSessionData_KioBrowserEngine(void *p, uint32_t types) { CALL("ClearSessionData_KioBrowserEngine", &p, &types); }
void *GetCacheDir_KioBrowserEngine(void *p) { return R_PTR("GetCacheDir_KioBrowserEngine", &p); }

int _AddRef_KioRefObject(void *p) { return R_INT("_AddRef_KioRefObject", &p); }
int _Release_KioRefObject(void *p) { return R_INT("_Release_KioRefObject", &p); }

uint8_t IsMainFrame_KioBrowserFrame(void *p) { return R_BOOL("IsMainFrame_KioBrowserFrame", &p); }
void *GetBrowser_KioBrowserFrame(void *p) { return R_PTR("GetBrowser_KioBrowserFrame", &p); }
int64_t GetFrameUid_KioBrowserFrame(void *p) { return R_I64("GetFrameUid_KioBrowserFrame", &p); }
void *GetUrl_KioBrowserFrame(void *p) { return R_PTR("GetUrl_KioBrowserFrame", &p); }
void LoadUrl_KioBrowserFrame(void *p, const WCHAR *url) { CALL("LoadUrl_KioBrowserFrame", &p, &url); }
void LoadString_KioBrowserFrame(void *p, const WCHAR *html, const WCHAR *url) { CALL("LoadString_KioBrowserFrame", &p, &html, &url); }
void InjectJavaScript_KioBrowserFrame(void *p, const WCHAR *script, const WCHAR *url)
{
    CALL("InjectJavaScript_KioBrowserFrame", &p, &script, &url);
}
void AuthCredentialsResult_KioBrowserFrame(void *p, BOOL success, const WCHAR *user, const WCHAR *password, void *callback)
{
    CALL("AuthCredentialsResult_KioBrowserFrame", &p, &success, &user, &password, &callback);
}

BOOL _SetAppPtrs_KioBrowser(void *p, void **callbacks, int len) { return R_BOOL("_SetAppPtrs_KioBrowser", &p, &callbacks, &len); }
void *GetMainFrame_KioBrowser(void *p) { return R_PTR("GetMainFrame_KioBrowser", &p); }
void *FindFrameById_KioBrowser(void *p, int64_t id) { return R_PTR("FindFrameById_KioBrowser", &p, &id); }
void Close_KioBrowser(void *p, BOOL force) { CALL("Close_KioBrowser", &p, &force); }
BOOL IsValid_KioBrowser(void *p) { return R_BOOL("IsValid_KioBrowser", &p); }
void SetSize_KioBrowser(void *p, int w, int h) { CALL("SetSize_KioBrowser", &p, &w, &h); }
void *GetMainFrameWnd_KioBrowser(void *p) { return R_PTR("GetMainFrameWnd_KioBrowser", &p); }
/* An array from AllocHGlobal (malloc), which the caller frees with MemFree. */
void **GetAllFrames_KioBrowser(void *p, int *len) { return R_PTR("GetAllFrames_KioBrowser", &p, &len); }
void Reload_KioBrowser(void *p, BOOL ignoreCache) { CALL("Reload_KioBrowser", &p, &ignoreCache); }
void StopLoad_KioBrowser(void *p) { CALL("StopLoad_KioBrowser", &p); }
void GoBack_KioBrowser(void *p) { CALL("GoBack_KioBrowser", &p); }
void GoForward_KioBrowser(void *p) { CALL("GoForward_KioBrowser", &p); }
BOOL CanGoBack_KioBrowser(void *p) { return R_BOOL("CanGoBack_KioBrowser", &p); }
BOOL CanGoForward_KioBrowser(void *p) { return R_BOOL("CanGoForward_KioBrowser", &p); }
double GetOpticZoom_KioBrowser(void *p) { return R_DBL("GetOpticZoom_KioBrowser", &p); }
void SetOpticZoom_KioBrowser(void *p, double zoom) { CALL("SetOpticZoom_KioBrowser", &p, &zoom); }
void Focus_KioBrowser(void *p) { CALL("Focus_KioBrowser", &p); }
void JSDialogResult_KioBrowser(void *p, int type, BOOL success, const char *input, void *callback)
{
    CALL("JSDialogResult_KioBrowser", &p, &type, &success, &input, &callback);
}
void FileOpenDialogResult_KioBrowser(void *p, const char *path, void *callback) { CALL("FileOpenDialogResult_KioBrowser", &p, &path, &callback); }
void FileDownloadResult_KioBrowser(void *p, void *callback, int result) { CALL("FileDownloadResult_KioBrowser", &p, &callback, &result); }

/* DormeRo::IsProcRunning(int): DormeRo.Shared's DLL map gives its C++ name this one, which an
 * ELF symbol cannot take. */
uint8_t IsProcRunning(int pid) { return pid > 0 && kill(pid, 0) == 0; }
