/* The truck behind the stand-in drivers (see truck.h). Its text file, one item a line, '#' starts
 * a comment:
 *   j1939 250               the J1939 network and its speed in kbit/s; without it, J1939 is silent
 *   module 0                a J1939 module at this source address; the lines below are its own
 *   every 100 61444 F0 7D   a frame it broadcasts: period in ms, PGN, then the data
 *   answer 65260 "1XK...*"  a frame it sends when requested
 *   dm1 04 FF 6E 00 00 01   its active codes (DM1): broadcast each second, dropped by DM11
 *   dm2 00 FF 64 00 01 01   its previous codes (DM2): sent when requested, dropped by DM3
 *   obd 500 11              the OBD-II CAN network: kbit/s and 11- or 29-bit ids; without it, silent
 *   battery 12600           the battery voltage the pass-thru adapter reads, in mV
 *   ecu 7E8                 an OBD-II module and the id it replies with (hex); the lines below are its own
 *   vin / name / cal TEXT   its VIN, ECU name and one calibration ID a line
 *   stored / pending / permanent P0420 ...   its codes of each kind
 *   pid 0C 1A F8            a Mode 01 PID it supports and the value bytes it answers with
 *   clear ack | clear refuse 22   its answer to Mode 04: acknowledge, or refuse with that code
 * Data is hex bytes and "quoted text" in any mix. */
#include "truck.h"
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

char truck_error[256];

long truck_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000L + ts.tv_nsec / 1000000L;
}

/* Hex bytes and quoted text into out; returns the count, or -1 on a bad token. */
static int payload(char *s, uint8_t *out, int max)
{
    int n = 0;
    while (*s) {
        if (isspace((unsigned char)*s)) { s++; continue; }
        if (*s == '"') {
            for (s++; *s && *s != '"' && n < max; s++) out[n++] = (uint8_t)*s;
            if (*s != '"') return -1;
            s++;
        } else {
            char *end;
            long v = strtol(s, &end, 16);
            if (end == s || v < 0 || v > 255 || n >= max || (*end && !isspace((unsigned char)*end))) return -1;
            out[n++] = (uint8_t)v;
            s = end;
        }
    }
    return n;
}

/* "P0420" as the two bytes Mode 03 sends; -1 when it isn't a code. */
static int dtc(const char *c)
{
    const char *letters = "PCBU", *l = strchr(letters, toupper((unsigned char)c[0]));
    char *end;
    long rest;
    if (!c[0] || !l || strlen(c) != 5 || c[1] < '0' || c[1] > '3') return -1;
    rest = strtol(c + 2, &end, 16);
    if (*end) return -1;
    return (int)(((l - letters) << 14) | ((c[1] - '0') << 12) | rest);
}

static int codes(char *s, uint16_t *out)
{
    int n = 0;
    for (char *tok = strtok(s, " \t,"); tok; tok = strtok(NULL, " \t,")) {
        int c = dtc(tok);
        if (c < 0 || n >= MAX_CODES) return -1;
        out[n++] = (uint16_t)c;
    }
    return n;
}

static void text(char *dst, int size, const char *s)
{
    snprintf(dst, size, "%s", s);
}

