/* Stand-in of g32gms02.dll, the native bridge to Extended MAPI, which cannot be had here. It keeps
   the messages in the store of mapistore.c (shared with the Simple MAPI stand-in): a profile is a
   mailbox. Every function returns 0 for success, 1 for "no message" and another number for an
   error whose text gms_mex_GetErrorString gives. */
#include "mapistore.h"
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define GMS_OK 0
#define GMS_NO_MESSAGE 1
#define GMS_FAILURE 2
#define GMS_LOGON_FAILURE 3
#define GMS_INVALID_HANDLE 4

#define MAX_SESSIONS 64
#define MAX_ITEMS 256
#define ITEM_BASE 1000

typedef struct {
    int used;
    char profile[STORE_TEXT];
    store_message *sending;
    store_id *inbox;
    int count;
    int walk;
} session;

typedef struct {
    int used;
    char profile[STORE_TEXT];
    store_message message;
    char to_addr[4096], to_name[4096], cc_addr[4096], cc_name[4096];
} item;

static session sessions[MAX_SESSIONS];
static item *items[MAX_ITEMS];
static char last_error[1024] = "";

static int fail(int code, const char *text)
{
    snprintf(last_error, sizeof last_error, "%s", text);
    return code;
}

static session *get_session(int handle)
{
    return handle >= 1 && handle <= MAX_SESSIONS && sessions[handle - 1].used ? &sessions[handle - 1] : NULL;
}

static item *get_item(int handle)
{
    int i = handle - ITEM_BASE;
    return i >= 0 && i < MAX_ITEMS && items[i] ? items[i] : NULL;
}

int gms_mex_GetErrorString(int handle, char *out, int maxlen)
{
    if (out && maxlen > 0) snprintf(out, maxlen, "%s", last_error);
    return GMS_OK;
}

int gms_mex_Connect(int *outhandle, const char *param, const char *profile, const char *host, const char *user,
                    const char *password, uint32_t usedialog, void *window)
{
    int i, result = store_check_logon(profile, password);
    if (result == -1) return fail(GMS_LOGON_FAILURE, "The profile does not exist");
    if (result == -2) return fail(GMS_LOGON_FAILURE, "The password of the profile is wrong");
    for (i = 0; i < MAX_SESSIONS; i++) {
        if (!sessions[i].used) {
            memset(&sessions[i], 0, sizeof sessions[i]);
            sessions[i].used = 1;
            snprintf(sessions[i].profile, STORE_TEXT, "%s", profile);
            *outhandle = i + 1;
            return GMS_OK;
        }
    }
    return fail(GMS_FAILURE, "Too many sessions");
}

int gms_mex_Disconnect(int handle)
{
    session *s = get_session(handle);
    if (!s) return fail(GMS_INVALID_HANDLE, "Invalid session");
    free(s->sending);
    free(s->inbox);
    s->used = 0;
    return GMS_OK;
}

/* No dialog here: the address book answers with the profile's own address. */
int gms_mex_ShowAddressBook2(int handle, const char *caption, char *email, char *etype, char *esmtp, int buflens)
{
    session *s = get_session(handle);
    char address[STORE_TEXT];
    if (!s) return fail(GMS_INVALID_HANDLE, "Invalid session");
    store_profile_address(s->profile, address, sizeof address);
    snprintf(email, buflens, "%s", address);
    snprintf(etype, buflens, "SMTP");
    snprintf(esmtp, buflens, "%s", address);
    return GMS_OK;
}

/* Adds the ';'-separated addresses with the names in the same order. */
static void add_recipients(store_message *m, int cls, const char *addresses, const char *names)
{
    char a[4096], n[4096], *sa = NULL, *sn = NULL, *address, *name;
    snprintf(a, sizeof a, "%s", addresses ? addresses : "");
    snprintf(n, sizeof n, "%s", names ? names : "");
    address = strtok_r(a, ";", &sa);
    name = strtok_r(n, ";", &sn);
    while (address && m->nrecips < STORE_MAX_RECIPS) {
        store_recip *r = &m->recips[m->nrecips++];
        r->cls = cls;
        snprintf(r->address, sizeof r->address, "%s", address);
        snprintf(r->name, sizeof r->name, "%s", name ? name : "");
        address = strtok_r(NULL, ";", &sa);
        name = name ? strtok_r(NULL, ";", &sn) : NULL;
    }
}

static uint32_t send_settings[MAX_SESSIONS];

