/* Stand-in for the automated cryo box's COM component and for ole32's CoCreateInstance, neither of
 * which exists here: Mono looks for ole32.dll as libole32.so on LD_LIBRARY_PATH. It is no device:
 * Insert and Retract raise at once, on every advised sink, the events that the box's move would raise.
 * Build: gcc -shared -fPIC -o stubs/libole32.so stubs/ole32.c */
#include <stddef.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int32_t HRESULT;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT) 0x80004001)
#define E_NOINTERFACE ((HRESULT) 0x80004002)
#define E_OUTOFMEMORY ((HRESULT) 0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT) 0x80040154)
#define CONNECT_E_NOCONNECTION ((HRESULT) 0x80040200)

enum { Inserted = 0, Retracted = 1, Inserting = 2, Retracting = 3 };

static const GUID CLSID_CAutomatedCryoBox = { 0xFAF6BF1D, 0x8DCE, 0x4240, { 0xAF, 0xB5, 0x75, 0xBE, 0xD5, 0xF3, 0x85, 0x20 } };
static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } };
static const GUID IID_IAutomatedCryoBox = { 0xF4C07F40, 0x1DC7, 0x45DA, { 0x98, 0x21, 0x69, 0x93, 0x94, 0x9A, 0x9D, 0x93 } };
static const GUID IID_IAutomatedCryoBoxEvents = { 0x832203EA, 0x6A9C, 0x4154, { 0xB3, 0x7C, 0x92, 0x41, 0x79, 0xB9, 0x4C, 0xB6 } };
static const GUID IID_IConnectionPointContainer = { 0xB196B284, 0xBAB4, 0x101A, { 0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07 } };
static const GUID IID_IConnectionPoint = { 0xB196B286, 0xBAB4, 0x101A, { 0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07 } };

/* An advised sink, called through the vtable of IAutomatedCryoBoxEvents. */
typedef struct Sink Sink;
typedef struct
{
    HRESULT (*QueryInterface)(Sink *self, const GUID *iid, void **out);
    uint32_t (*AddRef)(Sink *self);
    uint32_t (*Release)(Sink *self);
    HRESULT (*StateChanged)(Sink *self, int32_t state);
    HRESULT (*RestrictionsChanged)(Sink *self, int16_t restricted);
} SinkVtbl;
struct Sink { const SinkVtbl *vtbl; };

typedef struct Connection
{
    uint32_t cookie;
    Sink *sink;
    struct Connection *next;
} Connection;

/* Each interface of the box is a Face: its vtable, then the box it belongs to. */
typedef struct Box Box;
typedef struct { const void *vtbl; Box *box; } Face;
struct Box
{
    Face cryo_box, container, point;
    uint32_t refs, last_cookie;
    Connection *connections;
};

static HRESULT query_interface(Face *self, const GUID *iid, void **out)
{
    Box *box = self->box;
    if (!memcmp(iid, &IID_IUnknown, sizeof(GUID)) || !memcmp(iid, &IID_IAutomatedCryoBox, sizeof(GUID)))
        *out = &box->cryo_box;
    else if (!memcmp(iid, &IID_IConnectionPointContainer, sizeof(GUID)))
        *out = &box->container;
    else if (!memcmp(iid, &IID_IConnectionPoint, sizeof(GUID)))
        *out = &box->point;
    else
    {
        *out = NULL;
        return E_NOINTERFACE;
    }
    box->refs++;
    return S_OK;
}

static uint32_t add_ref(Face *self)
{
    return ++self->box->refs;
}

static uint32_t release(Face *self)
{
    Box *box = self->box;
    uint32_t refs = --box->refs;
    if (refs == 0)
    {
        while (box->connections)
        {
            Connection *connection = box->connections;
            box->connections = connection->next;
            connection->sink->vtbl->Release(connection->sink);
            free(connection);
        }
        free(box);
    }
    return refs;
}

static HRESULT not_implemented(Face *self)
{
    (void) self;
    return E_NOTIMPL;
}

