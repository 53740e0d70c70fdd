/* Stand-in for Windows' kernel32 activation-context calls (CreateActCtxW, ReleaseActCtx), so that
 * ClientPrerequisites.ProbeVersion runs under Mono. Mono maps kernel32.dll here through
 * PririRel.dll.config on non-Windows systems only. The side-by-side store is the folder named by
 * WINSXS_DIR: an assembly is installed when a folder <name>_<version> stands there. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_SXS_CANT_GEN_ACTCTX 14001
#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)

typedef struct
{
    uint32_t size;
    uint32_t flags;
    const uint16_t *source;
} ACTCTXW;

/* Copies the attribute's value that follows `name="` in text into out; 0 when it is missing. */
static int attribute(const char *text, const char *name, char *out, size_t length)
{
    char key[32];
    snprintf(key, sizeof key, " %s=\"", name);
    const char *start = strstr(text, key);
    if (start == NULL)
        return 0;
    start += strlen(key);
    const char *end = strchr(start, '"');
    if (end == NULL || (size_t)(end - start) >= length)
        return 0;
    memcpy(out, start, end - start);
    out[end - start] = 0;
    return 1;
}

static char *read_manifest(const uint16_t *source)
{
    char path[4096];
    size_t used = 0;
    /* The probe's paths are ASCII; other characters cannot name a file here. */
    for (; source != NULL && *source != 0; source++)
    {
        if (*source > 127 || used + 1 >= sizeof path)
            return NULL;
        path[used++] = (char)*source;
    }
    path[used] = 0;
    FILE *file = used == 0 ? NULL : fopen(path, "rb");
    if (file == NULL)
        return NULL;
    char *text = calloc(1, 65537);
    if (text != NULL)
        fread(text, 1, 65536, file);
    fclose(file);
    return text;
}

void *CreateActCtxW(const ACTCTXW *context)
{
    char *text = read_manifest(context == NULL ? NULL : context->source);
    if (text == NULL)
    {
        errno = ERROR_FILE_NOT_FOUND;
        return INVALID_HANDLE_VALUE;
    }
    char name[256], version[64], folder[4096];
    const char *dependency = strstr(text, "<dependentAssembly>");
    const char *store = getenv("WINSXS_DIR");
    struct stat info;
    int found = dependency != NULL && store != NULL
        && attribute(dependency, "name", name, sizeof name)
        && attribute(dependency, "version", version, sizeof version)
        && (size_t)snprintf(folder, sizeof folder, "%s/%s_%s", store, name, version) < sizeof folder
        && stat(folder, &info) == 0 && S_ISDIR(info.st_mode);
    free(text);
    if (!found)
    {
        errno = ERROR_SXS_CANT_GEN_ACTCTX;
        return INVALID_HANDLE_VALUE;
    }
    return strdup(folder);
}

void ReleaseActCtx(void *context)
{
    free(context);
}
