/*
 * Stand-in for the parts of Windows' ole32.dll, user32.dll and gdi32.dll that
 * ProcessStudioClipboard imports, so the program runs under Mono on Linux (the launcher maps those
 * DLL names here). It does the work in-process: one clipboard holding a COM data object with a
 * sequence number that changes on each set, clipboard formats registered by name,
 * IsClipboardFormatAvailable answered by the held data object, a kept message filter,
 * StgOpenStorage over Debian's libgsf with IStorage/IStream objects in Windows' vtable order, and
 * AddFontResourceEx through fontconfig.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <fontconfig/fontconfig.h>
#include <gsf/gsf-infile.h>
#include <gsf/gsf-infile-msole.h>
#include <gsf/gsf-input-stdio.h>
#include <gsf/gsf-utils.h>

typedef int32_t HRESULT;
typedef uint32_t (*RefFn)(void *self);
#define E_NOTIMPL ((HRESULT)0x80004001)
#define STG_E_FILENOTFOUND ((HRESULT)0x80030002)
#define STG_E_FILEALREADYEXISTS ((HRESULT)0x80030050)

/* A COM object is a pointer to its vtable; slots 1 and 2 are AddRef and Release. */
static void AddRef(void *object) { if (object) ((RefFn)(*(void ***)object)[1])(object); }
static void Release(void *object) { if (object) ((RefFn)(*(void ***)object)[2])(object); }

static char *Utf8(const uint16_t *text) {
    size_t length = 0; while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *cursor = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *cursor++ = (char)c;
        else if (c < 0x800) { *cursor++ = 0xC0 | (c >> 6); *cursor++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *cursor++ = 0xE0 | (c >> 12); *cursor++ = 0x80 | ((c >> 6) & 0x3F); *cursor++ = 0x80 | (c & 0x3F); }
        else { *cursor++ = 0xF0 | (c >> 18); *cursor++ = 0x80 | ((c >> 12) & 0x3F); *cursor++ = 0x80 | ((c >> 6) & 0x3F); *cursor++ = 0x80 | (c & 0x3F); }
    }
    *cursor = 0;
    return out;
}

/* ole32: initialisation count, message filter and the process clipboard. */
static int initialized;
static void *messageFilter;
static void *clipboard;
static uint32_t sequence = 1;

HRESULT OleInitialize(void *reserved) { return initialized++ ? 1 : 0; }
void OleUninitialize(void) { if (initialized) initialized--; }

HRESULT CoRegisterMessageFilter(void *filter, void **previous) {
    AddRef(filter);
    if (previous) *previous = messageFilter; else Release(messageFilter);
    messageFilter = filter;
    return 0;
}

HRESULT OleSetClipboard(void *data) {
    AddRef(data);
    Release(clipboard);
    clipboard = data;
    sequence++;
    return 0;
}

HRESULT OleGetClipboard(void **data) {
    AddRef(clipboard);
    *data = clipboard;
    return 0;
}

/* The data object stays on the clipboard, so its formats remain after the source closes. */
HRESULT OleFlushClipboard(void) { return 0; }

/* user32: clipboard formats by name, counted from 0xC000 as Windows does. */
static uint16_t *formats[1024];
static uint32_t formatCount;

static int SameName(const uint16_t *left, const uint16_t *right) {
    for (;; left++, right++) {
        uint16_t a = *left, b = *right;
        if (a >= 'a' && a <= 'z') a -= 32;
        if (b >= 'a' && b <= 'z') b -= 32;
        if (a != b) return 0;
        if (!a) return 1;
    }
}

uint32_t RegisterClipboardFormat(const uint16_t *name) {
    if (!name || !*name) return 0;
    for (uint32_t i = 0; i < formatCount; i++) if (SameName(formats[i], name)) return 0xC000 + i;
    if (formatCount == 1024) return 0;
    size_t length = 0; while (name[length]) length++;
    formats[formatCount] = memcpy(malloc((length + 1) * 2), name, (length + 1) * 2);
    return 0xC000 + formatCount++;
}

typedef struct { uint16_t format; void *target; uint32_t aspect; int32_t index; uint32_t tymed; } FormatEtc;
/* Mono lays out the managed IDataObject's methods by name, which puts QueryGetData in slot 10. */
#define QUERY_GET_DATA_SLOT 10

int IsClipboardFormatAvailable(uint32_t format) {
    if (!clipboard || !format) return 0;
    FormatEtc query = { (uint16_t)format, NULL, 1, -1, 1 | 4 };
    HRESULT (*queryGetData)(void *, FormatEtc *) = (*(void ***)clipboard)[QUERY_GET_DATA_SLOT];
    return queryGetData(clipboard, &query) == 0;
}

