/*
 * Stand-in for the one Windows GDI call that Mono's libgdiplus lacks: AddFontMemResourceEx, which
 * AppFont uses to register its embedded font with GDI for the process. Under Mono the text is drawn
 * through GDI+ (the private font collection AppFont also fills), so this only reports one font
 * installed and hands back the font's own address as a non-null handle.
 * Built and mapped by stubs/gdi_font.sh.
 */
#include <stdint.h>

void *AddFontMemResourceEx(void *font, uint32_t size, void *pdv, uint32_t *count)
{
    (void)size;
    (void)pdv;
    if (count)
        *count = 1;
    return font;
}
