/*
 * Stand-in for the native core mighty_native, the host service that phones pair with and connect
 * to. The real core is not part of this repository; this one exports what src/Native/NativeMethods.cs
 * calls, with the same contracts, and does the work a plain stand-in can do:
 *  - paired devices, the host name and the fingerprint are kept in "state.txt" in the data folder;
 *  - phones are stood in for by lines a person appends to "phone.txt" in the data folder, read on the
 *    next call: "pair KEY CODE NAME", "connect KEY", "view KEY", "leave KEY", "input KEY" (an input
 *    event from a connected phone, counted as refused since none is injected here), and
 *    "tailscale ACCOUNT" (a Tailscale sign-in finished in the browser as ACCOUNT);
 *  - releases are zip files named like "Mighty-1.2.0.zip" in the folder that MIGHTY_RELEASES names;
 *  - voice, remote access and Tailscale are services that can't be had: state machines that move
 *    through the states the UI shows.
 * Build: gcc -shared -fPIC -O2 -o libmighty_native.so mighty_native.c (Linux), or with MinGW-w64
 * gcc -shared -O2 -o mighty_native.dll mighty_native.c (Windows).
 */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <dirent.h>
#ifdef _WIN32
#include <windows.h>
#define API __declspec(dllexport) __stdcall
#else
#include <sys/stat.h>
#include <unistd.h>
#define API
#endif

#define PORT 52700
#define MAX_DEVICES 64
#define MAX_EVENTS 32
#define FIELD 256

typedef struct {
    char id[FIELD], name[FIELD];
    int screen, clipboard, files, connected, viewing;
    uint64_t last_seen, paired_at;
} Device;

typedef struct {
    char key[FIELD], name[FIELD];
} Request;

static int started, paused;
static char data_dir[1024], host_name[FIELD], fingerprint[64], code[8];
static Device devices[MAX_DEVICES];
static int device_count;
static Request requests[MAX_DEVICES];
static int request_count;
static char *events[MAX_EVENTS];
static int event_count;
static long phone_offset;
static uint64_t rejected;

/* Updates: "" until mighty_start_updates, then checking, failed, up_to_date, available,
 * downloading or ready. */
static char update_state[16], app_version[FIELD], update_version[FIELD], update_file[1024], update_error[FIELD];
static int auto_update;
static double update_started;
static int voice_enabled, remote_enabled;
static double voice_started, remote_started, tailscale_started;
static char tailscale_state[16] = "signed_out", tailscale_account[FIELD], tailnet[FIELD], tailscale_dns[FIELD * 2],
    tailscale_ipv4[16];

static double now_seconds(void)
{
#ifdef _WIN32
    return GetTickCount64() / 1e3;
#else
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
#endif
}

static FILE *open_file(const char *name, const char *mode)
{
    char path[1200];
    snprintf(path, sizeof path, "%s/%s", data_dir, name);
#ifdef _WIN32
    wchar_t wpath[1200], wmode[8];
    MultiByteToWideChar(CP_UTF8, 0, path, -1, wpath, 1200);
    MultiByteToWideChar(CP_UTF8, 0, mode, -1, wmode, 8);
    return _wfopen(wpath, wmode);
#else
    return fopen(path, mode);
#endif
}

/* Copies a length-delimited UTF-8 string; tabs and line breaks would break state.txt. */
static void copy_text(char *to, const uint8_t *from, int len)
{
    if (len >= FIELD) len = FIELD - 1;
    for (int i = 0; i < len; i++) to[i] = from[i] == '\t' || from[i] == '\n' || from[i] == '\r' ? ' ' : (char)from[i];
    to[len] = 0;
}

static void new_code(void)
{
    snprintf(code, sizeof code, "%06d", rand() % 1000000);
}

static Device *find_device(const char *id)
{
    for (int i = 0; i < device_count; i++)
        if (strcmp(devices[i].id, id) == 0) return &devices[i];
    return NULL;
}

/* Closes a phone's connection; the time it left is when it was last seen. */
static void drop(Device *d)
{
    d->connected = d->viewing = 0;
    d->last_seen = (uint64_t)time(NULL);
}

