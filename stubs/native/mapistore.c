/* Stand-in store of the native MAPI stand-ins; see mapistore.h. */
#include "mapistore.h"
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

static void root(char *out, size_t n)
{
    const char *dir = getenv("TELVOVIO_MAPI_DIR");
    snprintf(out, n, "%s", dir && *dir ? dir : "/tmp/telvovio-mapi");
}

static void profile_path(const char *profile, const char *sub, char *out, size_t n)
{
    char r[STORE_PATH];
    root(r, sizeof r);
    snprintf(out, n, "%s/%s%s%s", r, profile, sub ? "/" : "", sub ? sub : "");
}

void store_inbox(const char *profile, char *out, size_t n)
{
    profile_path(profile, "inbox", out, n);
}

static int read_text(const char *path, char *out, size_t n)
{
    FILE *f = fopen(path, "rb");
    size_t len;
    if (!f) return -1;
    len = fread(out, 1, n - 1, f);
    fclose(f);
    out[len] = 0;
    while (len > 0 && (out[len - 1] == '\n' || out[len - 1] == '\r')) out[--len] = 0;
    return 0;
}

int store_check_logon(const char *profile, const char *password)
{
    char dir[STORE_PATH], file[STORE_PATH], expected[STORE_TEXT] = "";
    struct stat st;
    if (!profile || !*profile || strchr(profile, '/')) return -1;
    profile_path(profile, NULL, dir, sizeof dir);
    if (stat(dir, &st) != 0 || !S_ISDIR(st.st_mode)) return -1;
    profile_path(profile, "password", file, sizeof file);
    read_text(file, expected, sizeof expected);
    return strcmp(expected, password ? password : "") == 0 ? 0 : -2;
}

void store_profile_address(const char *profile, char *out, size_t n)
{
    char file[STORE_PATH];
    profile_path(profile, "address", file, sizeof file);
    if (read_text(file, out, n) != 0)
        snprintf(out, n, "%s", profile);
}

int store_copy_file(const char *from, const char *to)
{
    char buf[65536];
    size_t len;
    FILE *in = fopen(from, "rb"), *out;
    if (!in) return -1;
    out = fopen(to, "wb");
    if (!out) { fclose(in); return -1; }
    while ((len = fread(buf, 1, sizeof buf, in)) > 0) fwrite(buf, 1, len, out);
    fclose(in);
    fclose(out);
    return 0;
}

static void clean(char *text)
{
    for (; *text; text++) if (*text == '\n' || *text == '\r') *text = ' ';
}

static int write_message(const char *dir, store_message *m)
{
    char path[STORE_PATH];
    FILE *f;
    int i;
    mkdir(dir, 0777);
    for (i = 0; i < m->nfiles; i++) {
        snprintf(path, sizeof path, "%s/%s.att%d", dir, m->id, i);
        if (store_copy_file(m->files[i].path, path) != 0) return -1;
    }
    snprintf(path, sizeof path, "%s/%s.msg", dir, m->id);
    f = fopen(path, "wb");
    if (!f) return -1;
    fprintf(f, "subject=%s\nfrom_name=%s\nfrom_addr=%s\ndate=%s\nclass=%s\n", m->subject, m->from_name, m->from_addr, m->date, m->msgclass);
    for (i = 0; i < m->nrecips; i++) fprintf(f, "recip=%d|%s|%s\n", m->recips[i].cls, m->recips[i].name, m->recips[i].address);
    for (i = 0; i < m->nfiles; i++) fprintf(f, "file=%s\n", m->files[i].name);
    fprintf(f, "body=\n%s", m->body ? m->body : "");
    fclose(f);
    return 0;
}

static const char *bare(const char *address)
{
    return strncasecmp(address, "SMTP:", 5) == 0 ? address + 5 : address;
}

int store_deliver(const char *sender_profile, store_message *m, int keep_sent)
{
    char r[STORE_PATH], dir[STORE_PATH], address[STORE_TEXT];
    struct timeval tv;
    struct tm tm;
    static int counter;
    DIR *d;
    struct dirent *e;
    int i;

    gettimeofday(&tv, NULL);
    localtime_r(&tv.tv_sec, &tm);
    snprintf(m->id, sizeof m->id, "%010ld%06ld-%05d-%04d", (long)tv.tv_sec, (long)tv.tv_usec, (int)getpid() % 100000, ++counter % 10000);
    strftime(m->date, sizeof m->date, "%Y/%m/%d %H:%M", &tm);
    clean(m->subject);
    clean(m->from_name);
    clean(m->from_addr);
    for (i = 0; i < m->nrecips; i++) { clean(m->recips[i].name); clean(m->recips[i].address); }
    for (i = 0; i < m->nfiles; i++) if (access(m->files[i].path, R_OK) != 0) return -1;
    if (keep_sent) {
        profile_path(sender_profile, "sent", dir, sizeof dir);
        if (write_message(dir, m) != 0) return -1;
    }
    root(r, sizeof r);
    d = opendir(r);
    if (!d) return 0;
    while ((e = readdir(d)) != NULL) {
        int deliver = 0;
        if (e->d_name[0] == '.') continue;
        store_profile_address(e->d_name, address, sizeof address);
        for (i = 0; i < m->nrecips; i++)
            if (strcasecmp(bare(m->recips[i].address), address) == 0 || strcasecmp(bare(m->recips[i].address), e->d_name) == 0) deliver = 1;
        if (deliver) {
            profile_path(e->d_name, "inbox", dir, sizeof dir);
            write_message(dir, m);
        }
    }
    closedir(d);
    return 0;
}

