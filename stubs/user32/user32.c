/* Stand-in for Windows' user32.dll, built on Linux as libuser32.so next to the exes so that the
 * companion's DllImport("user32.dll") finds it under Mono. It has exactly the functions the companion
 * imports: the extended window style is kept per window, hot keys are recorded (a combination taken
 * by another window is refused, as on Windows), and the others answer as Windows does on success.
 * Windows builds keep the real user32. */
#include <stdint.h>

#define MAX_ENTRIES 256

typedef struct { intptr_t hwnd; int index; intptr_t value; int used; } window_long;
typedef struct { intptr_t hwnd; int id; unsigned mod; unsigned key; int used; } hot_key;

static window_long longs[MAX_ENTRIES];
static hot_key keys[MAX_ENTRIES];

static window_long *find_long(intptr_t hwnd, int index, int create)
{
    window_long *free_slot = 0;
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (longs[i].used && longs[i].hwnd == hwnd && longs[i].index == index) return &longs[i];
        if (!longs[i].used && !free_slot) free_slot = &longs[i];
    }
    if (!create || !free_slot) return 0;
    free_slot->used = 1; free_slot->hwnd = hwnd; free_slot->index = index; free_slot->value = 0;
    return free_slot;
}

intptr_t GetWindowLongPtrW(intptr_t hwnd, int index)
{
    window_long *entry = find_long(hwnd, index, 0);
    return entry ? entry->value : 0;
}

intptr_t SetWindowLongPtrW(intptr_t hwnd, int index, intptr_t value)
{
    window_long *entry = find_long(hwnd, index, 1);
    if (!entry) return 0;
    intptr_t previous = entry->value;
    entry->value = value;
    return previous;
}

int RegisterHotKey(intptr_t hwnd, int id, unsigned mod, unsigned key)
{
    hot_key *free_slot = 0;
    for (int i = 0; i < MAX_ENTRIES; i++) {
        if (keys[i].used && keys[i].mod == mod && keys[i].key == key) return 0;
        if (keys[i].used && keys[i].hwnd == hwnd && keys[i].id == id) return 0;
        if (!keys[i].used && !free_slot) free_slot = &keys[i];
    }
    if (!free_slot) return 0;
    free_slot->used = 1; free_slot->hwnd = hwnd; free_slot->id = id; free_slot->mod = mod; free_slot->key = key;
    return 1;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    for (int i = 0; i < MAX_ENTRIES; i++)
        if (keys[i].used && keys[i].hwnd == hwnd && keys[i].id == id) { keys[i].used = 0; return 1; }
    return 0;
}

int SetWindowPos(intptr_t hwnd, intptr_t after, int x, int y, int cx, int cy, unsigned flags) { return 1; }

int SetForegroundWindow(intptr_t hwnd) { return 1; }

int ShowWindow(intptr_t hwnd, int command) { return 1; }