/* One line into t; returns 0 or -1. */
static int line(Truck *t, char *l)
{
    char word[16] = "";
    int used = 0, a = 0, b = 0;
    J1939Module *m = t->nj1939 ? &t->j1939[t->nj1939 - 1] : NULL;
    ObdModule *e = t->nobd ? &t->obd[t->nobd - 1] : NULL;
    if (sscanf(l, "%15s %n", word, &used) < 1) return 0;
    l += used;
    if (!strcmp(word, "j1939")) return sscanf(l, "%d", &t->j1939_kbps) == 1 ? 0 : -1;
    if (!strcmp(word, "obd")) return sscanf(l, "%d %d", &t->obd_kbps, &t->obd_bits) == 2 && (t->obd_bits == 11 || t->obd_bits == 29) ? 0 : -1;
    if (!strcmp(word, "battery")) return sscanf(l, "%d", &t->battery_mv) == 1 ? 0 : -1;
    if (!strcmp(word, "module")) {
        if (t->nj1939 >= MAX_MODULES || sscanf(l, "%d", &a) != 1 || a < 0 || a > 253) return -1;
        memset(&t->j1939[t->nj1939], 0, sizeof(J1939Module));
        t->j1939[t->nj1939++].sa = a;
        return 0;
    }
    if (!strcmp(word, "ecu")) {
        unsigned id;
        if (t->nobd >= MAX_MODULES || sscanf(l, "%x", &id) != 1) return -1;
        memset(&t->obd[t->nobd], 0, sizeof(ObdModule));
        t->obd[t->nobd++].id = id;
        return 0;
    }
    if (!strcmp(word, "every") || !strcmp(word, "answer") || !strcmp(word, "dm1") || !strcmp(word, "dm2")) {
        J1939Frame *f;
        if (!m || m->nframes >= MAX_FRAMES) return -1;
        f = &m->frames[m->nframes];
        used = 0;
        if (!strcmp(word, "every")) { if (sscanf(l, "%d %d %n", &a, &b, &used) < 2 || a <= 0) return -1; }
        else if (!strcmp(word, "answer")) { if (sscanf(l, "%d %n", &b, &used) < 1) return -1; a = 0; }
        else if (!strcmp(word, "dm1")) { a = 1000; b = 65226; }
        else { a = 0; b = 65227; }
        f->period = a;
        f->pgn = b;
        f->next = 0;
        if ((f->len = payload(l + used, f->data, MAX_DATA)) < 1) return -1;
        m->nframes++;
        return 0;
    }
    if (!e) return -1;
    if (!strcmp(word, "vin")) { text(e->vin, sizeof e->vin, l); return strlen(e->vin) == 17 ? 0 : -1; }
    if (!strcmp(word, "name")) { text(e->name, sizeof e->name, l); return 0; }
    if (!strcmp(word, "cal")) { if (e->ncal >= 4) return -1; text(e->cal[e->ncal++], 17, l); return 0; }
    if (!strcmp(word, "stored")) return (e->nstored = codes(l, e->stored)) < 0 ? -1 : 0;
    if (!strcmp(word, "pending")) return (e->npending = codes(l, e->pending)) < 0 ? -1 : 0;
    if (!strcmp(word, "permanent")) return (e->npermanent = codes(l, e->permanent)) < 0 ? -1 : 0;
    if (!strcmp(word, "pid")) {
        ObdPid *p = &e->pids[e->npids];
        unsigned pid;
        if (e->npids >= MAX_PIDS || sscanf(l, "%x %n", &pid, &used) < 1 || pid < 1 || pid > 0xFF) return -1;
        p->pid = (int)pid;
        if ((p->len = payload(l + used, p->data, 8)) < 1) return -1;
        e->npids++;
        return 0;
    }
    if (!strcmp(word, "clear")) {
        if (!strncmp(l, "ack", 3)) { e->refuse = 0; return 0; }
        unsigned nrc;
        if (sscanf(l, "refuse %x", &nrc) != 1 || nrc == 0 || nrc > 0xFF) return -1;
        e->refuse = (int)nrc;
        return 0;
    }
    return -1;
}

int truck_load(Truck *t)
{
    const char *path = getenv("TRUCK_FILE");
    char buf[4096];
    int n = 0;
    FILE *f;
    if (!path || !*path) path = DEFAULT_TRUCK;
    memset(t, 0, sizeof *t);
    if (!(f = fopen(path, "r"))) {
        snprintf(truck_error, sizeof truck_error, "no truck file %s", path);
        return -1;
    }
    while (fgets(buf, sizeof buf, f)) {
        int quoted = 0;
        n++;
        for (char *c = buf; *c; c++) {
            if (*c == '"') quoted = !quoted;
            if ((*c == '#' && !quoted) || *c == '\r' || *c == '\n') { *c = 0; break; }
        }
        for (char *e = buf + strlen(buf); e > buf && isspace((unsigned char)e[-1]); ) *--e = 0;
        if (line(t, buf) < 0) {
            snprintf(truck_error, sizeof truck_error, "%s line %d isn't understood", path, n);
            fclose(f);
            return -1;
        }
    }
    fclose(f);
    return 0;
}
