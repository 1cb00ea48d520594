/*
 * STAND-IN for the card's native driver library (libUSB61902.so), not the real driver.
 * Written from the library's calls alone (src/USB61902Import.cs), not from the maker's headers
 * or documents. It simulates one 1902 card at card number 0 and a monotonic 80 MHz timebase:
 * - digital loopback: DI port p line l reads DO port p line l (DO has lines 0-1 of ports 0-1);
 * - analog loopback: AI channel n reads what AO channel n mod 2 outputs at that sample's time;
 * - counters 0-3: counter 1's output is wired to counter 0's input, counter 3's to counter 2's.
 * Triggers fire as soon as an acquisition starts: the stand-in has no trigger inputs.
 * AI samples are computed when a call needs them; no thread of its own runs.
 * Build: gcc -shared -fPIC -O2 -o libUSB61902.so usb61902.c -lpthread
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define CARD_TYPE_1902 1902
#define TIMEBASE_HZ 80000000LL
#define AO_CHANNELS 2
#define AI_CHANNELS 16
#define NSEG 256    /* level or waveform changes kept per AO channel */
#define NJOB 4      /* AO waveforms kept for AI samples read late */
#define NVER 64     /* buffer versions kept per AO waveform */

#define OK 0
#define ERR_CARD (-1)
#define ERR_PARAM (-2)
#define ERR_STATE (-3)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int registered;

static int64_t now_ticks(void)
{
    static int64_t base = -1;
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    int64_t ns = (int64_t)ts.tv_sec * 1000000000LL + ts.tv_nsec;
    if (base < 0)
        base = ns;
    return (ns - base) * (TIMEBASE_HZ / 1000000) / 1000;
}

/* ------------------------------------------------------------------ AO */

typedef struct {
    int gen;                 /* 0 until the slot holds a waveform */
    int64_t start, chui;
    uint32_t count;          /* WriteCount: updates in the buffer */
    int nch, col[AO_CHANNELS];
    int dbf;
    uint64_t total;          /* updates before it ends; 0 cycles until cleared */
    int16_t *ver[NVER];      /* buffer versions, each count * nch codes */
    int64_t ver_tick[NVER];
    int nver;
    uint64_t refilled;       /* halves refilled */
    int running;
} ao_job;

typedef struct { int64_t tick; int job; int gen; double level; } ao_seg;

static ao_job jobs[NJOB];
static int job_gen, cur_job = -1;
static ao_seg segs[AO_CHANNELS][NSEG];
static int nseg[AO_CHANNELS];
static int ao_dbf;

static double job_value(ao_job *j, int col, int64_t t)
{
    uint64_t k = t <= j->start ? 0 : (uint64_t)(t - j->start) / (uint64_t)j->chui;
    if (j->total && k >= j->total)
        k = j->total - 1;
    int64_t tk = j->start + (int64_t)k * j->chui;
    int v = j->nver - 1, oldest = j->nver > NVER ? j->nver - NVER : 0;
    while (v > oldest && j->ver_tick[v % NVER] > tk)
        v--;
    return j->ver[v % NVER][(k % j->count) * j->nch + col] * 10.0 / 32768.0;
}

static double ao_value(int ch, int64_t t)
{
    int n = nseg[ch], oldest = n > NSEG ? n - NSEG : 0;
    for (int i = n - 1; i >= oldest; i--) {
        ao_seg *s = &segs[ch][i % NSEG];
        if (s->tick > t)
            continue;
        if (s->job < 0)
            return s->level;
        ao_job *j = &jobs[s->job];
        return (j->gen == s->gen) ? job_value(j, j->col[ch], t) : 0.0;
    }
    return 0.0; /* before the first write, or older than what is kept */
}

static void add_seg(int ch, int64_t tick, int job, double level)
{
    ao_seg *s = &segs[ch][nseg[ch]++ % NSEG];
    s->tick = tick;
    s->job = job;
    s->gen = job >= 0 ? jobs[job].gen : 0;
    s->level = level;
}

