/*
 * Stands in for the maker's native XIM minifier library (xim-minifier-x86/x64),
 * which is not available. Its algorithm cannot be known, so this stand-in hands the
 * image back unchanged: the minified size is the input size.
 * Built by xim-minifier.targets (gcc) into libxim-minifier-x64.so and libxim-minifier-x86.so.
 */
#include <string.h>

#define XIM_EXPORT __attribute__((visibility("default")))

XIM_EXPORT unsigned int M2M_XIM_MinificatorVer(void)
{
    return 1u;
}

XIM_EXPORT int M2M_XIM_GetMinifiedSize(const unsigned char *original, int originalSize)
{
    (void)original;
    return originalSize < 0 ? 0 : originalSize;
}

XIM_EXPORT int M2M_XIM_Minificator(const unsigned char *original, int originalSize,
                                   unsigned char *minified, int minifiedSize)
{
    int count;
    if (original == NULL || minified == NULL || originalSize < 0 || minifiedSize < 0)
        return -1;
    count = originalSize < minifiedSize ? originalSize : minifiedSize;
    memcpy(minified, original, (size_t)count);
    return count;
}