static int compare_ids(const void *a, const void *b)
{
    return strcmp((const char *)a, (const char *)b);
}

int store_list(const char *profile, store_id *ids, int max, int unread_only)
{
    char dir[STORE_PATH], marker[STORE_PATH];
    DIR *d;
    struct dirent *e;
    int n = 0;
    profile_path(profile, "inbox", dir, sizeof dir);
    d = opendir(dir);
    if (!d) return 0;
    while ((e = readdir(d)) != NULL && n < max) {
        size_t len = strlen(e->d_name);
        if (len < 5 || len >= sizeof(store_id) || strcmp(e->d_name + len - 4, ".msg") != 0) continue;
        snprintf(ids[n], sizeof(store_id), "%.*s", (int)(len - 4), e->d_name);
        snprintf(marker, sizeof marker, "%s/%s.read", dir, ids[n]);
        if (unread_only && access(marker, F_OK) == 0) continue;
        n++;
    }
    closedir(d);
    qsort(ids, n, sizeof(store_id), compare_ids);
    return n;
}

int store_load(const char *profile, const char *id, store_message *m)
{
    char dir[STORE_PATH], path[STORE_PATH], line[2 * STORE_TEXT];
    FILE *f;
    long start, end;
    memset(m, 0, sizeof *m);
    if (!id || !*id || strchr(id, '/')) return -1;
    profile_path(profile, "inbox", dir, sizeof dir);
    snprintf(path, sizeof path, "%s/%s.msg", dir, id);
    f = fopen(path, "rb");
    if (!f) return -1;
    snprintf(m->id, sizeof m->id, "%s", id);
    while (fgets(line, sizeof line, f)) {
        char *value = strchr(line, '=');
        if (!value) continue;
        *value++ = 0;
        if (strcmp(line, "body") == 0) break;
        value[strcspn(value, "\n")] = 0;
        if (strcmp(line, "subject") == 0) snprintf(m->subject, sizeof m->subject, "%s", value);
        else if (strcmp(line, "from_name") == 0) snprintf(m->from_name, sizeof m->from_name, "%s", value);
        else if (strcmp(line, "from_addr") == 0) snprintf(m->from_addr, sizeof m->from_addr, "%s", value);
        else if (strcmp(line, "date") == 0) snprintf(m->date, sizeof m->date, "%s", value);
        else if (strcmp(line, "class") == 0) snprintf(m->msgclass, sizeof m->msgclass, "%s", value);
        else if (strcmp(line, "recip") == 0 && m->nrecips < STORE_MAX_RECIPS) {
            store_recip *r = &m->recips[m->nrecips++];
            char *name = strchr(value, '|'), *address = name ? strchr(name + 1, '|') : NULL;
            r->cls = atoi(value);
            if (name && address) {
                *address++ = 0;
                snprintf(r->name, sizeof r->name, "%s", name + 1);
                snprintf(r->address, sizeof r->address, "%s", address);
            }
        } else if (strcmp(line, "file") == 0 && m->nfiles < STORE_MAX_FILES) {
            snprintf(m->files[m->nfiles].name, sizeof m->files[0].name, "%s", value);
            snprintf(m->files[m->nfiles].path, sizeof m->files[0].path, "%s/%s.att%d", dir, id, m->nfiles);
            m->nfiles++;
        }
    }
    start = ftell(f);
    fseek(f, 0, SEEK_END);
    end = ftell(f);
    fseek(f, start, SEEK_SET);
    m->body = calloc(1, end - start + 1);
    if (m->body && end > start && fread(m->body, 1, end - start, f) != (size_t)(end - start)) m->body[0] = 0;
    fclose(f);
    snprintf(path, sizeof path, "%s/%s.read", dir, id);
    m->read = access(path, F_OK) == 0;
    return 0;
}

void store_mark_read(const char *profile, const char *id)
{
    char path[STORE_PATH];
    FILE *f;
    profile_path(profile, "inbox", path, sizeof path);
    snprintf(path + strlen(path), sizeof path - strlen(path), "/%s.read", id);
    f = fopen(path, "wb");
    if (f) fclose(f);
}

int store_delete(const char *profile, const char *id)
{
    char dir[STORE_PATH], path[STORE_PATH];
    store_message *m = calloc(1, sizeof *m);
    int i, result = -1;
    if (m && store_load(profile, id, m) == 0) {
        profile_path(profile, "inbox", dir, sizeof dir);
        for (i = 0; i < m->nfiles; i++) unlink(m->files[i].path);
        snprintf(path, sizeof path, "%s/%s.read", dir, id);
        unlink(path);
        snprintf(path, sizeof path, "%s/%s.msg", dir, id);
        result = unlink(path);
        store_free(m);
    }
    free(m);
    return result;
}

void store_free(store_message *m)
{
    free(m->body);
    m->body = NULL;
}