static void save_state(void)
{
    FILE *f = open_file("state.txt", "w");
    if (!f) return;
    fprintf(f, "host\t%s\nfingerprint\t%s\n", host_name, fingerprint);
    for (int i = 0; i < device_count; i++) {
        Device *d = &devices[i];
        fprintf(f, "device\t%s\t%s\t%d\t%d\t%d\t%llu\t%llu\n", d->id, d->name, d->screen, d->clipboard,
                d->files, (unsigned long long)d->last_seen, (unsigned long long)d->paired_at);
    }
    fclose(f);
}

static void load_state(void)
{
    char line[1024];
    FILE *f = open_file("state.txt", "r");
    if (!f) return;
    while (fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *tab = strchr(line, '\t');
        if (!tab) continue;
        *tab++ = 0;
        if (strcmp(line, "host") == 0) snprintf(host_name, FIELD, "%s", tab);
        else if (strcmp(line, "fingerprint") == 0) snprintf(fingerprint, sizeof fingerprint, "%s", tab);
        else if (strcmp(line, "device") == 0 && device_count < MAX_DEVICES) {
            Device *d = &devices[device_count];
            char *field[7];
            int n = 0;
            for (char *p = tab; n < 7 && p; n++) {
                field[n] = p;
                if ((p = strchr(p, '\t'))) *p++ = 0;
            }
            if (n < 7) continue;
            memset(d, 0, sizeof *d);
            snprintf(d->id, FIELD, "%s", field[0]);
            snprintf(d->name, FIELD, "%s", field[1]);
            d->screen = atoi(field[2]);
            d->clipboard = atoi(field[3]);
            d->files = atoi(field[4]);
            d->last_seen = strtoull(field[5], NULL, 10);
            d->paired_at = strtoull(field[6], NULL, 10);
            device_count++;
        }
    }
    fclose(f);
}

static void tailscale_signed_out(void)
{
    strcpy(tailscale_state, "signed_out");
    tailscale_account[0] = tailnet[0] = tailscale_dns[0] = tailscale_ipv4[0] = 0;
}

/* The tailnet is the account's domain; the address is one in Tailscale's 100.64.0.0/10, made from
 * the fingerprint's first bytes. */
static void tailscale_signed_in(const char *account)
{
    const char *at = strchr(account, '@');
    unsigned b[3] = {0, 0, 0};
    strcpy(tailscale_state, "running");
    snprintf(tailscale_account, FIELD, "%s", account);
    snprintf(tailnet, FIELD, "%s", at ? at + 1 : account);
    snprintf(tailscale_dns, sizeof tailscale_dns, "%s.%s", host_name, tailnet);
    sscanf(fingerprint, "%2x:%2x:%2x", &b[0], &b[1], &b[2]);
    snprintf(tailscale_ipv4, sizeof tailscale_ipv4, "100.%u.%u.%u", 64 + b[0] % 64, b[1], b[2]);
}

/* ---- JSON output into a growing buffer ---- */

typedef struct {
    char *text;
    size_t len, cap;
} Json;

static void put(Json *j, const char *format, ...)
{
    va_list args;
    va_start(args, format);
    int n = vsnprintf(NULL, 0, format, args);
    va_end(args);
    if (j->len + n + 1 > j->cap) {
        j->cap = (j->len + n + 1) * 2;
        j->text = realloc(j->text, j->cap);
    }
    va_start(args, format);
    vsnprintf(j->text + j->len, n + 1, format, args);
    va_end(args);
    j->len += n;
}

/* A JSON string, or null for an empty one when empty_is_null is set. */
static void put_string(Json *j, const char *s, int empty_is_null)
{
    if (empty_is_null && !*s) {
        put(j, "null");
        return;
    }
    put(j, "\"");
    for (const unsigned char *p = (const unsigned char *)s; *p; p++) {
        if (*p == '"' || *p == '\\') put(j, "\\%c", *p);
        else if (*p < 0x20) put(j, "\\u%04x", *p);
        else put(j, "%c", *p);
    }
    put(j, "\"");
}

