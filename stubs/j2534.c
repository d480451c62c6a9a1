/* Stand-in for the GODIAG GT101 J2534 pass-thru driver, with a pickup's OBD-II CAN network behind
 * it (truck.c). It exports the calls J2534.cs makes, for ISO 15765 only: a PASSTHRU_MSG is
 * ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex (4 bytes each), then the
 * data: the 4-byte CAN id (high first) and the service bytes, a whole ISO-TP message at a time. */
#include "truck.h"
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define ISO15765 6
#define CAN_29BIT_ID 0x100
#define FLOW_CONTROL_FILTER 3
#define READ_VBATT 3
#define MAX_FILTERS 64
#define QUEUE 256
#define DEVICE 1
#define CHANNEL 1

/* J2534 return codes */
#define STATUS_NOERROR 0x00
#define ERR_NOT_SUPPORTED 0x01
#define ERR_INVALID_CHANNEL_ID 0x02
#define ERR_INVALID_PROTOCOL_ID 0x03
#define ERR_NULL_PARAMETER 0x04
#define ERR_INVALID_MSG 0x0A
#define ERR_EXCEEDED_LIMIT 0x0C
#define ERR_DEVICE_IN_USE 0x0E
#define ERR_INVALID_IOCTL_ID 0x0F
#define ERR_BUFFER_EMPTY 0x10
#define ERR_CHANNEL_IN_USE 0x14
#define ERR_INVALID_BAUDRATE 0x19
#define ERR_INVALID_DEVICE_ID 0x1A
#define ERR_FAILED 0x07

typedef struct {
    uint32_t ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex;
    uint8_t Data[4128];
} PASSTHRU_MSG;

typedef struct {
    int len;
    uint8_t b[4128];
} Reply;

static Truck truck;
static int open_, connected, ext, nfilters, head, count;
static uint32_t baud, masks[MAX_FILTERS], patterns[MAX_FILTERS];
static long start;
static Reply queue[QUEUE];
static char last_error[80] = "";

static int32_t fail(int32_t code, const char *why)
{
    snprintf(last_error, sizeof last_error, "%.79s", why);
    return code;
}

static uint32_t be32(const uint8_t *b) { return (uint32_t)b[0] << 24 | (uint32_t)b[1] << 16 | (uint32_t)b[2] << 8 | b[3]; }

/* A reply reaches the application only through a flow-control filter whose pattern it fits. */
static void reply(uint32_t id, const uint8_t *d, int len)
{
    Reply *r;
    int pass = 0;
    for (int i = 0; i < nfilters; i++) pass |= (id & masks[i]) == (patterns[i] & masks[i]);
    if (!pass) return;
    if (count == QUEUE) { head = (head + 1) % QUEUE; count--; }
    r = &queue[(head + count++) % QUEUE];
    r->b[0] = (uint8_t)(id >> 24); r->b[1] = (uint8_t)(id >> 16); r->b[2] = (uint8_t)(id >> 8); r->b[3] = (uint8_t)id;
    memcpy(r->b + 4, d, len);
    r->len = 4 + len;
}

static const ObdPid *pid(const ObdModule *e, int p)
{
    for (int i = 0; i < e->npids; i++) if (e->pids[i].pid == p) return &e->pids[i];
    return NULL;
}

static int dtcs(uint8_t *out, uint8_t sid, const uint16_t *codes, int n)
{
    int len = 2;
    out[0] = sid + 0x40;
    out[1] = (uint8_t)n;
    for (int i = 0; i < n; i++) { out[len++] = (uint8_t)(codes[i] >> 8); out[len++] = (uint8_t)codes[i]; }
    return len;
}

