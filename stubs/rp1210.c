/* Stand-in for the NEXIQ USB-Link 2 RP1210 adapter driver (NULN2R32.dll, as NULN2R32.ini names
 * it), with a truck's J1939 network behind it (truck.c). It exports the five calls Rp1210.cs
 * makes, for J1939 only.
 * Send layout: PGN (3 bytes, low first), how/priority, source, destination, data.
 * Read layout: 4-byte timestamp in ms (high first), PGN (3 bytes, low first), how/priority,
 * source, destination, data; a multi-packet message such as the VIN comes whole in one read. */
#include "truck.h"
#include <stdlib.h>
#include <string.h>

#define MAX_CLIENTS 16
#define QUEUE 256
#define DEVICE_ID 1
#define PGN_REQUEST 59904
#define PGN_DM1 65226
#define PGN_DM2 65227
#define PGN_DM3 65228
#define PGN_DM11 65235

/* RP1210 return codes: 0 is success, errors are 128 and up. */
#define ERR_INVALID_CLIENT_ID 129
#define ERR_CLIENT_AREA_FULL 131
#define ERR_INVALID_DEVICE 134
#define ERR_INVALID_PROTOCOL 136
#define ERR_HARDWARE_NOT_RESPONDING 142
#define ERR_COMMAND_NOT_SUPPORTED 143
#define ERR_MESSAGE_TOO_LONG 141
#define ERR_MESSAGE_NOT_SENT 146

typedef struct {
    int len;
    uint8_t b[MAX_DATA + 10];
} Msg;

typedef struct {
    int used, kbps, head, count;
    Msg q[QUEUE];
} Client;

static Truck truck;
static long start;
static Client clients[MAX_CLIENTS];

static Client *client(int id) { return id >= 0 && id < MAX_CLIENTS && clients[id].used ? &clients[id] : NULL; }

/* Nodes are heard only at the network's own speed. */
static int hears(const Client *c) { return truck.j1939_kbps && c->kbps == truck.j1939_kbps; }

/* Queues a frame for every client that hears it; a full queue drops its oldest. */
static void deliver(int pgn, int sa, int da, const uint8_t *d, int len)
{
    long ts = truck_ms() - start;
    for (int i = 0; i < MAX_CLIENTS; i++) {
        Client *c = &clients[i];
        Msg *m;
        if (!c->used || !hears(c)) continue;
        if (c->count == QUEUE) { c->head = (c->head + 1) % QUEUE; c->count--; }
        m = &c->q[(c->head + c->count++) % QUEUE];
        m->b[0] = (uint8_t)(ts >> 24); m->b[1] = (uint8_t)(ts >> 16); m->b[2] = (uint8_t)(ts >> 8); m->b[3] = (uint8_t)ts;
        m->b[4] = (uint8_t)pgn; m->b[5] = (uint8_t)(pgn >> 8); m->b[6] = (uint8_t)(pgn >> 16);
        m->b[7] = 6; m->b[8] = (uint8_t)sa; m->b[9] = (uint8_t)da;
        memcpy(m->b + 10, d, len);
        m->len = 10 + len;
    }
}

/* The broadcasts that are due; one missed while nobody read is sent once, not caught up. */
static void broadcasts(void)
{
    long now = truck_ms();
    for (int i = 0; i < truck.nj1939; i++)
        for (int k = 0; k < truck.j1939[i].nframes; k++) {
            J1939Frame *f = &truck.j1939[i].frames[k];
            if (f->period <= 0 || now < f->next) continue;
            deliver(f->pgn, truck.j1939[i].sa, 0xFF, f->data, f->len);
            f->next = now + f->period;
        }
}

/* DM11 and DM3: the codes of that message go; it then reports lamps off and no code. */
static void drop(J1939Module *m, int pgn)
{
    static const uint8_t none[8] = { 0x00, 0xFF, 0, 0, 0, 0, 0xFF, 0xFF };
    for (int k = 0; k < m->nframes; k++)
        if (m->frames[k].pgn == pgn) { memcpy(m->frames[k].data, none, 8); m->frames[k].len = 8; }
}

