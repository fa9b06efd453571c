/*
 * Stand-in for the one Windows GDI call that Mono's libgdiplus lacks: AddFontMemResourceEx, which
 * makes a font held in memory available to the calling process by its name. Here that is done with
 * fontconfig, which libgdiplus asks for font metrics: the bytes are copied into an anonymous
 * in-memory file that lives as long as the process, and that file is added to fontconfig's current
 * configuration as an application font. Returns the font's address as a non-null handle and one
 * font installed, or NULL when the font could not be added.
 * Built and mapped by stubs/gdi_font.sh.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <sys/mman.h>
#include <unistd.h>

typedef struct _FcConfig FcConfig;
int FcConfigAppFontAddFile(FcConfig *config, const unsigned char *file);

void *AddFontMemResourceEx(void *font, uint32_t size, void *pdv, uint32_t *count)
{
    char path[64];
    int fd = memfd_create("gdi-font", 0);
    (void)pdv;
    if (fd < 0 || write(fd, font, size) != (ssize_t)size)
        return NULL;
    snprintf(path, sizeof path, "/proc/self/fd/%d", fd);
    if (!FcConfigAppFontAddFile(NULL, (const unsigned char *)path))
        return NULL;
    if (count)
        *count = 1;
    return font;
}
