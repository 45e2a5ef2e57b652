/* Stand-in for the HID device's library (MyDll), written from its C# caller GHardware.Hardware: the device is
 * not rebuilt. HID_INIT answers 0; HIDSendData reports the act id it played as the status, through the callback,
 * from its own thread; HardWareCheck answers 0 for a device id listed in MYDLL_DEVICES (';'-separated, default
 * "1"), else 1. */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef void (*status_callback)(int statusCode);

typedef struct { status_callback cb; int act; } play_job;

int HID_INIT(void) { return 0; }

static void *play(void *arg) {
    play_job *job = arg;
    job->cb(job->act);
    free(job);
    return NULL;
}

int HIDSendData(unsigned char data, status_callback callback) {
    pthread_t thread;
    play_job *job = malloc(sizeof *job);
    job->cb = callback;
    job->act = data;
    if (!callback || pthread_create(&thread, NULL, play, job) != 0) { free(job); return -1; }
    pthread_detach(thread);
    return 0;
}

int HardWareCheck(unsigned char data) {
    const char *devices = getenv("MYDLL_DEVICES");
    char list[256], *saved, *id;
    strncpy(list, devices ? devices : "1", sizeof list - 1);
    list[sizeof list - 1] = 0;
    for (id = strtok_r(list, ";", &saved); id; id = strtok_r(NULL, ";", &saved))
        if (atoi(id) == data) return 0;
    return 1;
}
