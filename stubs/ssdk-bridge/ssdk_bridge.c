/*
 * Stand-in for the vendor's native multimedia engine libssdk-bridge.dll, which cannot be had off
 * Windows. It decodes and renders nothing: it keeps every configured value, describes the input
 * from its bytes alone, reports progress across the configured time range on a thread of its own
 * and, as an exporter, writes the output file as a plain copy of the input bytes.
 *
 * As nothing is decoded, every input has a nominal frame rate of 30000/1001 and a nominal duration
 * of one microsecond per byte of the file.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

#define NOMINAL_FRAMERATE_NUMERATOR 30000u
#define NOMINAL_FRAMERATE_DENOMINATOR 1001u
#define CAPABILITY_IMPORTABLE 0x1u
#define CAPABILITY_DECODABLE 0x2u
#define PROGRESS_STEPS 20
#define PROGRESS_STEP_MS 5

enum { MODE_PLAYER = 0, MODE_EXPORTER = 1 };

typedef void (*error_occurred_cb)(uint32_t error);
typedef void (*media_started_cb)(void);
typedef void (*media_progressed_cb)(uint64_t current_us, uint64_t duration_us);
typedef void (*media_finished_cb)(void);

typedef struct engine {
    int32_t mode;
    uint32_t features;
    uint32_t stabilization;
    uint32_t start_us;
    uint32_t stop_us;
    char *input_path;
    void *view;
    char *output_path;
    int32_t codec;
    int32_t audio;
    uint32_t width;
    uint32_t height;
    error_occurred_cb error_occurred;
    media_started_cb media_started;
    media_progressed_cb media_progressed;
    media_finished_cb media_finished;

    pthread_mutex_t lock;
    pthread_cond_t wake;
    pthread_t thread;
    int has_thread;
    int running;
    int paused;
    int stop_requested;
    uint64_t position_us;
    uint64_t end_us;
    uint64_t duration_us;
    /* The paths of the running export, kept apart from the configured ones that may change. */
    char *copy_from;
    char *copy_to;
} engine;

typedef struct file_descriptor {
    uint64_t size;
    uint64_t duration_us;
    uint32_t capabilities;
} file_descriptor;

/* Strings arrive as UTF-16, whatever the size of wchar_t: they are stored as UTF-8. */
static char *utf16_to_utf8(const uint16_t *text)
{
    if (text == NULL)
        return NULL;
    size_t length = 0;
    while (text[length] != 0)
        length++;
    char *out = malloc(length * 3 + 1);
    if (out == NULL)
        return NULL;
    char *o = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) {
            *o++ = (char)c;
        } else if (c < 0x800) {
            *o++ = (char)(0xC0 | (c >> 6));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *o++ = (char)(0xE0 | (c >> 12));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        } else {
            *o++ = (char)(0xF0 | (c >> 18));
            *o++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *o++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *o++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *o = 0;
    return out;
}

/* Fills *size and returns 0 when the path names a regular file that opens for reading. */
static int open_input(const char *path, uint64_t *size)
{
    struct stat info;
    FILE *f;
    if (path == NULL || stat(path, &info) != 0 || !S_ISREG(info.st_mode) || (f = fopen(path, "rb")) == NULL)
        return -1;
    fclose(f);
    *size = (uint64_t)info.st_size;
    return 0;
}

/* The supported types that the exporter's import dialog names. */
static int has_supported_extension(const char *path)
{
    static const char *supported[] = { "mp4", "mov", "gpr", "insv", "360", "bin" };
    const char *dot = strrchr(path, '.');
    if (dot == NULL || strchr(dot, '/') != NULL)
        return 0;
    for (size_t i = 0; i < sizeof supported / sizeof supported[0]; i++)
        if (strcasecmp(dot + 1, supported[i]) == 0)
            return 1;
    return 0;
}

static int copy_file(const char *from, const char *to)
{
    FILE *in = fopen(from, "rb");
    if (in == NULL)
        return errno;
    FILE *out = fopen(to, "wb");
    if (out == NULL) {
        int error = errno;
        fclose(in);
        return error;
    }
    char buffer[65536];
    size_t n;
    int error = 0;
    while ((n = fread(buffer, 1, sizeof buffer, in)) > 0)
        if (fwrite(buffer, 1, n, out) != n) {
            error = errno ? errno : EIO;
            break;
        }
    if (ferror(in))
        error = EIO;
    fclose(in);
    if (fclose(out) != 0 && error == 0)
        error = errno ? errno : EIO;
    return error;
}

