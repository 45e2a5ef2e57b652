/* Stand-in for the closed gsocket network library: a small working TCP client, written from its C# caller
 * (NetworkEngine). Frames each way: cmd, subcmd, seq, size (4 bytes each, big-endian), then size bytes.
 * Every frame received is written into the engine's buffer (header, then payload) and reported as
 * "onMessage"; a request with no reply by its expiredTime is reported as "onTimeout" with size 0.
 * seq counts on across engines, and a request pending at a new create_engine still times out. The timeout
 * thread runs only while requests are pending, so it never keeps a finished program alive. Key derivation is
 * not the closed library's: see below. */
#include <netdb.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

typedef void (*gs_callback)(const char *msg);

#define BUFFER_SIZE (1024 * 100) /* the engine's buffer */
#define MAX_HOSTS 16

typedef struct pending {
    int cmd, subcmd, seq;
    long long deadline;
    struct pending *next;
} pending;

static pthread_mutex_t state_lock = PTHREAD_MUTEX_INITIALIZER;    /* sock, pending, seq, hosts */
static pthread_mutex_t callback_lock = PTHREAD_MUTEX_INITIALIZER; /* one callback at a time: they share the buffer */
static pthread_mutex_t send_lock = PTHREAD_MUTEX_INITIALIZER;
static unsigned char *engine_buffer;
static gs_callback log_cb, msg_cb;
static int sock = -1, seq_counter, timeout_thread_running, group_id;
static pthread_t connection_thread;
static int connection_running;
static pending *pending_list;
static char hosts[MAX_HOSTS][256];
static int ports[MAX_HOSTS], host_count, port_count;
static char uuid[256];
static unsigned char gtkey[256];
static int gtkey_size;

static long long now_ms(void) {
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (long long)ts.tv_sec * 1000 + ts.tv_nsec / 1000000;
}

static void put_int(unsigned char *p, int v) {
    p[0] = (unsigned char)(v >> 24); p[1] = (unsigned char)(v >> 16); p[2] = (unsigned char)(v >> 8); p[3] = (unsigned char)v;
}

static int get_int(const unsigned char *p) {
    return (int)(((unsigned)p[0] << 24) | ((unsigned)p[1] << 16) | ((unsigned)p[2] << 8) | p[3]);
}

static void log_line(const char *text) {
    if (log_cb) log_cb(text);
}

static void report_event(const char *what) {
    pthread_mutex_lock(&callback_lock);
    if (msg_cb) msg_cb(what);
    pthread_mutex_unlock(&callback_lock);
}

static void report_frame(const char *what, int cmd, int subcmd, int seq, int size, const unsigned char *payload) {
    pthread_mutex_lock(&callback_lock);
    if (engine_buffer && msg_cb) {
        put_int(engine_buffer, cmd); put_int(engine_buffer + 4, subcmd);
        put_int(engine_buffer + 8, seq); put_int(engine_buffer + 12, size);
        if (size > 0 && size <= BUFFER_SIZE - 16) memcpy(engine_buffer + 16, payload, size);
        msg_cb(what);
    }
    pthread_mutex_unlock(&callback_lock);
}

static void forget_pending(int seq) {
    pthread_mutex_lock(&state_lock);
    for (pending **p = &pending_list; *p; p = &(*p)->next) {
        if ((*p)->seq == seq) { pending *gone = *p; *p = gone->next; free(gone); break; }
    }
    pthread_mutex_unlock(&state_lock);
}

static void *timeout_loop(void *arg) {
    (void)arg;
    for (;;) {
        usleep(5000);
        pthread_mutex_lock(&state_lock);
        pending *expired = NULL;
        for (pending **p = &pending_list; *p;) {
            if ((*p)->deadline <= now_ms()) { pending *e = *p; *p = e->next; e->next = expired; expired = e; }
            else p = &(*p)->next;
        }
        int done = !pending_list && !expired;
        if (done) timeout_thread_running = 0;
        pthread_mutex_unlock(&state_lock);
        if (done) return NULL;
        while (expired) {
            pending *e = expired;
            expired = e->next;
            report_frame("onTimeout", e->cmd, e->subcmd, e->seq, 0, NULL);
            free(e);
        }
    }
}

static int read_fully(int fd, unsigned char *p, int size) {
    while (size > 0) {
        ssize_t n = recv(fd, p, size, 0);
        if (n <= 0) return -1;
        p += n; size -= (int)n;
    }
    return 0;
}

static int connect_first_host(void) {
    for (int h = 0; h < host_count; h++) {
        for (int i = 0; i < port_count; i++) {
            char port[16];
            struct addrinfo hints = {0}, *res;
            hints.ai_socktype = SOCK_STREAM;
            snprintf(port, sizeof port, "%d", ports[i]);
            if (getaddrinfo(hosts[h], port, &hints, &res) != 0) continue;
            int fd = socket(res->ai_family, SOCK_STREAM, 0);
            int ok = fd >= 0 && connect(fd, res->ai_addr, res->ai_addrlen) == 0;
            freeaddrinfo(res);
            if (ok) return fd;
            if (fd >= 0) close(fd);
        }
    }
    return -1;
}

