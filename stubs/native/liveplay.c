/* Stand-in for the liveplay plug-in (stream player, capture devices and renderer), which is not rebuilt:
 * written from its C# callers (GPlayer.Player, GVideo.Video, JaldaRix.DeviceManager, JalneRa.Audio,
 * JalneRaPlayer.AudioPlayer). It keeps what is set, lists devices from LIVEPLAY_VIDEO_DEVICES,
 * LIVEPLAY_AUDIO_DEVICES, LIVEPLAY_SPEAKER_DEVICES and LIVEPLAY_AUDIO_PROCESSES (';'-separated), answers 0 for
 * success and reports from its own thread what the wrappers wait for: SSCL_Play and SSCL_ChangeUrl report 2,
 * SSKJ_OnStage 1, DALRATRA_OnlyAudioStartPlay 1, SSCL_AudioOnly_Play 11. An init fails for a url without "://".
 * A kept block_ms makes SSCL_Initial, SSCL_AudioOnly_Initial and SSCL_ChangeUrl block that long, as the plug-in's
 * calls do.
 * For tests: liveplay_kept/liveplay_keep read and set a kept value; liveplay_report makes a registered
 * callback ("player", "video", "voice" or "audio") report any status code. */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef void (*status_callback)(int statusCode);

#define KEPT_MAX 96
static struct { char key[48]; char value[512]; } kept_values[KEPT_MAX];
static int kept_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static status_callback player_cb, video_cb, voice_cb, audio_cb;
static int video_handle, devices_handle, voice_handle;

static const char *kept(const char *key) {
    for (int i = 0; i < kept_count; i++)
        if (strcmp(kept_values[i].key, key) == 0) return kept_values[i].value;
    return "";
}

void liveplay_keep(const char *key, const char *value) {
    pthread_mutex_lock(&lock);
    int i = 0;
    while (i < kept_count && strcmp(kept_values[i].key, key) != 0) i++;
    if (i < KEPT_MAX) {
        if (i == kept_count) kept_count++;
        snprintf(kept_values[i].key, sizeof kept_values[i].key, "%s", key);
        snprintf(kept_values[i].value, sizeof kept_values[i].value, "%s", value ? value : "");
    }
    pthread_mutex_unlock(&lock);
}

/* A copy, which the caller's marshaller frees. */
char *liveplay_kept(const char *key) {
    pthread_mutex_lock(&lock);
    char *copy = strdup(kept(key));
    pthread_mutex_unlock(&lock);
    return copy;
}

static void keep_int(const char *key, long long value) {
    char text[32];
    snprintf(text, sizeof text, "%lld", value);
    liveplay_keep(key, text);
}

static int kept_int(const char *key) {
    pthread_mutex_lock(&lock);
    int value = atoi(kept(key));
    pthread_mutex_unlock(&lock);
    return value;
}

typedef struct { status_callback cb; int status; } report_job;

static void *run_report(void *arg) {
    report_job *job = arg;
    job->cb(job->status);
    free(job);
    return NULL;
}

/* Calls cb(status) from a thread of its own, as the plug-in does. */
static void report(status_callback cb, int status) {
    if (!cb) return;
    report_job *job = malloc(sizeof *job);
    pthread_t thread;
    job->cb = cb;
    job->status = status;
    if (pthread_create(&thread, NULL, run_report, job) == 0) pthread_detach(thread);
    else free(job);
}

void liveplay_report(const char *who, int status) {
    if (strcmp(who, "player") == 0) report(player_cb, status);
    else if (strcmp(who, "video") == 0) report(video_cb, status);
    else if (strcmp(who, "voice") == 0) report(voice_cb, status);
    else if (strcmp(who, "audio") == 0) report(audio_cb, status);
}

static const char *device_list(const char *variable, const char *fallback, int *length) {
    const char *list = getenv(variable);
    if (!list) list = fallback;
    *length = (int)strlen(list);
    return list;
}

#define KEEP_INT(name, key) int name(void *player, int value) { (void)player; keep_int(key, value); return 0; }
#define KEEP_TEXT(name, key) int name(void *player, const char *value) { (void)player; liveplay_keep(key, value); return 0; }
#define KEEP_STATE(name, key, state) int name(void *player) { (void)player; liveplay_keep(key, state); return 0; }
#define READ_INT(name, key) int name(void *player) { (void)player; return kept_int(key); }
#define FORMAT_AUDIO(name, key) int name(void *player, unsigned short rate, unsigned short bits, unsigned short channels) { \
    char text[64]; (void)player; snprintf(text, sizeof text, "%u/%u/%u", rate, bits, channels); liveplay_keep(key, text); return 0; }

