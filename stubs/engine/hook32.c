/* Stand-in for the engine's hook library (DormeRo_Client_Platform_Hook32.dll): on Windows it
 * hooks the window procedures of other programs and reports their windows to the client. The
 * X server gives no such hooks, so the window and message it is given are kept and no window is
 * reported. Built with gcc into libDormeRo_Client_Platform_Hook32.so. */
#include <stdint.h>

static void *hook_wnd;
static uint32_t hook_msg;

int SetHooks(void *msgWnd, uint32_t msgId)
{
    hook_wnd = msgWnd;
    hook_msg = msgId;
    return 0;
}

int UnHook(void)
{
    hook_wnd = 0;
    hook_msg = 0;
    return 0;
}