/* Hands a JSON text over by the buffer contract NativeMethods relies on, and frees it. */
static int hand_over(Json *j, uint8_t *buffer, int cap, int *out_len)
{
    int len = (int)j->len;
    *out_len = len;
    if (len > cap) {
        free(j->text);
        return -1;
    }
    memcpy(buffer, j->text, len);
    free(j->text);
    return 0;
}

static void pairing_url(Json *j)
{
    char url[FIELD * 2];
    snprintf(url, sizeof url, "mighty://%s:%d/pair?code=%s&fp=%s", host_name, PORT, code, fingerprint);
    put_string(j, url, 0);
}

/* ---- The phone stand-in and the services that move with time ---- */

static void push_event(Json *j)
{
    if (event_count == MAX_EVENTS) {
        free(j->text);
        return;
    }
    events[event_count++] = j->text;
}

static void phone_line(char *line)
{
    char verb[16], key[FIELD], given[16];
    int used = 0;
    if (sscanf(line, "%15s %255s %n", verb, key, &used) < 2) return;
    Device *d = find_device(key);
    // The browser is not a phone: pause does not refuse a finished sign-in.
    if (strcmp(verb, "tailscale") == 0 && strcmp(tailscale_state, "needs_login") == 0) {
        tailscale_signed_in(key);
        return;
    }
    // While paused, phones are refused.
    if (paused) return;
    if (strcmp(verb, "pair") == 0) {
        int more = 0;
        if (sscanf(line + used, "%15s %n", given, &more) < 1 || strcmp(given, code) != 0) return;
        if (request_count == MAX_DEVICES) return;
        Request *r = &requests[request_count++];
        snprintf(r->key, FIELD, "%s", key);
        copy_text(r->name, (const uint8_t *)line + used + more, (int)strlen(line + used + more));
        Json j = {0};
        put(&j, "{\"t\":\"pairing_request\",\"device_key\":");
        put_string(&j, r->key, 0);
        put(&j, ",\"device_name\":");
        put_string(&j, r->name, 0);
        put(&j, "}");
        push_event(&j);
    } else if (d && strcmp(verb, "connect") == 0) {
        d->connected = 1;
        d->last_seen = (uint64_t)time(NULL);
        save_state();
    } else if (d && d->connected && strcmp(verb, "view") == 0) {
        d->viewing = 1;
    } else if (d && strcmp(verb, "leave") == 0) {
        drop(d);
        save_state();
    } else if (d && d->connected && strcmp(verb, "input") == 0) {
        rejected++;
    }
}

static void read_phone(void)
{
    char line[1024];
    FILE *f = open_file("phone.txt", "rb");
    if (!f) return;
    fseek(f, phone_offset, SEEK_SET);
    // Only whole lines are taken; a line still being written waits for the next call.
    while (fgets(line, sizeof line, f) && strchr(line, '\n')) {
        phone_offset = ftell(f);
        line[strcspn(line, "\r\n")] = 0;
        phone_line(line);
    }
    fclose(f);
}

/* "Mighty-1.2.0.zip" gives 1, 2, 0; returns 0 when the name holds no version. */
static int release_version(const char *name, int v[3])
{
    const char *p = strpbrk(name, "0123456789");
    size_t n = strlen(name);
    return p && n > 4 && strcmp(name + n - 4, ".zip") == 0 && sscanf(p, "%d.%d.%d", &v[0], &v[1], &v[2]) == 3;
}

static int newer(const int a[3], const int b[3])
{
    for (int i = 0; i < 3; i++)
        if (a[i] != b[i]) return a[i] > b[i];
    return 0;
}

