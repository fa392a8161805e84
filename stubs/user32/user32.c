/*
 * Stand-in for the Windows keyboard-hook API of user32.dll, so KeyMonitorService runs on Linux.
 * It is not Windows: there is no keyboard and no window. It keeps the one installed hook procedure,
 * drops it on unhook, answers with a window handle and this process's id, and adds one export of
 * its own, PressKey, that calls the installed hook procedure as Windows does on a key-down.
 * Built by the test command: gcc -shared -fPIC -o libuser32.dll.so user32.c
 */
#include <stdint.h>
#include <unistd.h>

#define WH_KEYBOARD_LL 13
#define HC_ACTION 0
#define WM_KEYDOWN 0x0100

typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

typedef struct {
    uint32_t vkCode;
    uint32_t scanCode;
    uint32_t flags;
    uint32_t time;
    uintptr_t dwExtraInfo;
} KBDLLHOOKSTRUCT;

static HOOKPROC installed_hook;

void *SetWindowsHookExW(int idHook, HOOKPROC lpfn, void *hmod, uint32_t dwThreadId)
{
    if (idHook != WH_KEYBOARD_LL || lpfn == 0 || installed_hook != 0)
        return 0;
    installed_hook = lpfn;
    return &installed_hook;
}

int UnhookWindowsHookEx(void *hhk)
{
    if (hhk != &installed_hook || installed_hook == 0)
        return 0;
    installed_hook = 0;
    return 1;
}

intptr_t CallNextHookEx(void *hhk, int nCode, uintptr_t wParam, intptr_t lParam)
{
    return 0;
}

void *GetForegroundWindow(void)
{
    return (void *)1;
}

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *lpdwProcessId)
{
    if (lpdwProcessId)
        *lpdwProcessId = (uint32_t)getpid();
    return (uint32_t)getpid();
}

/* Not in user32: presses a key. Returns 0 when no hook is installed. */
int PressKey(uint32_t vkCode)
{
    if (installed_hook == 0)
        return 0;
    KBDLLHOOKSTRUCT key = { vkCode, 0, 0, 0, 0 };
    installed_hook(HC_ACTION, WM_KEYDOWN, (intptr_t)&key);
    return 1;
}
