/*
 * Stand-in for the vendor's native library NEmuPrinterAPI.dll and the printer it talks to, which
 * don't exist on these machines. It exports only the entry points that src/NEmuPrinterAPIClass.cs
 * imports and keeps its printers in memory, per process; every answer is computed from the input.
 * The printer echoes what it receives (a loopback line). Built by NEmuPrinterAPI.targets with gcc
 * into the output folder as libNEmuPrinterAPI.dll.so, the name .NET looks for on Linux.
 */
#define _GNU_SOURCE
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define EMU_OK 0
#define EMU_ERR_TYPE (-1)
#define EMU_ERR_NO_PRINTER (-2)
#define EMU_ERR_HANDLE (-3)
#define EMU_ERR_PARAM (-4)
#define EMU_ERR_TIMEOUT (-5)
#define EMU_ERR_OFFLINE (-6)
#define EMU_ERR_BUFFER (-7)
#define EMU_ERR_NOT_FOUND (-8)
#define EMU_ERR_NOT_SUPPORTED (-9)

#define ST_OFFLINE 0x1u
#define ST_DRAWER1 0x2u
#define ST_DRAWER2 0x4u

/* DEVMODEW as the marshaller lays it out here: 156 bytes of fields, then the driver block. */
#define DM_FIELDS 156
#define DM_SIZE (DM_FIELDS + 0x112c)
#define DM_SLOT 17

typedef void (*status_cb)(uint32_t st);
typedef void (*status_cb_ex)(uint32_t st, const char *pname);

typedef struct {
    char *name;
    uint32_t status;
    uint32_t counter[2];
    int locker; /* handle that holds the lock, 0 for none */
} printer;

typedef struct {
    int printer; /* index into printers, -1 once closed */
    status_cb cb;
    status_cb_ex cbex;
} handle;

static pthread_mutex_t mtx;
static pthread_once_t once = PTHREAD_ONCE_INIT;
static printer *printers;
static int nprinters;
static handle *handles; /* handle h is handles[h - 1] */
static int nhandles;

static void init_mutex(void)
{
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&mtx, &attr);
}

static void enter(void)
{
    pthread_once(&once, init_mutex);
    pthread_mutex_lock(&mtx);
}

static int leave(int rc)
{
    pthread_mutex_unlock(&mtx);
    return rc;
}

/* The printer of an open handle, or NULL. */
static printer *prn(int h)
{
    if (h < 1 || h > nhandles || handles[h - 1].printer < 0) {
        return NULL;
    }
    return &printers[handles[h - 1].printer];
}

/* Waits up to timeout ms while another handle holds h's printer. */
static int wait_unlocked(int h, uint32_t timeout)
{
    struct timespec now, end, pause = {0, 1000000};
    clock_gettime(CLOCK_MONOTONIC, &end);
    end.tv_sec += timeout / 1000;
    end.tv_nsec += (long) (timeout % 1000) * 1000000;
    for (;;) {
        int locker = prn(h)->locker;
        if (locker == 0 || locker == h) {
            return EMU_OK;
        }
        clock_gettime(CLOCK_MONOTONIC, &now);
        if (now.tv_sec * 1000000000LL + now.tv_nsec >= end.tv_sec * 1000000000LL + end.tv_nsec) {
            return EMU_ERR_TIMEOUT;
        }
        pthread_mutex_unlock(&mtx);
        nanosleep(&pause, NULL);
        pthread_mutex_lock(&mtx);
        if (!prn(h)) {
            return EMU_ERR_HANDLE;
        }
    }
}

/* Checks the handle, waits for another caller's lock and, for writes, that the printer is online. */
static int begin(int h, uint32_t timeout, int write)
{
    int rc;
    if (!prn(h)) {
        return EMU_ERR_HANDLE;
    }
    if ((rc = wait_unlocked(h, timeout)) != EMU_OK) {
        return rc;
    }
    return write && (prn(h)->status & ST_OFFLINE) ? EMU_ERR_OFFLINE : EMU_OK;
}

/* Sets the status of h's printer and, when it changed, calls every callback on that printer. */
static void set_status(int h, uint32_t st)
{
    int p = handles[h - 1].printer;
    if (printers[p].status == st) {
        return;
    }
    printers[p].status = st;
    for (int i = 0; i < nhandles; i++) {
        status_cb cb = handles[i].printer == p ? handles[i].cb : NULL;
        if (cb) {
            cb(printers[p].status);
        }
        status_cb_ex cbex = handles[i].printer == p ? handles[i].cbex : NULL;
        if (cbex) {
            cbex(printers[p].status, printers[p].name);
        }
    }
}

