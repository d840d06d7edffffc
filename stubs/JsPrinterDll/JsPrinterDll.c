/*
 * Stand-in for the printer maker's native USB library JsPrinterDll and the printer behind it, so
 * that the configurator runs without either. The stand-in printer prints every byte written to it
 * into a file: the path in the environment variable JSPRINTER_OUT, else printer.out in the working
 * directory. It never has anything to answer to a read.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

#ifdef _WIN32
#define JS_EXPORT __declspec(dllexport)
#define JS_CALL __stdcall
#else
#define JS_EXPORT
#define JS_CALL
#endif

#define MAX_HANDLES 16

/* s_open[i] is nonzero while handle i + 1 is open. */
static int s_open[MAX_HANDLES];

static int is_open(void *hUsb)
{
    intptr_t handle = (intptr_t)hUsb;
    return handle >= 1 && handle <= MAX_HANDLES && s_open[handle - 1];
}

/* Returns the smallest free handle (1, 2, ...), or -1 when all are taken. */
JS_EXPORT void *JS_CALL OpenUsb(void)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (!s_open[i]) {
            s_open[i] = 1;
            return (void *)(intptr_t)(i + 1);
        }
    }
    return (void *)(intptr_t)-1;
}

/* Appends the bytes to the printer's output file; the count written comes back through written. */
JS_EXPORT int JS_CALL WriteUsb(void *hUsb, const void *sendBuf, uint32_t sendBufSize, uint32_t *written)
{
    const char *path = getenv("JSPRINTER_OUT");
    FILE *out;
    size_t count;

    *written = 0;
    if (!is_open(hUsb) || (out = fopen(path && *path ? path : "printer.out", "ab")) == NULL) {
        return 0;
    }
    count = fwrite(sendBuf, 1, sendBufSize, out);
    if (fclose(out) != 0) {
        return 0;
    }
    *written = (uint32_t)count;
    return count == sendBufSize;
}

/* The stand-in printer has nothing to answer: no byte is read. */
JS_EXPORT int JS_CALL ReadUsb(void *hUsb, uint8_t *inBuffer, uint32_t bufferSize, uint32_t *readed)
{
    (void)hUsb;
    (void)inBuffer;
    (void)bufferSize;
    *readed = 0;
    return 0;
}

JS_EXPORT int JS_CALL CloseUsb(void *hUsb)
{
    if (!is_open(hUsb)) {
        return 0;
    }
    s_open[(intptr_t)hUsb - 1] = 0;
    return 1;
}