/* A url without a scheme fails; else the url is kept and cb registered. */
static int initial(const char *url, const char *key, status_callback *slot, status_callback cb) {
    if (!url || !strstr(url, "://")) return -1;
    liveplay_keep(key, url);
    *slot = cb;
    usleep(kept_int("block_ms") * 1000);
    return 0;
}

/* GPlayer.Player: the live stream player. */
int SSCL_Initial(const char *url, status_callback cb) { return initial(url, "player.url", &player_cb, cb); }
int SSCL_Play(void) { liveplay_keep("player.state", "playing"); report(player_cb, 2); return 0; }
int SSCL_ChangeUrl(const char *url) {
    liveplay_keep("player.url", url);
    report(player_cb, 2);
    usleep(kept_int("block_ms") * 1000);
    return 0;
}
void SetTextureFromUnity(void *texture) { keep_int("texture", (long long)(size_t)texture); }
void SSCL_SetAudioVolume(int volume) { keep_int("player.volume", volume); }
void SSCL_Quit(void) { liveplay_keep("player.state", "quit"); }
void SSCL_SetHightRendCut(int top, int bottom) { keep_int("player.cut_top", top); keep_int("player.cut_bottom", bottom); }

/* GVideo.Video: capture and streaming. */
void *SSKJ_CreatePlayer(status_callback cb) { video_cb = cb; return &video_handle; }
KEEP_TEXT(SSKJ_SetUserName, "video.user")
KEEP_TEXT(SSKJ_SetRoomId, "video.room")
KEEP_TEXT(SSKJ_SetUuId, "video.uuid")
KEEP_INT(SSKJ_SetVideoDeviceIndex, "video.video_index")
KEEP_INT(SSKJ_SetAudioDeviceIndex, "video.audio_index")
KEEP_INT(SSKJ_SetSpeakerDeviceIndex, "video.speaker_index")
FORMAT_AUDIO(SSKJ_SetAudioFormat, "video.audio_format")
const char *SSKJ_GetVideoDevice(void *player, int *length) { (void)player; return device_list("LIVEPLAY_VIDEO_DEVICES", "Camera", length); }
const char *SSKJ_GetAudioDevice(void *player, int *length) { (void)player; return device_list("LIVEPLAY_AUDIO_DEVICES", "Microphone", length); }
const char *SSKJ_GetSpeakerDevice(void *player, int *length) { (void)player; return device_list("LIVEPLAY_SPEAKER_DEVICES", "Speakers", length); }
READ_INT(SSKJ_GetAudioVolume, "video.audio_volume")
READ_INT(SSKJ_GetSpeakerVolume, "video.speaker_volume")
int SSKJ_SetVideoFormat(void *player, unsigned width, unsigned height, unsigned fps, unsigned rate, int encodeLevel) {
    char text[96];
    (void)player;
    snprintf(text, sizeof text, "%ux%u@%u/%u/%d", width, height, fps, rate, encodeLevel);
    liveplay_keep("video.format", text);
    return 0;
}
int SSKJ_OnStage(void *player) { (void)player; liveplay_keep("video.state", "stage"); report(video_cb, 1); return 0; }
KEEP_STATE(SSKJ_OffStage, "video.state", "off")
KEEP_STATE(SSKJ_StartRend, "video.state", "testing")
KEEP_STATE(SSKJ_StopRend, "video.state", "stage")
KEEP_STATE(SSKJ_StartPlay, "video.state", "playing")
int SSKJ_DestroyPlayer(void *player) { (void)player; video_cb = NULL; return 0; }