/* Copies a reply of len bytes into buf; *size is capacity in, length out. */
static int reply(const void *src, uint32_t len, void *buf, uint32_t *size)
{
    uint32_t cap = *size;
    *size = len;
    if (len > cap) {
        return EMU_ERR_BUFFER;
    }
    memcpy(buf, src, len);
    return EMU_OK;
}

int EiOpenMonPrinter(int type, const char *name)
{
    int p;
    if (type != 1 && type != 2) {
        return EMU_ERR_TYPE;
    }
    if (!name || !*name) {
        return EMU_ERR_NO_PRINTER;
    }
    enter();
    for (p = 0; p < nprinters && strcmp(printers[p].name, name) != 0; p++) {
    }
    if (p == nprinters) {
        printers = realloc(printers, sizeof(printer) * (nprinters + 1));
        memset(&printers[p], 0, sizeof(printer));
        printers[p].name = strdup(name);
        nprinters++;
    }
    handles = realloc(handles, sizeof(handle) * (nhandles + 1));
    handles[nhandles].printer = p;
    handles[nhandles].cb = NULL;
    handles[nhandles].cbex = NULL;
    return leave(++nhandles);
}

int EiCloseMonPrinter(int h)
{
    enter();
    printer *p = prn(h);
    if (!p) {
        return leave(EMU_ERR_HANDLE);
    }
    if (p->locker == h) {
        p->locker = 0;
    }
    handles[h - 1].printer = -1;
    return leave(EMU_OK);
}

int EiGetStatus(int h, uint32_t *status)
{
    enter();
    printer *p = prn(h);
    if (!p) {
        return leave(EMU_ERR_HANDLE);
    }
    *status = p->status;
    return leave(EMU_OK);
}

int EiSetStatusBackFunction(int h, status_cb cb)
{
    enter();
    printer *p = prn(h);
    if (!p) {
        return leave(EMU_ERR_HANDLE);
    }
    handles[h - 1].cb = cb;
    if (cb) {
        cb(p->status);
    }
    return leave(EMU_OK);
}

int EiSetStatusBackFunctionEx(int h, status_cb_ex cbex)
{
    enter();
    printer *p = prn(h);
    if (!p) {
        return leave(EMU_ERR_HANDLE);
    }
    handles[h - 1].cbex = cbex;
    if (cbex) {
        cbex(p->status, p->name);
    }
    return leave(EMU_OK);
}

int EiCancelStatusBack(int h)
{
    enter();
    if (!prn(h)) {
        return leave(EMU_ERR_HANDLE);
    }
    if (!handles[h - 1].cb && !handles[h - 1].cbex) {
        return leave(EMU_ERR_NOT_FOUND);
    }
    handles[h - 1].cb = NULL;
    handles[h - 1].cbex = NULL;
    return leave(EMU_OK);
}

int EiLockPrinter(int h, uint32_t timeout)
{
    enter();
    int rc = begin(h, timeout, 0);
    if (rc == EMU_OK) {
        prn(h)->locker = h;
    }
    return leave(rc);
}

int EiUnlockPrinter(int h)
{
    enter();
    printer *p = prn(h);
    if (!p) {
        return leave(EMU_ERR_HANDLE);
    }
    if (p->locker != h) {
        return leave(EMU_ERR_PARAM);
    }
    p->locker = 0;
    return leave(EMU_OK);
}

int EiDirectIOEx(int h, uint32_t wlen, const uint8_t *wcmd, uint32_t *rlen, uint8_t *rbuf,
                 uint32_t timeout, int nt, uint8_t option)
{
    (void) option;
    enter();
    int rc = begin(h, timeout, 1);
    if (rc != EMU_OK) {
        return leave(rc);
    }
    if (!wcmd) {
        return leave(EMU_ERR_PARAM);
    }
    prn(h)->counter[0] += wlen;
    if (!rbuf) {
        *rlen = 0;
        return leave(EMU_OK);
    }
    uint32_t len = wlen;
    const uint8_t *end = nt ? memchr(wcmd, 0, wlen) : NULL;
    if (end) {
        len = (uint32_t) (end - wcmd) + 1;
    }
    return leave(reply(wcmd, len, rbuf, rlen));
}

int EiDirectSendRead(int h, const char *cname, const char *rtype, uint32_t *rlen, uint8_t *rbuf,
                     uint32_t timeout, int nt)
{
    (void) rtype;
    if (!cname) {
        return EMU_ERR_PARAM;
    }
    return EiDirectIOEx(h, (uint32_t) strlen(cname), (const uint8_t *) cname, rlen, rbuf, timeout, nt, 0);
}

int EiSendDataFile(int h, const char *fname)
{
    enter();
    int rc = begin(h, 0, 1);
    if (rc != EMU_OK) {
        return leave(rc);
    }
    FILE *f = fname ? fopen(fname, "rb") : NULL;
    if (!f) {
        return leave(EMU_ERR_NOT_FOUND);
    }
    char buf[4096];
    size_t n;
    while ((n = fread(buf, 1, sizeof(buf), f)) > 0) {
        prn(h)->counter[0] += (uint32_t) n;
    }
    fclose(f);
    return leave(EMU_OK);
}

