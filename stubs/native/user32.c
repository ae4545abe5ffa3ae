/* Stand-in for Windows' user32: the window in front (the app the example put there) and
 * SendInput, which prints each key it gets. Built as libuser32.so, which Mono loads for user32.dll. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define INPUT_KEYBOARD 1
#define KEYEVENTF_EXTENDEDKEY 0x1
#define KEYEVENTF_KEYUP 0x2
#define FRONT_WINDOW ((void *)0x10)

typedef struct
{
    uint16_t vk;
    uint16_t scan;
    uint32_t flags;
    uint32_t time;
    uintptr_t extra;
} KEYBDINPUT;

/* The union of INPUT is as large as its mouse member, 8 bytes more than KEYBDINPUT. */
typedef struct
{
    uint32_t type;
    KEYBDINPUT ki;
    uint32_t pad[2];
} INPUT;

static uint32_t front_process;
static char last_call[1024];

/* The example puts the process of an app in front. */
void PutInFront(uint32_t process_id)
{
    front_process = process_id;
    snprintf(last_call, sizeof last_call, "user32: process %u in front", process_id);
    printf("[stand-in] %s\n", last_call);
    fflush(stdout);
}

void *GetForegroundWindow(void)
{
    return front_process ? FRONT_WINDOW : NULL;
}

uint32_t GetWindowThreadProcessId(void *window, uint32_t *process_id)
{
    *process_id = window == FRONT_WINDOW ? front_process : 0;
    return *process_id ? 1 : 0;
}

uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    if (size != (int)sizeof(INPUT))
    {
        return 0;
    }
    int length = snprintf(last_call, sizeof last_call, "user32 SendInput:");
    for (uint32_t i = 0; i < count && inputs[i].type == INPUT_KEYBOARD && length < (int)sizeof last_call; i++)
    {
        const KEYBDINPUT *key = &inputs[i].ki;
        length += snprintf(last_call + length, sizeof last_call - length, " 0x%02X %s%s",
            key->vk, (key->flags & KEYEVENTF_KEYUP) ? "up" : "down", (key->flags & KEYEVENTF_EXTENDEDKEY) ? " (extended)" : "");
    }
    printf("[stand-in] %s\n", last_call);
    fflush(stdout);
    return count;
}

/* The last call, as printed. */
const char *LastCall(void)
{
    return last_call;
}