static uint64_t job_updates(ao_job *j, int64_t t)
{
    uint64_t k = t < j->start ? 0 : (uint64_t)(t - j->start) / (uint64_t)j->chui + 1;
    return (j->total && k > j->total) ? j->total : k;
}

static void ao_stop(int64_t t)
{
    if (cur_job < 0 || !jobs[cur_job].running)
        return;
    ao_job *j = &jobs[cur_job];
    for (int ch = 0; ch < AO_CHANNELS; ch++)
        if (j->col[ch] >= 0)
            add_seg(ch, t, -1, job_value(j, j->col[ch], t));
    j->running = 0;
}

/* ------------------------------------------------------------------ AI */

static uint32_t ai_scan = 1, ai_samp;
static int ai_retrig, ai_retrig_count, ai_dbf_mode;
static struct {
    int running, nch, dbf, retrig, blocks;
    uint16_t chans[AI_CHANNELS], ranges[AI_CHANNELS];
    int16_t *buffer;
    uint32_t count;
    int64_t start;
    uint64_t halves;         /* halves transferred */
    int answered_blocks;
} ai;

static double full_scale(uint16_t range)
{
    switch (range) {
    case 1: return 10.0;
    case 23: return 2.0;
    case 10: return 1.0;
    case 25: return 0.2;
    default: return 0.0;
    }
}

static int16_t ai_code(uint16_t chan, uint16_t range, int64_t t)
{
    double code = round(ao_value(chan % AO_CHANNELS, t) / full_scale(range) * 32768.0);
    return (int16_t)(code > 32767 ? 32767 : code < -32768 ? -32768 : code);
}

/* time of sample s, counted over all channels from the start */
static int64_t ai_time(uint64_t s)
{
    return ai.start + (int64_t)(s / ai.nch) * ai_scan + (int64_t)(s % ai.nch) * ai_samp;
}

static void ai_fill(int16_t *dst, uint64_t first, uint64_t n)
{
    for (uint64_t i = 0; i < n; i++) {
        int c = (int)((first + i) % ai.nch);
        dst[i] = ai_code(ai.chans[c], ai.ranges[c], ai_time(first + i));
    }
}

static int ai_half_ready(int64_t t)
{
    uint64_t half = ai.count / 2;
    return ai.running && half && ai_time((ai.halves + 1) * half - 1) <= t;
}

static int ai_blocks_done(int64_t t)
{
    int done = 0;
    while (done < ai.blocks && ai_time((uint64_t)(done + 1) * ai.count - 1) <= t)
        done++;
    return done;
}

/* ------------------------------------------------------------ counters */

static struct {
    uint16_t mode, src;
    uint32_t lreg1, lreg2, pulses;
    int enabled, gate, up;
    int64_t enable_tick, gate_tick;
    uint64_t counted;        /* edges counted while the gate was open, up to gate_tick */
} ctr[4];

static int is_pulse_mode(uint16_t m)
{
    return (m >= 4 && m <= 8) || m == 10 || m == 11 || m == 17;
}

/* pulses the counter puts out in all: 0 for no end */
static uint64_t pulse_limit(int c)
{
    uint16_t m = ctr[c].mode;
    if (m == 4 || m == 5 || m == 6)
        return 1;
    return m == 17 ? ctr[c].pulses : 0;
}

static int pulse_running(int c, int64_t t)
{
    if (!ctr[c].enabled || !is_pulse_mode(ctr[c].mode))
        return 0;
    uint64_t limit = pulse_limit(c), period = (uint64_t)ctr[c].lreg1 + ctr[c].lreg2;
    return !limit || (uint64_t)(t - ctr[c].enable_tick) < limit * period;
}