/* One module's answer to a request, into out; 0 when it stays silent. */
static int answer(ObdModule *e, const uint8_t *q, int n, uint8_t *out)
{
    if (q[0] == 0x01 && n >= 2) {
        int p = q[1];
        const ObdPid *v = pid(e, p);
        if (p % 0x20 == 0) {
            /* Supported PIDs p+1..p+0x20, most significant bit first; the last bit says a higher bank follows. */
            uint32_t bits = 0;
            int higher = 0;
            for (int i = 0; i < e->npids; i++) {
                int x = e->pids[i].pid;
                if (x > p && x <= p + 0x20) bits |= 0x80000000u >> (x - p - 1);
                if (x > p + 0x20) higher = 1;
            }
            if (higher) bits |= 1;
            if (p != 0 && bits == 0) return 0;
            out[0] = 0x41; out[1] = (uint8_t)p;
            out[2] = (uint8_t)(bits >> 24); out[3] = (uint8_t)(bits >> 16); out[4] = (uint8_t)(bits >> 8); out[5] = (uint8_t)bits;
            return 6;
        }
        if (!v) return 0;
        out[0] = 0x41; out[1] = (uint8_t)p;
        memcpy(out + 2, v->data, v->len);
        return 2 + v->len;
    }
    if (q[0] == 0x03) return dtcs(out, 0x03, e->stored, e->nstored);
    if (q[0] == 0x07) return dtcs(out, 0x07, e->pending, e->npending);
    if (q[0] == 0x0A) return dtcs(out, 0x0A, e->permanent, e->npermanent);
    if (q[0] == 0x04) {
        if (e->refuse) { out[0] = 0x7F; out[1] = 0x04; out[2] = (uint8_t)e->refuse; return 3; }
        e->nstored = e->npending = 0;   /* permanent codes stay until the monitors pass */
        out[0] = 0x44;
        return 1;
    }
    if (q[0] == 0x09 && n >= 2) {
        out[0] = 0x49; out[1] = q[1]; out[2] = 1;
        if (q[1] == 0x02 && e->vin[0]) { memcpy(out + 3, e->vin, 17); return 20; }
        if (q[1] == 0x0A && e->name[0]) { memset(out + 3, 0, 20); memcpy(out + 3, e->name, strlen(e->name)); return 23; }
        if (q[1] == 0x04 && e->ncal) {
            out[2] = (uint8_t)e->ncal;
            for (int i = 0; i < e->ncal; i++) { memset(out + 3 + 16 * i, 0, 16); memcpy(out + 3 + 16 * i, e->cal[i], strlen(e->cal[i])); }
            return 3 + 16 * e->ncal;
        }
        return 0;
    }
    return 0;
}

/* The id a module takes physical requests on: 0x7E8 -> 0x7E0, 0x18DAF110 -> 0x18DA10F1. */
static uint32_t physical(uint32_t id) { return ext ? 0x18DA00F1u | (id & 0xFF) << 8 : id - 8; }

static void request(uint32_t id, const uint8_t *q, int n)
{
    uint8_t out[4128];
    int functional = id == (ext ? 0x18DB33F1u : 0x7DFu);
    /* Only on the bus the truck file names do modules hear anything. */
    if (!truck.obd_kbps || baud != (uint32_t)truck.obd_kbps * 1000 || ext != (truck.obd_bits == 29) || n < 1) return;
    for (int i = 0; i < truck.nobd; i++) {
        ObdModule *e = &truck.obd[i];
        int len;
        if (!functional && id != physical(e->id)) continue;
        if ((len = answer(e, q, n, out)) > 0) reply(e->id, out, len);
    }
}

int32_t PassThruOpen(void *name, uint32_t *device)
{
    (void)name;
    if (!device) return fail(ERR_NULL_PARAMETER, "no device id pointer");
    if (open_) return fail(ERR_DEVICE_IN_USE, "the adapter is already open");
    if (truck_load(&truck) < 0) return fail(ERR_FAILED, truck_error);
    open_ = 1;
    start = truck_ms();
    *device = DEVICE;
    return STATUS_NOERROR;
}

int32_t PassThruClose(uint32_t device)
{
    if (!open_ || device != DEVICE) return fail(ERR_INVALID_DEVICE_ID, "no such device");
    open_ = connected = 0;
    return STATUS_NOERROR;
}

int32_t PassThruConnect(uint32_t device, uint32_t protocol, uint32_t flags, uint32_t rate, uint32_t *channel)
{
    if (!open_ || device != DEVICE) return fail(ERR_INVALID_DEVICE_ID, "no such device");
    if (protocol != ISO15765) return fail(ERR_INVALID_PROTOCOL_ID, "only ISO 15765 is served");
    if (rate != 250000 && rate != 500000) return fail(ERR_INVALID_BAUDRATE, "250k or 500k only");
    if (connected) return fail(ERR_CHANNEL_IN_USE, "a channel is already connected");
    if (!channel) return fail(ERR_NULL_PARAMETER, "no channel id pointer");
    connected = 1;
    ext = (flags & CAN_29BIT_ID) != 0;
    baud = rate;
    nfilters = head = count = 0;
    *channel = CHANNEL;
    return STATUS_NOERROR;
}

