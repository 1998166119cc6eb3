/* Stand-in for the Windows DLLs the program calls; Mono maps them here through Companion.exe.config. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint8_t bytes[16]; } GUID;
typedef struct IUnknown IUnknown;
typedef struct {
    HRESULT (*QueryInterface)(IUnknown *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(IUnknown *self);
    uint32_t (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown { IUnknownVtbl *vtbl; };

#define S_OK 0
#define S_FALSE 1
#define E_INVALIDARG ((HRESULT)0x80070057)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define HRESULT_NO_ASSOCIATION ((HRESULT)0x80070483)

/* Class objects registered by CoRegisterClassObject, found by CLSID; a cookie is its slot + 1. */
static struct { GUID clsid; IUnknown *object; } classes[64];

HRESULT CoRegisterClassObject(const GUID *clsid, IUnknown *object, uint32_t context, uint32_t flags, uint32_t *cookie)
{
    for (uint32_t i = 0; i < 64; i++) {
        if (classes[i].object) continue;
        object->vtbl->AddRef(object);
        classes[i].clsid = *clsid;
        classes[i].object = object;
        *cookie = i + 1;
        return S_OK;
    }
    return E_OUTOFMEMORY;
}

HRESULT CoRevokeClassObject(uint32_t cookie)
{
    if (cookie == 0 || cookie > 64 || !classes[cookie - 1].object) return E_INVALIDARG;
    IUnknown *object = classes[cookie - 1].object;
    classes[cookie - 1].object = NULL;
    object->vtbl->Release(object);
    return S_OK;
}

HRESULT CoGetClassObject(const GUID *clsid, uint32_t context, void *server, const GUID *iid, void **out)
{
    *out = NULL;
    for (int i = 0; i < 64; i++)
        if (classes[i].object && memcmp(&classes[i].clsid, clsid, sizeof(GUID)) == 0)
            return classes[i].object->vtbl->QueryInterface(classes[i].object, iid, out);
    return REGDB_E_CLASSNOTREG;
}

/* A scheme counts as handled when xdg-mime names a default handler for it. Only the size is
 * reported: the handler's name plus its terminator. */
HRESULT AssocQueryStringW(int32_t flags, int32_t kind, const uint16_t *assoc, const uint16_t *extra, uint16_t *output, uint32_t *size)
{
    char scheme[256], command[320], handler[512] = "";
    size_t n = 0;
    for (; assoc[n] && n < sizeof scheme - 1; n++) {
        char c = (char)assoc[n];
        if (assoc[n] > 127 || !(c == '+' || c == '-' || c == '.' || (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')))
            return E_INVALIDARG;
        scheme[n] = c;
    }
    scheme[n] = 0;
    snprintf(command, sizeof command, "xdg-mime query default x-scheme-handler/%s 2>/dev/null", scheme);
    FILE *query = popen(command, "r");
    if (!query) return HRESULT_NO_ASSOCIATION;
    if (!fgets(handler, sizeof handler, query)) handler[0] = 0;
    pclose(query);
    handler[strcspn(handler, "\r\n")] = 0;
    if (!handler[0]) return HRESULT_NO_ASSOCIATION;
    *size = (uint32_t)strlen(handler) + 1;
    return S_FALSE;
}

HRESULT RegisterApplicationRestart(const uint16_t *arguments, uint32_t flags) { return S_OK; }

HRESULT WindowsAppRuntime_EnsureIsLoaded(void) { return S_OK; }