/* rising edges of counter c's output in (t1, t2] */
static uint64_t rising_edges(int c, int64_t t1, int64_t t2)
{
    if (!ctr[c].enabled || !is_pulse_mode(ctr[c].mode) || t2 <= t1)
        return 0;
    int64_t period = (int64_t)ctr[c].lreg1 + ctr[c].lreg2, first = ctr[c].enable_tick + ctr[c].lreg1;
    if (period <= 0)
        return 0;
    /* edges at first + n * period, n = 0, 1, ... */
    int64_t a = t1 < first ? 0 : (t1 - first) / period + 1;
    int64_t b = t2 < first ? 0 : (t2 - first) / period + 1;
    uint64_t limit = pulse_limit(c);
    if (limit) {
        a = a > (int64_t)limit ? (int64_t)limit : a;
        b = b > (int64_t)limit ? (int64_t)limit : b;
    }
    return (uint64_t)(b - a);
}

static int gate_open(int c)
{
    return (ctr[c].src & 2) || ctr[c].gate;
}

static uint64_t edges_since(int c, int64_t from, int64_t t)
{
    if (ctr[c].src & 1)
        return rising_edges(c ^ 1, from, t);
    return t > from ? (uint64_t)(t - from) : 0;
}

/* brings the count up to t, for a change of the gate or a read */
static void count_to(int c, int64_t t)
{
    if (ctr[c].enabled && ctr[c].mode == 1 && gate_open(c))
        ctr[c].counted += edges_since(c, ctr[c].gate_tick, t);
    ctr[c].gate_tick = t;
}

/* ---------------------------------------------------------------- calls */

#define ENTER(card) \
    pthread_mutex_lock(&lock); \
    if (!registered || (card) != 0) { pthread_mutex_unlock(&lock); return ERR_CARD; }
#define LEAVE(code) do { pthread_mutex_unlock(&lock); return (code); } while (0)

int16_t UD_Register_Card(uint16_t card_type, uint16_t card_num)
{
    if (card_type != CARD_TYPE_1902 || card_num != 0)
        return ERR_CARD;
    pthread_mutex_lock(&lock);
    registered = 1;
    pthread_mutex_unlock(&lock);
    return 0;
}

static uint16_t dio_config[2];

int16_t UD_DIO_1902_Config(uint16_t card, uint16_t part1, uint16_t part2)
{
    ENTER(card);
    dio_config[0] = part1;
    dio_config[1] = part2;
    LEAVE(OK);
}

static uint16_t do_lines[2][2];

int16_t UD_DO_WriteLine(uint16_t card, uint16_t port, uint16_t line, uint16_t state)
{
    ENTER(card);
    if (port > 1 || line > 1)
        LEAVE(ERR_PARAM);
    do_lines[port][line] = state ? 1 : 0;
    LEAVE(OK);
}

int16_t UD_DI_ReadLine(uint16_t card, uint16_t port, uint16_t line, uint16_t *state)
{
    ENTER(card);
    if (port > 1 || line > 3)
        LEAVE(ERR_PARAM);
    *state = line < 2 ? do_lines[port][line] : 0;
    LEAVE(OK);
}

/* AO */

int16_t UD_AO_1902_Config(uint16_t card, uint16_t config, uint16_t trig, uint32_t retrig, uint32_t delay, uint32_t wrap)
{
    ENTER(card);
    LEAVE(OK);
}

int16_t UD_AO_AsyncDblBufferMode(uint16_t card, int32_t enable, int32_t retrigger)
{
    ENTER(card);
    ao_dbf = enable != 0;
    LEAVE(OK);
}

int16_t UD_AO_VWriteChannel(uint16_t card, uint16_t channel, double volts)
{
    ENTER(card);
    if (channel >= AO_CHANNELS)
        LEAVE(ERR_PARAM);
    add_seg(channel, now_ticks(), -1, volts);
    LEAVE(OK);
}

