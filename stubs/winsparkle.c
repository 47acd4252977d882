/*
 * A plain stand-in for the WinSparkle update library (Windows only) with the functions that
 * Updater.cs imports. A check reads the appcast https://host/path from $WINSPARKLE_DOWNLOADS/path,
 * lines on stdout stand for the library's windows, and the user is taken to choose install. It
 * verifies no signature, downloads nothing, shows no window and makes no automatic checks.
 */
#include <iconv.h>
#include <pthread.h>
#include <stdatomic.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *url, *app, *version;
static int (*can_shutdown)(void);
static void (*shutdown_request)(void);
static int (*run_installer)(const uint16_t *path);
static int ready, started;
static pthread_t worker;
static atomic_int busy;

static void keep(char **setting, char *value)
{
    free(*setting);
    *setting = value;
}

// The output is at most twice the input, and calloc leaves the terminator.
static char *recode(const char *to, const char *from, const char *text, size_t size)
{
    size_t room = size * 2 + 4;
    char *out = calloc(room, 1), *end = out;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, (char **)&text, &size, &end, &room);
    iconv_close(cd);
    return out;
}

static char *utf8(const uint16_t *text)
{
    size_t n = 0;
    while (text[n])
        n++;
    return recode("UTF-8", "UTF-16LE", (const char *)text, n * 2);
}

static char *local(const char *address)
{
    const char *root = getenv("WINSPARKLE_DOWNLOADS"), *path = strstr(address, "://");
    char *out;
    path = path ? strchr(path + 3, '/') : NULL;
    if (!root)
        root = "";
    if (!path)
        path = "";
    out = calloc(strlen(root) + strlen(path) + 1, 1);
    sprintf(out, "%s%s", root, path);
    return out;
}

// Part by part as numbers, so 1.10.0 is newer than 1.9.2.
static int compare(const char *a, const char *b)
{
    while (*a || *b)
    {
        char *x, *y;
        long p = strtol(a, &x, 10), q = strtol(b, &y, 10);
        if (p != q)
            return p < q ? -1 : 1;
        a = *x ? x + 1 : x;
        b = *y ? y + 1 : y;
    }
    return 0;
}

// Cuts the value at its closing quote; both values are found before either is cut.
static char *cut(char *value)
{
    char *end = value ? strchr(value, '"') : NULL;
    if (!end)
        return NULL;
    *end = 0;
    return value;
}

static void *check(void *ui)
{
    char *feed = local(url), *text = NULL, *best = NULL, *found = NULL, *tag, *end;
    FILE *f = fopen(feed, "rb");
    if (f && !fseek(f, 0, SEEK_END))
    {
        long size = ftell(f);
        rewind(f);
        text = calloc(size + 1, 1);
        fread(text, 1, size, f);
    }
    if (f)
        fclose(f);
    for (tag = text; tag && (tag = strstr(tag, "<enclosure")) && (end = strchr(tag, '>')); tag = end + 1)
    {
        char *link, *number;
        *end = 0;
        link = strstr(tag, "url=\"");
        number = strstr(tag, "sparkle:version=\"");
        if (link && number && cut(link += 5) && cut(number += 17) && (!best || compare(number, best) > 0))
        {
            best = number;
            found = link;
        }
    }
    if (!text)
    {
        if (ui)
            printf("Update error: can't read the appcast %s.\n", feed);
    }
    else if (!best || compare(best, version) <= 0)
    {
        if (ui)
            printf("%s %s is up to date.\n", app, version);
    }
    else
    {
        printf("%s %s is available.\n", app, best);
        fflush(stdout);
        if (!can_shutdown())
            printf("%s can't close now, so the update waits.\n", app);
        else
        {
            char *path = local(found), *wide = recode("UTF-16LE", "UTF-8", path, strlen(path));
            int answer = run_installer((const uint16_t *)wide);
            free(path);
            free(wide);
            if (answer == 1)
                shutdown_request();
            else
                printf(answer ? "The installer failed to start.\n" : "This stand-in runs no installer itself.\n");
        }
    }
    fflush(stdout);
    free(feed);
    free(text);
    atomic_store(&busy, 0);
    return NULL;
}

// One check runs at a time, on a thread of its own, so the call returns at once.
static void start(int ui)
{
    if (!ready || atomic_load(&busy))
        return;
    if (started)
        pthread_join(worker, NULL);
    atomic_store(&busy, 1);
    started = !pthread_create(&worker, NULL, check, ui ? "ui" : NULL);
}

int win_sparkle_set_eddsa_public_key(const char *text)
{
    // The Base64 of 32 bytes is 43 characters and one '='.
    return strlen(text) == 44 && text[43] == '=' &&
        strspn(text, "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/") == 43;
}

void win_sparkle_set_appcast_url(const char *address)
{
    keep(&url, strdup(address));
}

void win_sparkle_set_app_details(const uint16_t *company, const uint16_t *name, const uint16_t *number)
{
    keep(&app, utf8(name));
    keep(&version, utf8(number));
}

void win_sparkle_set_lang(const char *language)
{
}

void win_sparkle_set_can_shutdown_callback(int (*callback)(void))
{
    can_shutdown = callback;
}

void win_sparkle_set_shutdown_request_callback(void (*callback)(void))
{
    shutdown_request = callback;
}

void win_sparkle_set_user_run_installer_callback(int (*callback)(const uint16_t *path))
{
    run_installer = callback;
}

void win_sparkle_set_automatic_check_for_updates(int state)
{
}

void win_sparkle_init(void)
{
    ready = 1;
}

void win_sparkle_check_update_with_ui(void)
{
    start(1);
}

void win_sparkle_check_update_without_ui(void)
{
    start(0);
}

// Waits for a running check, then forgets the settings, so that init can run again.
void win_sparkle_cleanup(void)
{
    if (started)
        pthread_join(worker, NULL);
    started = ready = 0;
    keep(&url, NULL);
    keep(&app, NULL);
    keep(&version, NULL);
    can_shutdown = NULL;
    shutdown_request = NULL;
    run_installer = NULL;
}