int32_t PassThruDisconnect(uint32_t channel)
{
    if (!connected || channel != CHANNEL) return fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    connected = 0;
    return STATUS_NOERROR;
}

int32_t PassThruStartMsgFilter(uint32_t channel, uint32_t type, PASSTHRU_MSG *mask, PASSTHRU_MSG *pattern, PASSTHRU_MSG *flow, uint32_t *id)
{
    if (!connected || channel != CHANNEL) return fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    if (!mask || !pattern || !flow || !id) return fail(ERR_NULL_PARAMETER, "a filter message is missing");
    if (type != FLOW_CONTROL_FILTER) return fail(ERR_NOT_SUPPORTED, "ISO 15765 takes flow-control filters");
    if (mask->DataSize != 4 || pattern->DataSize != 4 || flow->DataSize != 4) return fail(ERR_INVALID_MSG, "filter ids are 4 bytes");
    if (((pattern->TxFlags & CAN_29BIT_ID) != 0) != ext) return fail(ERR_INVALID_MSG, "filter id width differs from the channel's");
    if (nfilters == MAX_FILTERS) return fail(ERR_EXCEEDED_LIMIT, "all filters are in use");
    masks[nfilters] = be32(mask->Data);
    patterns[nfilters] = be32(pattern->Data);
    *id = (uint32_t)nfilters++;
    return STATUS_NOERROR;
}

int32_t PassThruWriteMsgs(uint32_t channel, PASSTHRU_MSG *msgs, uint32_t *num, uint32_t timeout)
{
    (void)timeout;
    if (!connected || channel != CHANNEL) return fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    if (!msgs || !num) return fail(ERR_NULL_PARAMETER, "no messages");
    for (uint32_t i = 0; i < *num; i++) {
        if (msgs[i].ProtocolID != ISO15765 || msgs[i].DataSize < 5 || msgs[i].DataSize > 4128) {
            *num = i;
            return fail(ERR_INVALID_MSG, "an ISO 15765 message is a 4-byte id and data");
        }
        request(be32(msgs[i].Data), msgs[i].Data + 4, (int)msgs[i].DataSize - 4);
    }
    return STATUS_NOERROR;
}

/* Up to *num replies; ERR_BUFFER_EMPTY after the timeout when none waits. */
int32_t PassThruReadMsgs(uint32_t channel, PASSTHRU_MSG *msgs, uint32_t *num, uint32_t timeout)
{
    uint32_t got = 0;
    if (!connected || channel != CHANNEL) return fail(ERR_INVALID_CHANNEL_ID, "no such channel");
    if (!msgs || !num) return fail(ERR_NULL_PARAMETER, "no message buffer");
    if (count == 0) {
        *num = 0;
        usleep(timeout * 1000);
        return ERR_BUFFER_EMPTY;
    }
    for (; got < *num && count > 0; got++) {
        Reply *r = &queue[head];
        PASSTHRU_MSG *m = &msgs[got];
        memset(m, 0, 24);
        m->ProtocolID = ISO15765;
        m->Timestamp = (uint32_t)((truck_ms() - start) * 1000);
        m->DataSize = m->ExtraDataIndex = (uint32_t)r->len;
        memcpy(m->Data, r->b, r->len);
        head = (head + 1) % QUEUE;
        count--;
    }
    *num = got;
    return STATUS_NOERROR;
}

int32_t PassThruIoctl(uint32_t id, uint32_t ioctl, void *in, void *out)
{
    (void)in;
    if (ioctl != READ_VBATT) return fail(ERR_INVALID_IOCTL_ID, "only READ_VBATT is served");
    if (!open_ || id != DEVICE) return fail(ERR_INVALID_DEVICE_ID, "READ_VBATT goes to the device");
    if (!out) return fail(ERR_NULL_PARAMETER, "no output pointer");
    if (!truck.battery_mv) return fail(ERR_FAILED, "the truck file gives no battery voltage");
    *(uint32_t *)out = (uint32_t)truck.battery_mv;
    return STATUS_NOERROR;
}

int32_t PassThruGetLastError(char *text)
{
    if (!text) return ERR_NULL_PARAMETER;
    snprintf(text, 80, "%s", last_error);
    return STATUS_NOERROR;
}