int16_t UD_AO_ContWriteMultiChannels(uint16_t card, uint16_t nch, const uint16_t *chans, const int16_t *buffer,
                                     uint32_t count, uint32_t iterations, uint32_t chui, uint16_t finite, uint16_t sync)
{
    ENTER(card);
    if (nch < 1 || nch > AO_CHANNELS || count < 1 || chui < 1)
        LEAVE(ERR_PARAM);
    for (int i = 0; i < nch; i++)
        if (chans[i] >= AO_CHANNELS)
            LEAVE(ERR_PARAM);
    int64_t t = now_ticks();
    ao_stop(t);
    cur_job = (cur_job + 1) % NJOB;
    ao_job *j = &jobs[cur_job];
    for (int v = 0; v < NVER; v++)
        free(j->ver[v]);
    memset(j, 0, sizeof *j);
    j->running = 1;
    j->gen = ++job_gen;
    j->start = t;
    j->chui = chui;
    j->count = count;
    j->nch = nch;
    j->dbf = ao_dbf;
    j->total = (!ao_dbf && iterations > 0) ? (uint64_t)iterations * count : 0;
    j->col[0] = j->col[1] = -1;
    for (int i = 0; i < nch; i++)
        j->col[chans[i]] = i;
    j->ver[0] = malloc(sizeof(int16_t) * count * nch);
    memcpy(j->ver[0], buffer, sizeof(int16_t) * count * nch);
    j->ver_tick[0] = t;
    j->nver = 1;
    for (int ch = 0; ch < AO_CHANNELS; ch++)
        if (j->col[ch] >= 0)
            add_seg(ch, t, cur_job, 0);
    LEAVE(OK);
}

int16_t UD_AO_AsyncCheck(uint16_t card, uint8_t *stopped, uint32_t *access)
{
    ENTER(card);
    int64_t t = now_ticks();
    ao_job *j = cur_job >= 0 ? &jobs[cur_job] : NULL;
    int running = j && j->running && !(j->total && job_updates(j, t) >= j->total);
    *stopped = running ? 0 : 1;
    *access = j ? (uint32_t)job_updates(j, t) : 0;
    LEAVE(OK);
}

int16_t UD_AO_AsyncClear(uint16_t card, uint32_t *access, uint16_t mode)
{
    ENTER(card);
    int64_t t = now_ticks();
    *access = cur_job >= 0 ? (uint32_t)job_updates(&jobs[cur_job], t) : 0;
    ao_stop(t);
    LEAVE(OK);
}

int16_t UD_AO_AsyncDblBufferHalfReady(uint16_t card, uint8_t *ready)
{
    ENTER(card);
    ao_job *j = cur_job >= 0 ? &jobs[cur_job] : NULL;
    if (!j || !j->running || !j->dbf || j->count < 2)
        LEAVE(ERR_STATE);
    uint64_t played = job_updates(j, now_ticks()) / (j->count / 2);
    *ready = played > j->refilled;
    LEAVE(OK);
}

int16_t UD_AO_AsyncDblBufferTransfer(uint16_t card, uint16_t half, const uint16_t *buffer)
{
    ENTER(card);
    ao_job *j = cur_job >= 0 ? &jobs[cur_job] : NULL;
    if (!j || !j->running || !j->dbf || half > 1)
        LEAVE(ERR_STATE);
    size_t codes = (size_t)j->count * j->nch, half_codes = (size_t)(j->count / 2) * j->nch;
    int v = j->nver % NVER;
    int16_t *copy = malloc(sizeof(int16_t) * codes);
    memcpy(copy, j->ver[(j->nver - 1) % NVER], sizeof(int16_t) * codes);
    memcpy(copy + half * half_codes, buffer, sizeof(int16_t) * half_codes);
    if (j->nver >= NVER)
        free(j->ver[v]);
    j->ver[v] = copy;
    j->ver_tick[v] = now_ticks();
    j->nver++;
    j->refilled++;
    LEAVE(OK);
}

/* AI */

int16_t UD_AI_1902_Config(uint16_t card, uint16_t config, uint16_t trig, uint32_t level, uint32_t retrig, uint32_t delay)
{
    ENTER(card);
    ai_retrig = (trig & 512) != 0;
    ai_retrig_count = (int)retrig;
    LEAVE(OK);
}