static void sleep_ms(long ms)
{
    struct timespec t = { ms / 1000, (ms % 1000) * 1000000L };
    nanosleep(&t, NULL);
}

static void *run(void *arg)
{
    engine *e = arg;
    pthread_mutex_lock(&e->lock);
    media_started_cb started = e->media_started;
    uint64_t step = (e->end_us - e->position_us) / PROGRESS_STEPS;
    pthread_mutex_unlock(&e->lock);
    if (step == 0)
        step = 1;
    if (started != NULL)
        started();

    for (;;) {
        pthread_mutex_lock(&e->lock);
        while (e->paused && !e->stop_requested)
            pthread_cond_wait(&e->wake, &e->lock);
        if (e->stop_requested) {
            e->running = 0;
            pthread_mutex_unlock(&e->lock);
            return NULL;
        }
        uint64_t position = e->position_us;
        media_progressed_cb progressed = e->media_progressed;
        pthread_mutex_unlock(&e->lock);

        if (progressed != NULL)
            progressed(position, e->duration_us);
        if (position >= e->end_us)
            break;
        sleep_ms(PROGRESS_STEP_MS);

        pthread_mutex_lock(&e->lock);
        e->position_us = e->position_us + step < e->end_us ? e->position_us + step : e->end_us;
        pthread_mutex_unlock(&e->lock);
    }

    int error = e->mode == MODE_EXPORTER ? copy_file(e->copy_from, e->copy_to) : 0;
    pthread_mutex_lock(&e->lock);
    error_occurred_cb failed = e->error_occurred;
    media_finished_cb finished = e->media_finished;
    e->running = 0;
    pthread_mutex_unlock(&e->lock);
    if (error != 0) {
        if (failed != NULL)
            failed((uint32_t)error);
    } else if (finished != NULL) {
        finished();
    }
    return NULL;
}

engine *ssdk_engine_create(void)
{
    engine *e = calloc(1, sizeof *e);
    if (e == NULL)
        return NULL;
    pthread_mutex_init(&e->lock, NULL);
    pthread_cond_init(&e->wake, NULL);
    return e;
}

int ssdk_engine_stop(engine *e)
{
    pthread_mutex_lock(&e->lock);
    e->stop_requested = 1;
    e->paused = 0;
    pthread_cond_broadcast(&e->wake);
    pthread_mutex_unlock(&e->lock);
    if (e->has_thread)
        pthread_join(e->thread, NULL);
    e->has_thread = 0;
    e->stop_requested = 0;
    return 0;
}

void ssdk_engine_destroy(engine *e)
{
    if (e == NULL)
        return;
    ssdk_engine_stop(e);
    pthread_mutex_destroy(&e->lock);
    pthread_cond_destroy(&e->wake);
    free(e->input_path);
    free(e->output_path);
    free(e->copy_from);
    free(e->copy_to);
    free(e);
}

int ssdk_engine_start(engine *e)
{
    pthread_mutex_lock(&e->lock);
    if (e->running) {
        /* A paused engine resumes from where it was held. */
        e->paused = 0;
        pthread_cond_broadcast(&e->wake);
        pthread_mutex_unlock(&e->lock);
        return 0;
    }
    pthread_mutex_unlock(&e->lock);
    if (e->has_thread) {
        pthread_join(e->thread, NULL);
        e->has_thread = 0;
    }

    uint64_t size;
    if (open_input(e->input_path, &size) != 0 || (e->mode == MODE_EXPORTER && e->output_path == NULL))
        return -1;
    e->duration_us = size;
    e->end_us = e->stop_us < e->duration_us ? e->stop_us : e->duration_us;
    e->position_us = e->start_us < e->end_us ? e->start_us : e->end_us;
    free(e->copy_from);
    free(e->copy_to);
    e->copy_from = strdup(e->input_path);
    e->copy_to = e->output_path != NULL ? strdup(e->output_path) : NULL;
    e->paused = 0;
    e->running = 1;
    if (pthread_create(&e->thread, NULL, run, e) != 0) {
        e->running = 0;
        return -1;
    }
    e->has_thread = 1;
    return 0;
}

int ssdk_engine_pause(engine *e)
{
    pthread_mutex_lock(&e->lock);
    e->paused = 1;
    pthread_mutex_unlock(&e->lock);
    return 0;
}

int ssdk_engine_seek(engine *e, uint64_t time_us)
{
    uint64_t size;
    if (open_input(e->input_path, &size) != 0 || time_us > size)
        return -1;
    pthread_mutex_lock(&e->lock);
    e->position_us = time_us;
    pthread_mutex_unlock(&e->lock);
    return 0;
}

