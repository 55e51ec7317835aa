/*
 * Stand-in for VadRedirect.dll, the native effects engine that routes the chosen physical
 * microphone and speaker, through an effect, into the virtual audio device. It processes no audio:
 * it keeps the state of both pipelines as the calls set it and, after each call, writes them to the
 * file pipelines in the folder that AUDIO_STANDIN_DIR names (default: the current folder). The
 * virtual microphone is being recorded from while the file recording exists in that folder.
 */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct
{
    int running;
    char device[256];
    char effect[64];
    float intensity;
} Pipeline;

static Pipeline microphone;
static Pipeline speaker;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static void standin_path(char *path, size_t size, const char *name)
{
    const char *dir = getenv("AUDIO_STANDIN_DIR");
    snprintf(path, size, "%s/%s", dir ? dir : ".", name);
}

static void write_line(FILE *file, const char *name, const Pipeline *pipeline)
{
    fprintf(file, "%s: %s|%s|%s|%.2f\n", name, pipeline->running ? "running" : "stopped",
            pipeline->device, pipeline->effect, pipeline->intensity);
}

/* Written through a temporary file and a rename, so a reader never sees it half written. */
static void write_pipelines(void)
{
    char path[4096], temp[4100];
    standin_path(path, sizeof path, "pipelines");
    snprintf(temp, sizeof temp, "%s.tmp", path);
    FILE *file = fopen(temp, "w");
    if (file == NULL)
        return;
    write_line(file, "microphone", &microphone);
    write_line(file, "speaker", &speaker);
    fclose(file);
    rename(temp, path);
}

static void start(Pipeline *pipeline, const char *device, const char *effect, float intensity)
{
    pthread_mutex_lock(&lock);
    pipeline->running = 1;
    snprintf(pipeline->device, sizeof pipeline->device, "%s", device ? device : "");
    snprintf(pipeline->effect, sizeof pipeline->effect, "%s", effect ? effect : "");
    pipeline->intensity = intensity;
    write_pipelines();
    pthread_mutex_unlock(&lock);
}

static void stop(Pipeline *pipeline)
{
    pthread_mutex_lock(&lock);
    memset(pipeline, 0, sizeof *pipeline);
    write_pipelines();
    pthread_mutex_unlock(&lock);
}

static void set_effect(Pipeline *pipeline, const char *effect, float intensity)
{
    pthread_mutex_lock(&lock);
    if (effect != NULL)
        snprintf(pipeline->effect, sizeof pipeline->effect, "%s", effect);
    pipeline->intensity = intensity;
    write_pipelines();
    pthread_mutex_unlock(&lock);
}

void ConsoleConfigure(void)
{
}

void StartMicrophoneProcessing(const char *device, const char *effect, float intensity)
{
    start(&microphone, device, effect, intensity);
}

void StopMicrophoneProcessing(void)
{
    stop(&microphone);
}

void SetMicrophoneProcessingEffect(const char *effect, float intensity)
{
    set_effect(&microphone, effect, intensity);
}

void SetMicrophoneProcessingIntensity(float intensity)
{
    set_effect(&microphone, NULL, intensity);
}

void StartSpeakerProcessing(const char *device, const char *effect, float intensity)
{
    start(&speaker, device, effect, intensity);
}

void StopSpeakerProcessing(void)
{
    stop(&speaker);
}

void SetSpeakerProcessingEffect(const char *effect, float intensity)
{
    set_effect(&speaker, effect, intensity);
}

void SetSpeakerProcssingIntensity(float intensity)
{
    set_effect(&speaker, NULL, intensity);
}

int IsHpVadMicRecording(void)
{
    char path[4096];
    standin_path(path, sizeof path, "recording");
    return access(path, F_OK) == 0;
}