int16_t UD_AI_1902_CounterInterval(uint16_t card, uint32_t scan, uint32_t samp)
{
    ENTER(card);
    if (scan < 1)
        LEAVE(ERR_PARAM);
    ai_scan = scan;
    ai_samp = samp;
    LEAVE(OK);
}

int16_t UD_AI_AsyncDblBufferMode(uint16_t card, int32_t enable)
{
    ENTER(card);
    ai_dbf_mode = enable != 0;
    LEAVE(OK);
}

static int check_channels(uint16_t nch, const uint16_t *chans, const uint16_t *ranges)
{
    if (nch < 1 || nch > AI_CHANNELS)
        return 0;
    for (int i = 0; i < nch; i++)
        if (chans[i] >= AI_CHANNELS || full_scale(ranges[i]) == 0.0)
            return 0;
    return 1;
}

int16_t UD_AI_ReadMultiChannels(uint16_t card, uint16_t nch, const uint16_t *chans, const uint16_t *ranges, uint16_t *buffer)
{
    ENTER(card);
    if (!check_channels(nch, chans, ranges))
        LEAVE(ERR_PARAM);
    int64_t t = now_ticks();
    for (int i = 0; i < nch; i++)
        buffer[i] = (uint16_t)ai_code(chans[i], ranges[i], t);
    LEAVE(OK);
}

int16_t UD_AI_VoltScale(uint16_t card, uint16_t range, uint16_t reading, double *volts)
{
    ENTER(card);
    if (full_scale(range) == 0.0)
        LEAVE(ERR_PARAM);
    *volts = (int16_t)reading / 32768.0 * full_scale(range);
    LEAVE(OK);
}

int16_t UD_AI_ContReadMultiChannels(uint16_t card, uint16_t nch, const uint16_t *chans, const uint16_t *ranges,
                                    int16_t *buffer, uint32_t count, double rate, uint16_t sync)
{
    ENTER(card);
    if (!check_channels(nch, chans, ranges) || count < nch || !buffer)
        LEAVE(ERR_PARAM);
    memset(&ai, 0, sizeof ai);
    memcpy(ai.chans, chans, sizeof(uint16_t) * nch);
    memcpy(ai.ranges, ranges, sizeof(uint16_t) * nch);
    ai.nch = nch;
    ai.buffer = buffer;
    ai.count = count;
    ai.dbf = ai_dbf_mode;
    ai.retrig = ai_retrig && ai_retrig_count > 0 && !ai_dbf_mode;
    ai.blocks = ai.retrig ? ai_retrig_count : 1;
    ai.start = now_ticks();
    ai.running = 1;
    LEAVE(OK);
}

int16_t UD_AI_AsyncCheck(uint16_t card, uint8_t *stopped, uint32_t *access)
{
    ENTER(card);
    *stopped = 1;
    *access = 0;
    if (ai.running && !ai.dbf && !ai.retrig) {
        if (ai_time(ai.count - 1) <= now_ticks()) {
            ai_fill(ai.buffer, 0, ai.count);
            ai.running = 0;
            *access = ai.count;
        } else
            *stopped = 0;
    } else if (ai.running)
        *stopped = 0;
    LEAVE(OK);
}

int16_t UD_AI_AsyncClear(uint16_t card, uint32_t *access)
{
    ENTER(card);
    *access = (uint32_t)(ai.halves * (ai.count / 2));
    ai.running = 0;
    ai.buffer = NULL;
    LEAVE(OK);
}

int16_t UD_AI_AsyncDblBufferHalfReady(uint16_t card, uint8_t *ready, uint8_t *stop)
{
    ENTER(card);
    if (!ai.dbf)
        LEAVE(ERR_STATE);
    *ready = ai_half_ready(now_ticks());
    *stop = 0;
    LEAVE(OK);
}