int gms_mex_SendInit(int handle, uint32_t settings, const char *from_adr, const char *from_name, const char *to_addr,
                     const char *to_name, const char *cc_addr, const char *cc_name, const char *bcc_addr,
                     const char *bcc_name, const char *subject, const char *body, const char *msgclass)
{
    session *s = get_session(handle);
    store_message *m;
    if (!s) return fail(GMS_INVALID_HANDLE, "Invalid session");
    free(s->sending);
    s->sending = m = calloc(1, sizeof *m);
    if (!m) return fail(GMS_FAILURE, "Out of memory");
    send_settings[handle - 1] = settings;
    snprintf(m->from_addr, sizeof m->from_addr, "%s", from_adr ? from_adr : "");
    snprintf(m->from_name, sizeof m->from_name, "%s", from_name ? from_name : "");
    snprintf(m->subject, sizeof m->subject, "%s", subject ? subject : "");
    snprintf(m->msgclass, sizeof m->msgclass, "%s", msgclass && *msgclass ? msgclass : "IPM.Note");
    m->body = strdup(body ? body : "");
    add_recipients(m, 1, to_addr, to_name);
    add_recipients(m, 2, cc_addr, cc_name);
    add_recipients(m, 3, bcc_addr, bcc_name);
    return GMS_OK;
}

int gms_mex_AttachFile(int handle, const char *file)
{
    session *s = get_session(handle);
    store_message *m;
    const char *slash;
    if (!s || !s->sending) return fail(GMS_INVALID_HANDLE, "No message is being sent");
    m = s->sending;
    if (m->nfiles >= STORE_MAX_FILES) return fail(GMS_FAILURE, "Too many attachments");
    slash = strrchr(file, '/');
    snprintf(m->files[m->nfiles].path, sizeof m->files[0].path, "%s", file);
    snprintf(m->files[m->nfiles].name, sizeof m->files[0].name, "%s", slash ? slash + 1 : file);
    m->nfiles++;
    return GMS_OK;
}

/* Settings 1 keeps a copy in the sent items. */
int gms_mex_Send(int handle)
{
    session *s = get_session(handle);
    int result;
    if (!s || !s->sending) return fail(GMS_INVALID_HANDLE, "No message is being sent");
    result = store_deliver(s->profile, s->sending, (send_settings[handle - 1] & 1) != 0);
    free(s->sending->body);
    free(s->sending);
    s->sending = NULL;
    return result == 0 ? GMS_OK : fail(GMS_FAILURE, "An attachment file cannot be read");
}

int gms_mex_PrepareReceive(int handle, uint32_t settings)
{
    session *s = get_session(handle);
    if (!s) return fail(GMS_INVALID_HANDLE, "Invalid session");
    free(s->inbox);
    s->inbox = malloc(sizeof(store_id) * STORE_MAX_IDS);
    if (!s->inbox) return fail(GMS_FAILURE, "Out of memory");
    s->count = store_list(s->profile, s->inbox, STORE_MAX_IDS, 0);
    s->walk = 0;
    return GMS_OK;
}

int gms_mex_DoneReceive(int handle)
{
    session *s = get_session(handle);
    if (!s) return fail(GMS_INVALID_HANDLE, "Invalid session");
    free(s->inbox);
    s->inbox = NULL;
    s->count = 0;
    return GMS_OK;
}

int gms_mex_Receive_GetInboxCount(int handle, int *count)
{
    session *s = get_session(handle);
    if (!s || !s->inbox) return fail(GMS_INVALID_HANDLE, "Receiving is not prepared");
    *count = s->count;
    return GMS_OK;
}

static void join(store_message *m, int cls, int names, char *out, size_t n)
{
    int i;
    out[0] = 0;
    for (i = 0; i < m->nrecips; i++) {
        if (m->recips[i].cls != cls) continue;
        if (out[0]) strncat(out, ",", n - strlen(out) - 1);
        strncat(out, names ? m->recips[i].name : m->recips[i].address, n - strlen(out) - 1);
    }
}

static int open_item(session *s, int index, int *itemhandle)
{
    int i;
    item *it;
    if (index < 0 || index >= s->count) return GMS_NO_MESSAGE;
    for (i = 0; i < MAX_ITEMS && items[i]; i++);
    if (i == MAX_ITEMS) return fail(GMS_FAILURE, "Too many open items");
    it = calloc(1, sizeof *it);
    if (!it) return fail(GMS_FAILURE, "Out of memory");
    if (store_load(s->profile, s->inbox[index], &it->message) != 0) {
        free(it);
        return fail(GMS_FAILURE, "The message is no longer in the inbox");
    }
    snprintf(it->profile, sizeof it->profile, "%s", s->profile);
    join(&it->message, 1, 0, it->to_addr, sizeof it->to_addr);
    join(&it->message, 1, 1, it->to_name, sizeof it->to_name);
    join(&it->message, 2, 0, it->cc_addr, sizeof it->cc_addr);
    join(&it->message, 2, 1, it->cc_name, sizeof it->cc_name);
    items[i] = it;
    *itemhandle = ITEM_BASE + i;
    return GMS_OK;
}

int gms_mex_Receive_IndexMessage(int handle, int index, int *itemhandle)
{
    session *s = get_session(handle);
    if (!s || !s->inbox) return fail(GMS_INVALID_HANDLE, "Receiving is not prepared");
    return open_item(s, index, itemhandle);
}

