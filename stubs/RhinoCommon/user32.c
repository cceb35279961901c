/* Stand-in for the Windows keyboard hook that Rhino's host OS supplies (user32.dll, kernel32.dll).
   Keeps the one hook that SetWindowsHookEx installs; SendKeyThroughHook lets the host stand-in
   send a key down then up through it. Window 1 is Rhino's; SetForegroundWindow(2) puts another
   application in front. */
#include <stdint.h>
#include <unistd.h>

typedef intptr_t (*HookProc)(int nCode, intptr_t wParam, intptr_t lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; intptr_t dwExtraInfo; } KbdLlHookStruct;

static HookProc hook;
static intptr_t foreground = 1;

intptr_t SetWindowsHookEx(int idHook, HookProc proc, intptr_t hMod, uint32_t threadId) { hook = proc; return 1; }

int UnhookWindowsHookEx(intptr_t hhk) { hook = 0; return 1; }

intptr_t CallNextHookEx(intptr_t hhk, int nCode, intptr_t wParam, intptr_t lParam) { return 0; }

intptr_t GetModuleHandle(const char *name) { return 1; }

intptr_t GetForegroundWindow(void) { return foreground; }

int SetForegroundWindow(intptr_t window) { foreground = window; return 1; }

uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *processId) { *processId = window == 1 ? getpid() : 0; return 1; }

/* Returns 1 when the hook swallowed the key down, 0 when the key reaches the application. */
int SendKeyThroughHook(uint32_t vk)
{
    KbdLlHookStruct key = { vk, 0, 0, 0, 0 };
    int swallowed = hook && hook(0, 0x0100, (intptr_t)&key) != 0;
    if (hook) hook(0, 0x0101, (intptr_t)&key);
    return swallowed;
}