int16_t UD_AI_AsyncDblBufferTransfer(uint16_t card, int16_t *dst)
{
    ENTER(card);
    if (!ai.dbf)
        LEAVE(ERR_STATE);
    if (!ai.running)
        LEAVE(OK); /* cleared since the half-ready call: nothing is written */
    if (!ai_half_ready(now_ticks()))
        LEAVE(ERR_STATE);
    uint64_t half = ai.count / 2;
    ai_fill(dst, ai.halves * half, half);
    ai.halves++;
    LEAVE(OK);
}

int16_t UD_AI_AsyncReTrigNextReady(uint16_t card, uint8_t *ready, uint8_t *stop, uint32_t *count)
{
    ENTER(card);
    int64_t t = now_ticks();
    if (ai.dbf) {
        *ready = ai_half_ready(t);
        *stop = 0;
        *count = (uint32_t)(ai.halves * (ai.count / 2));
        LEAVE(OK);
    }
    if (!ai.retrig) {
        *ready = *stop = 0; /* not a retriggered acquisition: nothing is ready */
        *count = 0;
        LEAVE(OK);
    }
    int done = ai.running ? ai_blocks_done(t) : ai.answered_blocks;
    *ready = done > ai.answered_blocks;
    *stop = done == ai.blocks;
    *count = (uint32_t)done * ai.count;
    ai.answered_blocks = done;
    LEAVE(OK);
}

int16_t UD_AI_AsyncBufferTransfer(uint16_t card, int16_t *dst, uint32_t start, uint32_t count)
{
    ENTER(card);
    if (!ai.running || (uint64_t)start + count > (uint64_t)ai_blocks_done(now_ticks()) * ai.count)
        LEAVE(ERR_PARAM);
    ai_fill(dst + start, start, count);
    LEAVE(OK);
}

/* counters */

int16_t UD_GPTC_Setup_N(uint16_t card, uint16_t c, uint16_t mode, uint16_t src, uint16_t pol,
                        uint32_t lreg1, uint32_t lreg2, uint32_t pulses)
{
    ENTER(card);
    if (c > 3)
        LEAVE(ERR_PARAM);
    memset(&ctr[c], 0, sizeof ctr[c]);
    ctr[c].mode = mode;
    ctr[c].src = src;
    ctr[c].lreg1 = lreg1;
    ctr[c].lreg2 = lreg2;
    ctr[c].pulses = pulses;
    ctr[c].up = 1;
    LEAVE(OK);
}

int16_t UD_GPTC_Control(uint16_t card, uint16_t c, uint16_t param, uint16_t value)
{
    ENTER(card);
    if (c > 3 || param > 2)
        LEAVE(ERR_PARAM);
    int64_t t = now_ticks();
    count_to(c, t);
    if (param == 0)
        ctr[c].gate = value != 0;
    else if (param == 1)
        ctr[c].up = value != 0;
    else {
        if (value && !ctr[c].enabled) {
            ctr[c].enable_tick = t;
            ctr[c].counted = 0;
        }
        ctr[c].enabled = value != 0;
    }
    LEAVE(OK);
}

int16_t UD_GPTC_Read(uint16_t card, uint16_t c, uint32_t *value)
{
    ENTER(card);
    if (c > 3)
        LEAVE(ERR_PARAM);
    int64_t t = now_ticks();
    int wired = c ^ 1;
    switch (ctr[c].mode) {
    case 1:
        count_to(c, t);
        *value = ctr[c].up ? ctr[c].lreg1 + (uint32_t)ctr[c].counted : ctr[c].lreg1 - (uint32_t)ctr[c].counted;
        break;
    case 2:
    case 3:
    case 9:
        if (!ctr[c].enabled || !pulse_running(wired, t))
            *value = 0;
        else
            *value = ctr[c].mode == 2 ? ctr[wired].lreg1 + ctr[wired].lreg2 : ctr[c].mode == 3 ? ctr[wired].lreg2 : ctr[wired].lreg1;
        break;
    default:
        *value = 0;
    }
    LEAVE(OK);
}
