/* Stand-in for Windows' OLE Automation library (oleaut32.dll), which these machines lack.
   It exports only LoadTypeLibEx: it checks that the named file opens and hands back a minimal
   reference-counted COM object (IUnknown only). It registers nothing and parses nothing. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef int32_t HRESULT;
#define S_OK 0
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define TYPE_E_CANTLOADLIBRARY ((HRESULT)0x80029C4A)

typedef struct TypeLib TypeLib;
typedef struct {
    HRESULT (*QueryInterface)(TypeLib *self, const unsigned char *iid, void **out);
    uint32_t (*AddRef)(TypeLib *self);
    uint32_t (*Release)(TypeLib *self);
} TypeLibVtbl;
struct TypeLib { const TypeLibVtbl *vtbl; uint32_t refs; };

static const unsigned char IID_IUnknown[16] =
    { 0, 0, 0, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46 };

static uint32_t AddRef(TypeLib *self) { return ++self->refs; }

static uint32_t Release(TypeLib *self)
{
    uint32_t refs = --self->refs;
    if (refs == 0) free(self);
    return refs;
}

static HRESULT QueryInterface(TypeLib *self, const unsigned char *iid, void **out)
{
    if (memcmp(iid, IID_IUnknown, sizeof IID_IUnknown) != 0) { *out = NULL; return E_NOINTERFACE; }
    AddRef(self);
    *out = self;
    return S_OK;
}

static const TypeLibVtbl typeLibVtbl = { QueryInterface, AddRef, Release };

/* Writes the UTF-16 name as UTF-8 into a new buffer. */
static char *Utf8Name(const uint16_t *name)
{
    size_t length = 0;
    while (name[length]) length++;
    char *utf8 = malloc(length * 3 + 1), *p = utf8;
    if (!utf8) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = name[i];
        if (c >= 0xD800 && c < 0xDC00 && name[i + 1] >= 0xDC00 && name[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F)); *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = '\0';
    return utf8;
}

HRESULT LoadTypeLibEx(const uint16_t *name, int regKind, void **typeLib)
{
    (void)regKind;
    *typeLib = NULL;
    char *path = Utf8Name(name);
    if (!path) return E_OUTOFMEMORY;
    FILE *file = fopen(path, "rb");
    free(path);
    if (!file) return TYPE_E_CANTLOADLIBRARY;
    fclose(file);
    TypeLib *lib = malloc(sizeof *lib);
    if (!lib) return E_OUTOFMEMORY;
    lib->vtbl = &typeLibVtbl;
    lib->refs = 1;
    *typeLib = lib;
    return S_OK;
}
