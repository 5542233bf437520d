/*
 * STAND-IN for Windows' user32.dll, for running the LorviNex client under Mono where there is no
 * user32. It is not an input driver: it exports SendInput only, with Windows' INPUT layout for
 * 64-bit, prints each input it is handed to standard error and returns how many it took.
 * Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c, then put stubs/ on LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <stdio.h>

typedef struct {
    int32_t dx, dy;
    uint32_t mouseData, dwFlags, time;
    uintptr_t dwExtraInfo;
} MOUSEINPUT;

typedef struct {
    uint16_t wVk, wScan;
    uint32_t dwFlags, time;
    uintptr_t dwExtraInfo;
} KEYBDINPUT;

typedef struct {
    uint32_t type;
    union { MOUSEINPUT mi; KEYBDINPUT ki; } u;
} INPUT;

uint32_t SendInput(uint32_t count, const INPUT *inputs, int32_t size)
{
    if (size != (int32_t)sizeof(INPUT)) {
        fprintf(stderr, "[user32 stand-in] SendInput: cbSize %d, expected %zu\n", size, sizeof(INPUT));
        return 0;
    }
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == 0)
            fprintf(stderr, "[user32 stand-in] mouse dx=%d dy=%d data=%d flags=0x%04x\n",
                    in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        else if (in->type == 1)
            fprintf(stderr, "[user32 stand-in] key vk=0x%02x scan=0x%04x flags=0x%x\n",
                    in->u.ki.wVk, in->u.ki.wScan, in->u.ki.dwFlags);
        else
            fprintf(stderr, "[user32 stand-in] input type=%u\n", in->type);
    }
    return count;
}