int ssdk_engine_can_decode(engine *e)
{
    uint64_t size;
    return open_input(e->input_path, &size);
}

int ssdk_engine_can_encode(engine *e)
{
    if (e->output_path == NULL || e->width == 0 || e->height == 0)
        return -1;
    char *folder = strdup(e->output_path);
    char *slash = strrchr(folder, '/');
    struct stat info;
    int exists;
    if (slash == NULL)
        exists = 1;
    else {
        slash[slash == folder ? 1 : 0] = 0;
        exists = stat(folder, &info) == 0 && S_ISDIR(info.st_mode);
    }
    free(folder);
    return exists ? 0 : -1;
}

int ssdk_engine_apply_config(engine *e)
{
    (void)e;
    return 0;
}

void ssdk_engine_set_config_mode(engine *e, int32_t mode) { e->mode = mode; }
void ssdk_engine_set_config_features(engine *e, uint32_t flags) { e->features = flags; }
void ssdk_engine_set_config_stabilization(engine *e, uint32_t flags) { e->stabilization = flags; }
void ssdk_engine_set_config_target_view(engine *e, void *view) { e->view = view; }
void ssdk_engine_set_config_target_codec(engine *e, int32_t codec) { e->codec = codec; }
void ssdk_engine_set_config_target_audio(engine *e, int32_t audio) { e->audio = audio; }

void ssdk_engine_set_config_timerange(engine *e, uint32_t start_us, uint32_t stop_us)
{
    e->start_us = start_us;
    e->stop_us = stop_us;
}

void ssdk_engine_set_config_target_resolution(engine *e, uint32_t width, uint32_t height)
{
    e->width = width;
    e->height = height;
}

int ssdk_engine_set_config_input_filepath(engine *e, const uint16_t *path)
{
    free(e->input_path);
    e->input_path = utf16_to_utf8(path);
    return e->input_path == NULL ? -1 : 0;
}

void ssdk_engine_set_config_target_filepath(engine *e, const uint16_t *path)
{
    free(e->output_path);
    e->output_path = utf16_to_utf8(path);
}

/* The callbacks are read under the lock, as the engine's thread may be calling them. */
void ssdk_engine_set_config_error_occurred_callback(engine *e, error_occurred_cb callback)
{
    pthread_mutex_lock(&e->lock);
    e->error_occurred = callback;
    pthread_mutex_unlock(&e->lock);
}

void ssdk_engine_set_config_media_started_callback(engine *e, media_started_cb callback)
{
    pthread_mutex_lock(&e->lock);
    e->media_started = callback;
    pthread_mutex_unlock(&e->lock);
}

void ssdk_engine_set_config_media_progressed_callback(engine *e, media_progressed_cb callback)
{
    pthread_mutex_lock(&e->lock);
    e->media_progressed = callback;
    pthread_mutex_unlock(&e->lock);
}

void ssdk_engine_set_config_media_finished_callback(engine *e, media_finished_cb callback)
{
    pthread_mutex_lock(&e->lock);
    e->media_finished = callback;
    pthread_mutex_unlock(&e->lock);
}

file_descriptor *ssdk_file_descriptor_create(engine *e)
{
    file_descriptor *fd = calloc(1, sizeof *fd);
    if (fd == NULL)
        return NULL;
    if (open_input(e->input_path, &fd->size) == 0) {
        fd->duration_us = fd->size;
        if (has_supported_extension(e->input_path))
            fd->capabilities |= CAPABILITY_IMPORTABLE;
        if (fd->size > 0)
            fd->capabilities |= CAPABILITY_DECODABLE;
    }
    return fd;
}

void ssdk_file_descriptor_destroy(file_descriptor *fd) { free(fd); }
uint64_t ssdk_file_descriptor_get_size(file_descriptor *fd) { return fd->size; }
uint32_t ssdk_file_descriptor_get_framerate_numerator(file_descriptor *fd) { (void)fd; return NOMINAL_FRAMERATE_NUMERATOR; }
uint32_t ssdk_file_descriptor_get_framerate_denominator(file_descriptor *fd) { (void)fd; return NOMINAL_FRAMERATE_DENOMINATOR; }
uint64_t ssdk_file_descriptor_get_duration(file_descriptor *fd) { return fd->duration_us; }
uint32_t ssdk_file_descriptor_get_capabalities(file_descriptor *fd) { return fd->capabilities; }