/* JaldaRix.DeviceManager: speaker and microphone tests and settings. A running test hears its device's volume. */
void *DALRATRA_CreateDeviceMagage(void) { return &devices_handle; }
int DALRATRA_DestroyDeviceMagage(void *player) { (void)player; return 0; }
KEEP_STATE(DALRATRA_DevMg_PlaySpeaker, "devices.speaker_test", "1")
KEEP_STATE(DALRATRA_DevMg_StopSpeaker, "devices.speaker_test", "0")
KEEP_STATE(DALRATRA_DevMg_PlayAudio, "devices.audio_test", "1")
KEEP_STATE(DALRATRA_DevMg_StopAudio, "devices.audio_test", "0")
int DALRATRA_DevMg_GetSpeakerVolume(void *player) { (void)player; return kept_int("devices.speaker_test") ? kept_int("devices.speaker_volume") : 0; }
int DALRATRA_DevMg_GetAudioVolume(void *player) { (void)player; return kept_int("devices.audio_test") ? kept_int("devices.audio_volume") : 0; }
KEEP_INT(DALRATRA_DevMg_SetSpeakerDeviceVolume, "devices.speaker_volume")
READ_INT(DALRATRA_DevMg_GetSpeakerDeviceVolume, "devices.speaker_volume")
KEEP_INT(DALRATRA_DevMg_SetAudioDeviceVolume, "devices.audio_volume")
READ_INT(DALRATRA_DevMg_GetAudioDeviceVolume, "devices.audio_volume")
FORMAT_AUDIO(DALRATRA_DevMg_SetAudioFormat, "devices.audio_format")
KEEP_STATE(DALRATRA_DevMg_SetAudioDeviceMute, "devices.audio_muted", "1")
KEEP_STATE(DALRATRA_DevMg_SetAudioDeviceUnmute, "devices.audio_muted", "0")
KEEP_STATE(DALRATRA_DevMg_SetSpeakerDeviceMute, "devices.speaker_muted", "1")
KEEP_STATE(DALRATRA_DevMg_SetSpeakerDeviceUnmute, "devices.speaker_muted", "0")
KEEP_INT(DALRATRA_DevMg_SetSpeakerDeviceIndex, "devices.speaker_index")
KEEP_INT(DALRATRA_DevMg_SetAudioDeviceIndex, "devices.audio_index")
const char *DALRATRA_DevMg_GetAudioDevice(void *player, int *length) { (void)player; return device_list("LIVEPLAY_AUDIO_DEVICES", "Microphone", length); }
const char *DALRATRA_DevMg_GetSpeakerDevice(void *player, int *length) { (void)player; return device_list("LIVEPLAY_SPEAKER_DEVICES", "Speakers", length); }
int DALRATRA_DevMg_SetEchoCancelEnable(int enable) { keep_int("devices.echo_cancel", enable); return 0; }
int DALRATRA_DevMg_SetDenoiseEnable(int enable) { keep_int("devices.denoise", enable); return 0; }
int GetNetByteCount(void) { return kept_int("net_bytes"); }

/* JalneRa.Audio: the voice link. */
void *DALRATRA_OnlyAudioCreatePlayer(status_callback cb) { voice_cb = cb; return &voice_handle; }
KEEP_TEXT(DALRATRA_OnlyAudioSetUserName, "voice.user")
KEEP_TEXT(DALRATRA_OnlyAudioSetRoomId, "voice.room")
KEEP_TEXT(DALRATRA_OnlyAudioSetUuId, "voice.uuid")
const char *DALRATRA_OnlyAudioGetAudioDevice(void *player, int *length) { (void)player; return device_list("LIVEPLAY_AUDIO_DEVICES", "Microphone", length); }
KEEP_INT(DALRATRA_OnlyAudioSetAudioDeviceIndex, "voice.audio_index")
FORMAT_AUDIO(DALRATRA_OnlyAudioSetAudioFormat, "voice.audio_format")
int DALRATRA_OnlyAudioStartPlay(void *player) { (void)player; liveplay_keep("voice.state", "playing"); report(voice_cb, 1); return 0; }
KEEP_STATE(DALRATRA_OnlyAudioStopPlay, "voice.state", "stopped")
int DALRATRA_OnlyAudioDestroyPlayer(void *player) { (void)player; voice_cb = NULL; return 0; }
const char *DALRATRA_OnlyAudioGetAudioProcess(void *player, int *length) { (void)player; return device_list("LIVEPLAY_AUDIO_PROCESSES", "Music", length); }
KEEP_INT(DALRATRA_OnlyAudioSetAudioProcessIndex, "voice.process_index")

/* JalneRaPlayer.AudioPlayer: the audio-only player. */
int SSCL_AudioOnly_Initial(const char *url, status_callback cb) { return initial(url, "audio.url", &audio_cb, cb); }
int SSCL_AudioOnly_Play(void) { liveplay_keep("audio.state", "playing"); report(audio_cb, 11); return 0; }
int SSCL_AudioOnly_ChangeUrl(const char *url) { liveplay_keep("audio.url", url); return 0; }
int SSCL_AudioOnly_SetAudioVolume(int volume) { keep_int("audio.volume", volume); return 0; }
int SSCL_AudioOnly_Quit(void) { liveplay_keep("audio.state", "quit"); return 0; }