int16_t RP1210_ClientConnect(void *hwnd, int16_t device, const char *protocol, int32_t tx, int32_t rx, int16_t packetize)
{
    int id, any = 0;
    const char *baud;
    (void)hwnd; (void)tx; (void)rx; (void)packetize;
    if (device != DEVICE_ID) return ERR_INVALID_DEVICE;
    if (!protocol || strncmp(protocol, "J1939", 5) != 0) return ERR_INVALID_PROTOCOL;
    for (id = 0; id < MAX_CLIENTS; id++) any |= clients[id].used;
    /* The first client reads the truck afresh. */
    if (!any) {
        if (truck_load(&truck) < 0) return ERR_HARDWARE_NOT_RESPONDING;
        start = truck_ms();
    }
    for (id = 0; id < MAX_CLIENTS && clients[id].used; id++) ;
    if (id == MAX_CLIENTS) return ERR_CLIENT_AREA_FULL;
    memset(&clients[id], 0, sizeof(Client));
    baud = strstr(protocol, "Baud=");
    /* Auto takes the network's own speed; no Baud is the J1939 default of 250k. */
    clients[id].kbps = !baud ? 250 : !strcmp(baud + 5, "Auto") ? (truck.j1939_kbps ? truck.j1939_kbps : 250) : atoi(baud + 5);
    clients[id].used = 1;
    return (int16_t)id;
}

int16_t RP1210_ClientDisconnect(int16_t id)
{
    Client *c = client(id);
    if (!c) return ERR_INVALID_CLIENT_ID;
    c->used = 0;
    return 0;
}

/* 3 (set all filters to pass), 18 (set message receive) and 19 (protect J1939 address). */
int16_t RP1210_SendCommand(int16_t command, int16_t id, uint8_t *buf, int16_t len)
{
    (void)buf; (void)len;
    if (!client(id)) return ERR_INVALID_CLIENT_ID;
    return command == 3 || command == 18 || command == 19 ? 0 : ERR_COMMAND_NOT_SUPPORTED;
}

/* A request (PGN 59904) to one address or to 0xFF is answered by each addressed module with
 * its frames of the requested PGN; a requested DM11 or DM3 clears that module's codes. */
int16_t RP1210_SendMessage(int16_t id, uint8_t *msg, int16_t len, int16_t notify, int16_t block)
{
    Client *c = client(id);
    int pgn, src, dest, want;
    (void)notify; (void)block;
    if (!c) return ERR_INVALID_CLIENT_ID;
    if (len < 6) return ERR_MESSAGE_NOT_SENT;
    pgn = msg[0] | msg[1] << 8 | msg[2] << 16;
    src = msg[4];
    dest = msg[5];
    if (pgn != PGN_REQUEST || len < 9 || !hears(c)) return 0;
    want = msg[6] | msg[7] << 8 | msg[8] << 16;
    for (int i = 0; i < truck.nj1939; i++) {
        J1939Module *m = &truck.j1939[i];
        if (dest != 0xFF && dest != m->sa) continue;
        if (want == PGN_DM11) drop(m, PGN_DM1);
        else if (want == PGN_DM3) drop(m, PGN_DM2);
        else
            for (int k = 0; k < m->nframes; k++)
                if (m->frames[k].pgn == want)
                    deliver(want, m->sa, dest == 0xFF ? 0xFF : src, m->frames[k].data, m->frames[k].len);
    }
    return 0;
}

/* The next frame heard, its length as the return value; 0 when nothing waits. */
int16_t RP1210_ReadMessage(int16_t id, uint8_t *buf, int16_t size, int16_t block)
{
    Client *c = client(id);
    Msg *m;
    (void)block;
    if (!c) return -ERR_INVALID_CLIENT_ID;
    broadcasts();
    if (c->count == 0) return 0;
    m = &c->q[c->head];
    if (m->len > size) return -ERR_MESSAGE_TOO_LONG;
    memcpy(buf, m->b, m->len);
    c->head = (c->head + 1) % QUEUE;
    c->count--;
    return (int16_t)m->len;
}