static void check_releases(void)
{
    const char *folder = getenv("MIGHTY_RELEASES");
    DIR *dir = folder ? opendir(folder) : NULL;
    if (!dir) {
        strcpy(update_state, "failed");
        snprintf(update_error, FIELD, "%s", folder ? "No se puede leer la carpeta de versiones." : "No hay servidor de versiones.");
        return;
    }
    int best[3] = {0, 0, 0}, v[3];
    sscanf(app_version, "%d.%d.%d", &best[0], &best[1], &best[2]);
    strcpy(update_state, "up_to_date");
    for (struct dirent *e; (e = readdir(dir));) {
        if (!release_version(e->d_name, v) || !newer(v, best)) continue;
        memcpy(best, v, sizeof best);
        strcpy(update_state, "available");
        snprintf(update_version, FIELD, "%d.%d.%d", v[0], v[1], v[2]);
        snprintf(update_file, sizeof update_file, "%s/%s", folder, e->d_name);
    }
    closedir(dir);
}

/* Moves the time-driven states on: a check takes a second, a download three seconds, and a
 * Tailscale sign-in asks for a login after one. */
static void advance(double t)
{
    if (strcmp(update_state, "checking") == 0 && t - update_started >= 1) check_releases();
    if (strcmp(update_state, "downloading") == 0 && t - update_started >= 3) strcpy(update_state, "ready");
    if (strcmp(tailscale_state, "starting") == 0 && t - tailscale_started >= 1) strcpy(tailscale_state, "needs_login");
}

static int ready(void)
{
    if (started) read_phone();
    return started;
}

/* ---- Exports ---- */

API int mighty_start(const uint8_t *dir, int len)
{
    started = 0;
    for (int i = 0; i < event_count; i++) free(events[i]);
    device_count = request_count = event_count = paused = 0;
    voice_enabled = remote_enabled = auto_update = 0;
    rejected = 0;
    host_name[0] = fingerprint[0] = update_state[0] = 0;
    tailscale_signed_out();
    if (len >= (int)sizeof data_dir) return 1;
    memcpy(data_dir, dir, len);
    data_dir[len] = 0;
#ifdef _WIN32
    wchar_t wdir[1024];
    MultiByteToWideChar(CP_UTF8, 0, data_dir, -1, wdir, 1024);
    CreateDirectoryW(wdir, NULL);
#else
    mkdir(data_dir, 0700);
#endif
    srand((unsigned)time(NULL) ^ (unsigned)(uintptr_t)&len);
    load_state();
    if (!host_name[0]) {
#ifdef _WIN32
        DWORD size = FIELD;
        GetComputerNameA(host_name, &size);
#else
        gethostname(host_name, FIELD);
#endif
    }
    if (!fingerprint[0]) {
        for (int i = 0; i < 16; i++) sprintf(fingerprint + i * 3, "%02X:", rand() % 256);
        fingerprint[47] = 0;
    }
    save_state();
    // Lines written before this start are history; only new ones are read.
    FILE *f = open_file("phone.txt", "rb");
    phone_offset = 0;
    if (f) {
        fseek(f, 0, SEEK_END);
        phone_offset = ftell(f);
        fclose(f);
    }
    new_code();
    started = 1;
    return 0;
}

API void mighty_stop(void)
{
    if (started) save_state();
    started = 0;
}

API int mighty_pairing_json(uint8_t *buffer, int cap, int *out_len)
{
    *out_len = 0;
    if (!ready()) return 1;
    Json j = {0};
    put(&j, "{\"code\":\"%s\",\"url\":", code);
    pairing_url(&j);
    put(&j, "}");
    return hand_over(&j, buffer, cap, out_len);
}