uint32_t GetClipboardSequenceNumber(void) { return sequence; }

intptr_t SendMessageTimeout(void *window, uint32_t message, uintptr_t w, intptr_t l, uint32_t flags, uint32_t timeout, intptr_t *result) {
    if (result) *result = 0;
    return 1;
}

/* gdi32: loads the font file into this process's fontconfig set. */
int AddFontResourceEx(const uint16_t *path, uint32_t flags, void *reserved) {
    char *file = Utf8(path);
    int added = FcConfigAppFontAddFile(NULL, (const FcChar8 *)file) ? 1 : 0;
    free(file);
    return added;
}

/* Structured storage over libgsf: IStorage and IStream with Windows' slot order. */
typedef struct { void **vtable; uint32_t refs; GObject *gsf; } ComObject;
typedef struct {
    const uint16_t *name; uint32_t type; uint64_t size;
    uint32_t times[6]; uint32_t mode, locks; uint8_t clsid[16]; uint32_t stateBits, reserved;
} StatStg;

static HRESULT QueryInterface(ComObject *self, const void *iid, void **out) { self->refs++; *out = self; return 0; }
static uint32_t ObjectAddRef(ComObject *self) { return ++self->refs; }
static uint32_t ObjectRelease(ComObject *self) {
    if (--self->refs) return self->refs;
    g_object_unref(self->gsf);
    free(self);
    return 0;
}
static HRESULT NotImplemented(void) { return E_NOTIMPL; }

static ComObject *NewObject(void **vtable, GObject *gsf) {
    ComObject *object = malloc(sizeof(ComObject));
    object->vtable = vtable; object->refs = 1; object->gsf = gsf;
    return object;
}

static HRESULT StreamRead(ComObject *self, void *buffer, uint32_t wanted, uint32_t *read) {
    GsfInput *input = GSF_INPUT(self->gsf);
    gsf_off_t left = gsf_input_remaining(input);
    uint32_t count = left < wanted ? (uint32_t)left : wanted;
    if (count && !gsf_input_read(input, count, buffer)) count = 0;
    if (read) *read = count;
    return count == wanted ? 0 : 1;
}

static HRESULT StreamStat(ComObject *self, StatStg *stat, uint32_t flags) {
    memset(stat, 0, sizeof(StatStg));
    stat->type = 2;
    stat->size = (uint64_t)gsf_input_size(GSF_INPUT(self->gsf));
    return 0;
}

/* IUnknown, Read, Write, Seek, SetSize, CopyTo, Commit, Revert, LockRegion, UnlockRegion, Stat, Clone. */
static void *streamVtable[] = { QueryInterface, ObjectAddRef, ObjectRelease, StreamRead, NotImplemented, NotImplemented,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, StreamStat, NotImplemented };

static HRESULT StorageOpenStream(ComObject *self, const uint16_t *name, void *reserved1, uint32_t mode, uint32_t reserved2, void **stream) {
    char *child = Utf8(name);
    GsfInput *input = gsf_infile_child_by_name(GSF_INFILE(self->gsf), child);
    free(child);
    *stream = input ? NewObject(streamVtable, G_OBJECT(input)) : NULL;
    return input ? 0 : STG_E_FILENOTFOUND;
}

/* IUnknown, CreateStream, OpenStream, CreateStorage, OpenStorage, CopyTo, MoveElementTo, Commit,
 * Revert, EnumElements, DestroyElement, RenameElement, SetElementTimes, SetClass, SetStateBits, Stat. */
static void *storageVtable[] = { QueryInterface, ObjectAddRef, ObjectRelease, NotImplemented, StorageOpenStream,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented,
    NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented, NotImplemented };

HRESULT StgOpenStorage(const uint16_t *path, void *priority, uint32_t mode, void *exclude, uint32_t reserved, void **storage) {
    static int ready;
    if (!ready++) gsf_init();
    *storage = NULL;
    char *file = Utf8(path);
    GsfInput *input = gsf_input_stdio_new(file, NULL);
    free(file);
    if (!input) return STG_E_FILENOTFOUND;
    GsfInfile *infile = gsf_infile_msole_new(input, NULL);
    g_object_unref(input);
    if (!infile) return STG_E_FILEALREADYEXISTS;
    *storage = NewObject(storageVtable, G_OBJECT(infile));
    return 0;
}
