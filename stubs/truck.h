/* The truck behind the stand-in drivers: a plain model of its J1939 and OBD-II CAN networks, read
 * from the text file named by TRUCK_FILE (default: the sample the build names). See truck.c for
 * the file's lines. */
#ifndef TRUCK_H
#define TRUCK_H
#include <stdint.h>

#define MAX_DATA 1785
#define MAX_FRAMES 40
#define MAX_MODULES 16
#define MAX_CODES 16
#define MAX_PIDS 64

typedef struct {
    int pgn, period, len;       /* period in ms; 0: sent only when requested */
    long next;                  /* when a periodic frame is due next, in ms */
    uint8_t data[MAX_DATA];
} J1939Frame;

typedef struct {
    int sa, nframes;
    J1939Frame frames[MAX_FRAMES];
} J1939Module;

typedef struct {
    int pid, len;
    uint8_t data[8];
} ObdPid;

typedef struct {
    uint32_t id;                /* reply CAN id */
    char vin[18], name[21], cal[4][17];
    int ncal, npids, nstored, npending, npermanent;
    int refuse;                 /* 0: acknowledges Mode 04; else the negative response code */
    uint16_t stored[MAX_CODES], pending[MAX_CODES], permanent[MAX_CODES];
    ObdPid pids[MAX_PIDS];
} ObdModule;

typedef struct {
    int j1939_kbps, nj1939;     /* 0 kbps: no J1939 part */
    J1939Module j1939[MAX_MODULES];
    int obd_kbps, obd_bits, nobd;   /* 0 kbps: no OBD-II part */
    ObdModule obd[MAX_MODULES];
    int battery_mv;             /* 0: not given */
} Truck;

/* Reads the truck file; returns 0, or -1 with the reason in truck_error. */
int truck_load(Truck *t);
extern char truck_error[256];
long truck_ms(void);
#endif
