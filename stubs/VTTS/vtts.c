/* Stand-in for VTTS.dll, the native speech engine the worker (002_tools SurfTtsWorker) loads from Speech/.
   The engine itself cannot be had; this small library exports the same eleven VTTS functions over
   libespeak-ng, so the worker runs unchanged under Mono. Voices are espeak voices under the engine's names.
   Speech is synthesized synchronously, resampled to 22500 Hz 16-bit mono (the rate the worker's WAV header
   states) and handed to the PCM callback in full before VTTSTextToSpeech returns.
   It also exports SetDllDirectory(W) as a no-op, for the worker's kernel32 import (see SurfTtsWorker.exe.config). */
#include <espeak-ng/speak_lib.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define OUT_RATE 22500

typedef void (*pcm_notify)(void *instance, void *pcm, size_t length);

typedef struct {
    const char *espeak_voice;
    unsigned short volume, rate, pitch;
    volatile int stop;
    short *pcm;
    size_t count, capacity;
} instance_t;

static const char *voices[][2] = { { "Ting-Ting", "cmn" }, { "Sin-Ji", "yue" }, { "Samantha", "en-us" } };
#define VOICE_COUNT (sizeof voices / sizeof voices[0])
static pcm_notify notify = NULL;
static int in_rate = 0;

static int on_synth(short *wav, int samples, espeak_EVENT *events) {
    instance_t *inst = events ? (instance_t *)events->user_data : NULL;
    if (!inst) return 0;
    if (inst->stop) return 1;
    if (wav && samples > 0) {
        if (inst->count + samples > inst->capacity) {
            size_t capacity = (inst->count + samples) * 2;
            short *grown = realloc(inst->pcm, capacity * sizeof(short));
            if (!grown) return 1;
            inst->pcm = grown;
            inst->capacity = capacity;
        }
        memcpy(inst->pcm + inst->count, wav, samples * sizeof(short));
        inst->count += samples;
    }
    return 0;
}

int VTTSInit(void) {
    if (in_rate > 0) return 1;
    in_rate = espeak_Initialize(AUDIO_OUTPUT_SYNCHRONOUS, 0, NULL, espeakINITIALIZE_DONT_EXIT);
    if (in_rate <= 0) return in_rate = 0;
    espeak_SetSynthCallback(on_synth);
    return 1;
}

void VTTSFree(void) {
    if (in_rate > 0) espeak_Terminate();
    in_rate = 0;
}

unsigned int VTTSGetVoiceCount(void) { return VOICE_COUNT; }

const char *VTTSGetVoiceName(unsigned int index) { return index < VOICE_COUNT ? voices[index][0] : NULL; }

void *VTTSCreateInstance(const char *voice) {
    for (size_t i = 0; voice && i < VOICE_COUNT; i++) {
        if (strcasecmp(voice, voices[i][0]) != 0) continue;
        instance_t *inst = calloc(1, sizeof *inst);
        if (!inst) return NULL;
        inst->espeak_voice = voices[i][1];
        inst->volume = 100; inst->rate = 225; inst->pitch = 100;
        return inst;
    }
    return NULL;
}

void VTTSDestroyInstance(void *instance) {
    instance_t *inst = instance;
    if (!inst) return;
    free(inst->pcm);
    free(inst);
}

/* UTF-16 (with surrogate pairs) to UTF-8; the caller frees the result. */
static char *to_utf8(const uint16_t *text) {
    size_t n = 0;
    while (text[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    if (!out) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* The worker sends rate 50..400 (225 at its middle speed): 50..225 -> 80..175 words/min, 225..400 -> 175..450. */
static int words_per_minute(int rate) {
    int wpm = rate <= 225 ? 80 + (rate - 50) * 95 / 175 : 175 + (rate - 225) * 275 / 175;
    return wpm < espeakRATE_MINIMUM ? espeakRATE_MINIMUM : wpm > espeakRATE_MAXIMUM ? espeakRATE_MAXIMUM : wpm;
}

int VTTSTextToSpeech(void *instance, const uint16_t *text, int format) {
    instance_t *inst = instance;
    (void)format;
    if (!inst || !text || in_rate <= 0) return 0;
    char *utf8 = to_utf8(text);
    if (!utf8) return 0;
    inst->stop = 0;
    inst->count = 0;
    int ok = espeak_SetVoiceByName(inst->espeak_voice) == EE_OK;
    espeak_SetParameter(espeakRATE, words_per_minute(inst->rate), 0);
    espeak_SetParameter(espeakVOLUME, inst->volume, 0);
    espeak_SetParameter(espeakPITCH, inst->pitch > 150 ? 100 : inst->pitch < 50 ? 0 : inst->pitch - 50, 0);
    ok = ok && espeak_Synth(utf8, strlen(utf8) + 1, 0, POS_CHARACTER, 0, espeakCHARS_UTF8, NULL, inst) == EE_OK;
    free(utf8);
    if (!ok || inst->stop) return 0;
    if (inst->count == 0 || !notify) return 1;
    /* Linear resample from espeak's rate to the worker's. */
    size_t count = (size_t)((double)inst->count * OUT_RATE / in_rate);
    short *out = malloc(count * sizeof(short));
    if (!out) return 0;
    for (size_t k = 0; k < count; k++) {
        double pos = (double)k * in_rate / OUT_RATE;
        size_t i = (size_t)pos;
        double frac = pos - i;
        short a = inst->pcm[i], b = i + 1 < inst->count ? inst->pcm[i + 1] : a;
        out[k] = (short)(a + (b - a) * frac);
    }
    notify(inst, out, count * sizeof(short));
    free(out);
    return 1;
}

int VTTSStop(void *instance) {
    instance_t *inst = instance;
    if (!inst) return 0;
    inst->stop = 1;
    return 1;
}

/* ids as the worker sets them: 8 volume 0..100, 9 rate 50..400, 10 pitch 50..150. Returns the previous value. */
unsigned short VTTSSetParam(void *instance, unsigned int id, unsigned short value) {
    instance_t *inst = instance;
    unsigned short *slot = !inst ? NULL : id == 8 ? &inst->volume : id == 9 ? &inst->rate : id == 10 ? &inst->pitch : NULL;
    if (!slot) return 0;
    unsigned short previous = *slot;
    *slot = value;
    return previous;
}

void VTTSSetPcmNotify(pcm_notify callback) { notify = callback; }

int SetDllDirectoryW(const uint16_t *path) { (void)path; return 1; }
int SetDllDirectory(const uint16_t *path) { (void)path; return 1; }