API int mighty_status_json(uint8_t *buffer, int cap, int *out_len)
{
    *out_len = 0;
    if (!ready()) return 1;
    double t = now_seconds();
    advance(t);
    Json j = {0};
    put(&j, "{\"version\":1,\"host_name\":");
    put_string(&j, host_name, 0);
    put(&j, ",\"port\":%d,\"fingerprint\":\"%s\",\"paused\":%s,\"connected\":[", PORT, fingerprint,
        paused ? "true" : "false");
    for (int i = 0, n = 0; i < device_count; i++) {
        if (!devices[i].connected) continue;
        put(&j, n++ ? ",{\"id\":" : "{\"id\":");
        put_string(&j, devices[i].id, 0);
        put(&j, ",\"name\":");
        put_string(&j, devices[i].name, 0);
        put(&j, ",\"viewing\":%s}", devices[i].viewing ? "true" : "false");
    }
    put(&j, "],\"devices\":[");
    for (int i = 0; i < device_count; i++) {
        Device *d = &devices[i];
        put(&j, i ? ",{\"id\":" : "{\"id\":");
        put_string(&j, d->id, 0);
        put(&j, ",\"name\":");
        put_string(&j, d->name, 0);
        put(&j, ",\"allow_screen\":%s,\"allow_clipboard\":%s,\"allow_files\":%s,\"last_seen\":%llu,"
                "\"paired_at\":%llu,\"account_devices\":0}",
            d->screen ? "true" : "false", d->clipboard ? "true" : "false", d->files ? "true" : "false",
            (unsigned long long)d->last_seen, (unsigned long long)d->paired_at);
    }
    put(&j, "],\"pairing\":{\"code\":\"%s\",\"url\":", code);
    pairing_url(&j);
    double voice = voice_enabled ? (t - voice_started) / 5 : 0;
    put(&j, "},\"voice\":{\"enabled\":%s,\"state\":\"%s\",\"progress\":%.2f,\"summary\":",
        voice_enabled ? "true" : "false", !voice_enabled ? "off" : voice < 1 ? "downloading" : "ready",
        voice < 1 ? voice : 1.0);
    put_string(&j, !voice_enabled ? "La voz está desactivada." : voice < 1 ? "Descargando el modelo de voz…"
        : "La voz y los resúmenes funcionan en este equipo.", 0);
    put(&j, "}");
    if (update_state[0]) {
        int downloading = strcmp(update_state, "downloading") == 0, is_ready = strcmp(update_state, "ready") == 0;
        int has_version = downloading || is_ready || strcmp(update_state, "available") == 0;
        put(&j, ",\"update\":{\"state\":\"%s\",\"version\":", update_state);
        put_string(&j, has_version ? update_version : "", 1);
        put(&j, ",\"progress\":%.2f,\"file\":", is_ready ? 1.0 : downloading ? (t - update_started) / 3 : 0.0);
        put_string(&j, is_ready ? update_file : "", 1);
        put(&j, ",\"error\":");
        put_string(&j, strcmp(update_state, "failed") == 0 ? update_error : "", 1);
        put(&j, ",\"auto\":%s,\"install_now\":%s}", auto_update ? "true" : "false",
            auto_update && is_ready ? "true" : "false");
    }
    // No service answers here, so remote access that is on ends up offline.
    put(&j, ",\"remote\":{\"enabled\":%s,\"state\":\"%s\",\"port_mapping\":null}", remote_enabled ? "true" : "false",
        !remote_enabled ? "off" : t - remote_started < 2 ? "connecting" : "offline");
    char auth_url[FIELD];
    snprintf(auth_url, FIELD, "https://localhost:%d/tailscale/login", PORT);
    put(&j, ",\"tailscale\":{\"available\":true,\"state\":\"%s\",\"auth_url\":", tailscale_state);
    put_string(&j, strcmp(tailscale_state, "needs_login") == 0 ? auth_url : "", 1);
    put(&j, ",\"tailnet\":");
    put_string(&j, tailnet, 1);
    put(&j, ",\"account\":");
    put_string(&j, tailscale_account, 1);
    put(&j, ",\"ipv4\":");
    put_string(&j, tailscale_ipv4, 1);
    put(&j, ",\"dns_name\":");
    put_string(&j, tailscale_dns, 1);
    put(&j, ",\"error\":null}}");
    return hand_over(&j, buffer, cap, out_len);
}

API int mighty_next_event_json(uint8_t *buffer, int cap, int *out_len)
{
    *out_len = 0;
    if (!ready() || event_count == 0) return 1;
    int len = (int)strlen(events[0]);
    *out_len = len;
    if (len > cap) return -1;
    memcpy(buffer, events[0], len);
    free(events[0]);
    memmove(events, events + 1, --event_count * sizeof *events);
    return 0;
}