int EmuBarcode(int h, const char *fname, void *bmp, uint32_t x, uint32_t y, uint32_t w, uint32_t hgt,
               const uint8_t *dat, uint32_t size)
{
    (void) bmp;
    enter();
    int rc = begin(h, 0, 1);
    if (rc != EMU_OK) {
        return leave(rc);
    }
    uint32_t bar = size ? w / (8 * size) : 0;
    if (!fname || !*fname || !dat || bar == 0) {
        return leave(EMU_ERR_PARAM);
    }
    FILE *f = fopen(fname, "w");
    if (!f) {
        return leave(EMU_ERR_NOT_FOUND);
    }
    fprintf(f, "P1\n%u %u\n", x + w, y + hgt);
    for (uint32_t r = 0; r < y + hgt; r++) {
        for (uint32_t c = 0; c < x + w; c++) {
            uint32_t bit = c >= x ? (c - x) / bar : 8 * size;
            int black = r >= y && bit < 8 * size && (dat[bit / 8] >> (7 - bit % 8)) & 1;
            fputs(black ? "1 " : "0 ", f);
        }
        fputc('\n', f);
    }
    fclose(f);
    return leave(EMU_OK);
}

int EiGetCounter(int h, short readno, uint32_t *counter)
{
    enter();
    printer *p = prn(h);
    if (!p) {
        return leave(EMU_ERR_HANDLE);
    }
    if (readno != 1 && readno != 2) {
        return leave(EMU_ERR_NOT_SUPPORTED);
    }
    *counter = p->counter[readno - 1];
    return leave(EMU_OK);
}

int EiResetCounter(int h, short readno)
{
    enter();
    int rc = begin(h, 0, 0);
    if (rc != EMU_OK) {
        return leave(rc);
    }
    if (readno != 1 && readno != 2) {
        return leave(EMU_ERR_NOT_SUPPORTED);
    }
    prn(h)->counter[readno - 1] = 0;
    return leave(EMU_OK);
}

int EiGetPrnCapability(int h, uint8_t id, uint8_t *size, uint8_t *dat)
{
    enter();
    printer *p = prn(h);
    if (!p) {
        return leave(EMU_ERR_HANDLE);
    }
    if (id != 1) {
        return leave(EMU_ERR_NOT_SUPPORTED);
    }
    uint32_t len = *size;
    int rc = reply(p->name, (uint32_t) strlen(p->name), dat, &len);
    *size = (uint8_t) len;
    return leave(rc);
}

int EiOpenDrawer(int h, uint8_t drawer, uint8_t pulse)
{
    (void) pulse;
    enter();
    int rc = begin(h, 0, 1);
    if (rc != EMU_OK) {
        return leave(rc);
    }
    if (drawer != 1 && drawer != 2) {
        return leave(EMU_ERR_PARAM);
    }
    prn(h)->counter[1]++;
    set_status(h, prn(h)->status | (drawer == 1 ? ST_DRAWER1 : ST_DRAWER2));
    return leave(EMU_OK);
}

int EiResetPrinter(int h)
{
    enter();
    int rc = begin(h, 0, 0);
    if (rc == EMU_OK) {
        set_status(h, 0);
    }
    return leave(rc);
}

int EiPowerOff(int h)
{
    enter();
    int rc = begin(h, 0, 0);
    if (rc == EMU_OK) {
        set_status(h, prn(h)->status | ST_OFFLINE);
    }
    return leave(rc);
}

int CnvDEVMODE_W_A(const void *w, void *a)
{
    memcpy(a, w, DM_SIZE);
    return EMU_OK;
}

int CnvDEVMODE_A_W(void *w, const void *a)
{
    memcpy(w, a, DM_SIZE);
    return EMU_OK;
}

int EmuDM_GetProperty(const uint8_t *a, uint8_t pid, uint8_t *out, uint32_t *size)
{
    const uint8_t *slot = a + DM_FIELDS + DM_SLOT * pid;
    if (slot[0] == 0) {
        return EMU_ERR_NOT_FOUND;
    }
    return reply(slot + 1, slot[0], out, size);
}

int EmuDM_SetProperty(uint8_t *a, uint8_t pid, const uint8_t *in, uint32_t size)
{
    uint8_t *slot = a + DM_FIELDS + DM_SLOT * pid;
    if (size > DM_SLOT - 1 || !in) {
        return EMU_ERR_PARAM;
    }
    slot[0] = (uint8_t) size;
    memcpy(slot + 1, in, size);
    return EMU_OK;
}