static void raise_move(Box *box, int32_t moving, int32_t done)
{
    Connection *c;
    for (c = box->connections; c; c = c->next)
        c->sink->vtbl->RestrictionsChanged(c->sink, -1);
    for (c = box->connections; c; c = c->next)
        c->sink->vtbl->StateChanged(c->sink, moving);
    for (c = box->connections; c; c = c->next)
        c->sink->vtbl->StateChanged(c->sink, done);
    for (c = box->connections; c; c = c->next)
        c->sink->vtbl->RestrictionsChanged(c->sink, 0);
}

static HRESULT insert(Face *self)
{
    raise_move(self->box, Inserting, Inserted);
    return S_OK;
}

static HRESULT retract(Face *self)
{
    raise_move(self->box, Retracting, Retracted);
    return S_OK;
}

static HRESULT find_connection_point(Face *self, const GUID *iid, void **out)
{
    if (memcmp(iid, &IID_IAutomatedCryoBoxEvents, sizeof(GUID)))
    {
        *out = NULL;
        return CONNECT_E_NOCONNECTION;
    }
    return query_interface(self, &IID_IConnectionPoint, out);
}

static HRESULT advise(Face *self, Sink *unknown, uint32_t *cookie)
{
    Box *box = self->box;
    Sink *sink;
    Connection *connection;
    HRESULT hr = unknown->vtbl->QueryInterface(unknown, &IID_IAutomatedCryoBoxEvents, (void **) &sink);
    if (hr != S_OK)
        return hr;
    connection = malloc(sizeof(Connection));
    if (!connection)
    {
        sink->vtbl->Release(sink);
        return E_OUTOFMEMORY;
    }
    connection->cookie = *cookie = ++box->last_cookie;
    connection->sink = sink;
    connection->next = box->connections;
    box->connections = connection;
    return S_OK;
}

static HRESULT unadvise(Face *self, uint32_t cookie)
{
    Connection **link;
    for (link = &self->box->connections; *link; link = &(*link)->next)
    {
        Connection *connection = *link;
        if (connection->cookie == cookie)
        {
            *link = connection->next;
            connection->sink->vtbl->Release(connection->sink);
            free(connection);
            return S_OK;
        }
    }
    return CONNECT_E_NOCONNECTION;
}

/* The vtables, in the order of each interface's declaration. */
static const struct
{
    HRESULT (*QueryInterface)(Face *, const GUID *, void **);
    uint32_t (*AddRef)(Face *);
    uint32_t (*Release)(Face *);
    HRESULT (*Insert)(Face *);
    HRESULT (*Retract)(Face *);
} cryo_box_vtbl = { query_interface, add_ref, release, insert, retract };

static const struct
{
    HRESULT (*QueryInterface)(Face *, const GUID *, void **);
    uint32_t (*AddRef)(Face *);
    uint32_t (*Release)(Face *);
    HRESULT (*EnumConnectionPoints)(Face *);
    HRESULT (*FindConnectionPoint)(Face *, const GUID *, void **);
} container_vtbl = { query_interface, add_ref, release, not_implemented, find_connection_point };

static const struct
{
    HRESULT (*QueryInterface)(Face *, const GUID *, void **);
    uint32_t (*AddRef)(Face *);
    uint32_t (*Release)(Face *);
    HRESULT (*GetConnectionInterface)(Face *);
    HRESULT (*GetConnectionPointContainer)(Face *);
    HRESULT (*Advise)(Face *, Sink *, uint32_t *);
    HRESULT (*Unadvise)(Face *, uint32_t);
    HRESULT (*EnumConnections)(Face *);
} point_vtbl = { query_interface, add_ref, release, not_implemented, not_implemented, advise, unadvise, not_implemented };

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **out)
{
    Box *box;
    HRESULT hr;
    (void) outer;
    (void) context;
    *out = NULL;
    if (memcmp(clsid, &CLSID_CAutomatedCryoBox, sizeof(GUID)))
        return REGDB_E_CLASSNOTREG;
    box = calloc(1, sizeof(Box));
    if (!box)
        return E_OUTOFMEMORY;
    box->cryo_box = (Face) { &cryo_box_vtbl, box };
    box->container = (Face) { &container_vtbl, box };
    box->point = (Face) { &point_vtbl, box };
    hr = query_interface(&box->cryo_box, iid, out);
    if (hr != S_OK)
        free(box);
    return hr;
}