API int mighty_answer_pairing(const uint8_t *key, int key_len, int allow_screen, int allow_clipboard, int accept)
{
    char id[FIELD];
    if (!ready()) return 1;
    copy_text(id, key, key_len);
    for (int i = 0; i < request_count; i++) {
        if (strcmp(requests[i].key, id) != 0) continue;
        Request r = requests[i];
        requests[i] = requests[--request_count];
        if (!accept) return 0;
        Device *d = find_device(id);
        if (!d) {
            if (device_count == MAX_DEVICES) return 1;
            d = &devices[device_count++];
            memset(d, 0, sizeof *d);
        }
        snprintf(d->id, FIELD, "%s", r.key);
        snprintf(d->name, FIELD, "%s", r.name);
        d->screen = allow_screen;
        d->clipboard = allow_clipboard;
        d->connected = 1;
        d->paired_at = d->last_seen = (uint64_t)time(NULL);
        // A code pairs one phone.
        new_code();
        save_state();
        return 0;
    }
    return 1;
}

API void mighty_set_paused(int value)
{
    if (!ready()) return;
    paused = value;
    for (int i = 0; paused && i < device_count; i++)
        if (devices[i].connected) drop(&devices[i]);
    save_state();
}

API void mighty_set_host_name(const uint8_t *name, int len)
{
    if (!ready()) return;
    copy_text(host_name, name, len);
    save_state();
}

static Device *device_for(const uint8_t *key, int len)
{
    char id[FIELD];
    if (!ready()) return NULL;
    copy_text(id, key, len);
    return find_device(id);
}

API void mighty_set_permissions(const uint8_t *key, int len, int allow_screen, int allow_clipboard)
{
    Device *d = device_for(key, len);
    if (!d) return;
    d->screen = allow_screen;
    d->clipboard = allow_clipboard;
    save_state();
}

API void mighty_set_files_permission(const uint8_t *key, int len, int allow)
{
    Device *d = device_for(key, len);
    if (!d) return;
    d->files = allow;
    save_state();
}

API void mighty_revoke(const uint8_t *key, int len)
{
    Device *d = device_for(key, len);
    if (!d) return;
    *d = devices[--device_count];
    save_state();
}

/* A length of 0 closes every phone's connection. */
API void mighty_disconnect(const uint8_t *key, int len)
{
    Device *only = device_for(key, len);
    if (!started || (len && !only)) return;
    for (int i = 0; i < device_count; i++)
        if (devices[i].connected && (!only || only == &devices[i])) drop(&devices[i]);
    save_state();
}

/* Input events a phone sent that the system refused (here every one, as none is injected). */
API uint64_t mighty_rejected_events(void)
{
    return ready() ? rejected : 0;
}

API void mighty_set_voice_enabled(int enabled)
{
    if (!ready() || voice_enabled == !!enabled) return;
    voice_enabled = !!enabled;
    voice_started = now_seconds();
}

API void mighty_start_updates(const uint8_t *version, int len)
{
    if (!ready()) return;
    copy_text(app_version, version, len);
    strcpy(update_state, "checking");
    update_started = now_seconds();
}

API void mighty_check_for_updates(void)
{
    if (!ready() || !update_state[0]) return;
    strcpy(update_state, "checking");
    update_started = now_seconds();
}

API void mighty_download_update(void)
{
    if (!ready() || strcmp(update_state, "available") != 0) return;
    strcpy(update_state, "downloading");
    update_started = now_seconds();
}

API void mighty_set_auto_update(int enabled)
{
    if (ready()) auto_update = enabled;
}

API void mighty_set_allow_remote(int enabled)
{
    if (!ready() || remote_enabled == !!enabled) return;
    remote_enabled = !!enabled;
    remote_started = now_seconds();
}

API void mighty_tailscale_sign_in(void)
{
    if (!ready()) return;
    strcpy(tailscale_state, "starting");
    tailscale_started = now_seconds();
}

API void mighty_tailscale_sign_out(void)
{
    if (ready()) tailscale_signed_out();
}