/* Connects, then reads frames until the connection ends. */
static void *connection_loop(void *arg) {
    (void)arg;
    int fd = connect_first_host();
    if (fd < 0) {
        log_line("gsocket: no host answered");
        report_event("onConnectionFailure");
        return NULL;
    }
    pthread_mutex_lock(&state_lock);
    sock = fd;
    pthread_mutex_unlock(&state_lock);
    report_event("didChannelConnectToHost");
    unsigned char header[16];
    unsigned char *payload = malloc(BUFFER_SIZE);
    while (read_fully(fd, header, 16) == 0) {
        int size = get_int(header + 12), kept = 0, failed = 0;
        while (size > kept && !failed) { /* a payload past the buffer is read, but only its size reported */
            int chunk = size - kept < BUFFER_SIZE ? size - kept : BUFFER_SIZE;
            failed = read_fully(fd, payload, chunk);
            kept += chunk;
        }
        if (failed) break;
        forget_pending(get_int(header + 8));
        report_frame("onMessage", get_int(header), get_int(header + 4), get_int(header + 8), size, payload);
    }
    free(payload);
    pthread_mutex_lock(&state_lock);
    if (sock == fd) sock = -1;
    pthread_mutex_unlock(&state_lock);
    close(fd);
    report_event("didChannelDisconnect");
    return NULL;
}

void GSocket_close(void) {
    pthread_mutex_lock(&state_lock);
    if (sock >= 0) shutdown(sock, SHUT_RDWR);
    int running = connection_running;
    connection_running = 0;
    pthread_mutex_unlock(&state_lock);
    if (running && !pthread_equal(connection_thread, pthread_self())) pthread_join(connection_thread, NULL);
}

void GSocket_create_engine(int clienttype, int version, void *buffer, gs_callback logCb, gs_callback msgCb) {
    (void)clienttype; (void)version;
    GSocket_close();
    pthread_mutex_lock(&callback_lock);
    engine_buffer = buffer;
    log_cb = logCb;
    msg_cb = msgCb;
    pthread_mutex_unlock(&callback_lock);
}

/* Layout (big-endian): int count, count UTF strings (2-byte length, bytes), int count, count ints. */
void GSocket_set_hosts(const unsigned char *data) {
    GSocket_close();
    pthread_mutex_lock(&state_lock);
    host_count = get_int(data);
    data += 4;
    for (int i = 0; i < host_count; i++) {
        int len = (data[0] << 8) | data[1];
        if (i < MAX_HOSTS) snprintf(hosts[i], sizeof hosts[i], "%.*s", len, (const char *)data + 2);
        data += 2 + len;
    }
    port_count = get_int(data);
    for (int i = 0; i < port_count && i < MAX_HOSTS; i++) ports[i] = get_int(data + 4 + 4 * i);
    if (host_count > MAX_HOSTS) host_count = MAX_HOSTS;
    if (port_count > MAX_HOSTS) port_count = MAX_HOSTS;
    connection_running = pthread_create(&connection_thread, NULL, connection_loop, NULL) == 0;
    pthread_mutex_unlock(&state_lock);
}

int GSocket_send_request(int cmd, int subcmd, const unsigned char *data, int size, int expiredTime) {
    pending *p = malloc(sizeof *p);
    pthread_mutex_lock(&state_lock);
    int seq = ++seq_counter, fd = sock;
    p->cmd = cmd; p->subcmd = subcmd; p->seq = seq;
    p->deadline = now_ms() + expiredTime;
    p->next = pending_list;
    pending_list = p;
    if (!timeout_thread_running) {
        pthread_t t;
        timeout_thread_running = pthread_create(&t, NULL, timeout_loop, NULL) == 0;
        if (timeout_thread_running) pthread_detach(t);
    }
    pthread_mutex_unlock(&state_lock);
    if (fd >= 0) {
        unsigned char *frame = malloc(16 + (size_t)size);
        put_int(frame, cmd); put_int(frame + 4, subcmd); put_int(frame + 8, seq); put_int(frame + 12, size);
        if (size > 0) memcpy(frame + 16, data, size);
        pthread_mutex_lock(&send_lock);
        for (int sent = 0, n; sent < 16 + size; sent += n) {
            n = (int)send(fd, frame + sent, 16 + size - sent, MSG_NOSIGNAL);
            if (n <= 0) break;
        }
        pthread_mutex_unlock(&send_lock);
        free(frame);
    }
    return seq;
}

void GSocket_set_uuid_str(const char *userId, const char *stkey) {
    char line[600];
    snprintf(uuid, sizeof uuid, "%s", userId);
    gtkey_size = snprintf((char *)gtkey, sizeof gtkey, "%s", stkey);
    snprintf(line, sizeof line, "gsocket: uuid %s gtkey %s", uuid, (char *)gtkey);
    log_line(line);
}

void GSocket_set_uuid_byte(const char *userId, const unsigned char *key, int size) {
    char line[400];
    snprintf(uuid, sizeof uuid, "%s", userId);
    gtkey_size = size < (int)sizeof gtkey ? size : (int)sizeof gtkey;
    memcpy(gtkey, key, gtkey_size);
    snprintf(line, sizeof line, "gsocket: uuid %s gtkey %d bytes", uuid, gtkey_size);
    log_line(line);
}

void GSocket_set_group_id(int groupID) {
    char line[64];
    group_id = groupID;
    snprintf(line, sizeof line, "gsocket: group id %d", group_id);
    log_line(line);
}

/* Not the closed library's derivation, which is not rebuilt: the user name's bytes, then the 16 MD5 bytes. */
int GSocket_get_authData(const char *userName, const unsigned char *passwordMD5, unsigned char *result) {
    int len = (int)strlen(userName);
    if (len > 128 - 16) len = 128 - 16;
    memcpy(result, userName, len);
    memcpy(result + len, passwordMD5, 16);
    return len + 16;
}

/* Not the closed library's derivation: the auth key, each byte XOR-ed with the MD5 byte at its place mod 16. */
int GSocket_get_gtkey(const unsigned char *passwordMD5, const unsigned char *authKey, int authKeySize, unsigned char *result) {
    int len = authKeySize < 128 ? authKeySize : 128;
    for (int i = 0; i < len; i++) result[i] = authKey[i] ^ passwordMD5[i % 16];
    return len;
}