/* The walk passes over the messages deleted since receiving was prepared. */
static int walk(session *s, int *itemhandle)
{
    int result;
    while ((result = open_item(s, s->walk, itemhandle)) == GMS_FAILURE && s->walk < s->count)
        s->walk++;
    return result;
}

int gms_mex_Receive_FirstMessage(int handle, int *itemhandle)
{
    session *s = get_session(handle);
    if (!s || !s->inbox) return fail(GMS_INVALID_HANDLE, "Receiving is not prepared");
    s->walk = 0;
    return walk(s, itemhandle);
}

int gms_mex_Receive_NextMessage(int handle, int *itemhandle)
{
    session *s = get_session(handle);
    if (!s || !s->inbox) return fail(GMS_INVALID_HANDLE, "Receiving is not prepared");
    s->walk++;
    return walk(s, itemhandle);
}

int gms_mex_Receive_CloseItem(int itemhandle)
{
    item *it = get_item(itemhandle);
    if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item");
    store_free(&it->message);
    free(it);
    items[itemhandle - ITEM_BASE] = NULL;
    return GMS_OK;
}

int gms_mex_Receive_DeleteItem(int itemhandle)
{
    item *it = get_item(itemhandle);
    if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item");
    return store_delete(it->profile, it->message.id) == 0 ? GMS_OK : fail(GMS_FAILURE, "The message cannot be deleted");
}

int gms_mex_Receive_MarkAsRead(int itemhandle)
{
    item *it = get_item(itemhandle);
    if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item");
    store_mark_read(it->profile, it->message.id);
    it->message.read = 1;
    return GMS_OK;
}

#define GETTER(function, field)                                   \
    int function(int itemhandle, const char **value)              \
    {                                                             \
        item *it = get_item(itemhandle);                          \
        if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item"); \
        *value = field;                                           \
        return GMS_OK;                                            \
    }

GETTER(gms_mex_Receive_GetClass, it->message.msgclass)
GETTER(gms_mex_Receive_GetMailSenderAddress, it->message.from_addr)
GETTER(gms_mex_Receive_GetMailSenderName, it->message.from_name)
GETTER(gms_mex_Receive_GetMailToAddress, it->to_addr)
GETTER(gms_mex_Receive_GetMailToName, it->to_name)
GETTER(gms_mex_Receive_GetMailCCAddress, it->cc_addr)
GETTER(gms_mex_Receive_GetMailCCName, it->cc_name)
GETTER(gms_mex_Receive_GetMailSubject, it->message.subject)
GETTER(gms_mex_Receive_GetMailBody, it->message.body ? it->message.body : "")
GETTER(gms_mex_Receive_GetMessageID, it->message.id)

int gms_mex_Receive_GetReadStatus(int itemhandle, int *read)
{
    item *it = get_item(itemhandle);
    if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item");
    *read = it->message.read;
    return GMS_OK;
}

typedef struct { uint32_t low; uint32_t high; } filetime;

/* The stored local date as a FILETIME (100 ns since 1601, UTC). */
int gms_mex_Receive_GetMailDateReceived(int itemhandle, filetime *out)
{
    item *it = get_item(itemhandle);
    struct tm tm;
    uint64_t ticks;
    if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item");
    memset(&tm, 0, sizeof tm);
    sscanf(it->message.date, "%d/%d/%d %d:%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday, &tm.tm_hour, &tm.tm_min);
    tm.tm_year -= 1900;
    tm.tm_mon -= 1;
    tm.tm_isdst = -1;
    ticks = ((uint64_t)mktime(&tm) + 11644473600ULL) * 10000000ULL;
    out->low = (uint32_t)ticks;
    out->high = (uint32_t)(ticks >> 32);
    return GMS_OK;
}

/* MSGFLAG_READ (1) and MSGFLAG_HASATTACH (16). */
int gms_mex_Receive_GetFlags(int itemhandle, int *flags)
{
    item *it = get_item(itemhandle);
    if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item");
    *flags = (it->message.read ? 1 : 0) | (it->message.nfiles > 0 ? 16 : 0);
    return GMS_OK;
}

int gms_mex_Receive_GetAttachCount(int itemhandle, int *count)
{
    item *it = get_item(itemhandle);
    if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item");
    *count = it->message.nfiles;
    return GMS_OK;
}

int gms_mex_Receive_GetAttachName(int itemhandle, int index, const char **value)
{
    item *it = get_item(itemhandle);
    if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item");
    if (index < 0 || index >= it->message.nfiles) return fail(GMS_FAILURE, "No such attachment");
    *value = it->message.files[index].name;
    return GMS_OK;
}

int gms_mex_Receive_SaveAttach(int itemhandle, int index, const char *tofile)
{
    item *it = get_item(itemhandle);
    if (!it) return fail(GMS_INVALID_HANDLE, "Invalid item");
    if (index < 0 || index >= it->message.nfiles) return fail(GMS_FAILURE, "No such attachment");
    return store_copy_file(it->message.files[index].path, tofile) == 0 ? GMS_OK : fail(GMS_FAILURE, "The attachment cannot be written");
}
