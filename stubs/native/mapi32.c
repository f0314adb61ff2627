/* Stand-in of the system's Simple MAPI library (MAPI32.DLL), which belongs to a mail client that
   cannot be had here. It keeps the messages in the store of mapistore.c: a profile is a mailbox. */
#include "mapistore.h"
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef uint32_t ULONG;
typedef uintptr_t LHANDLE;

#define SUCCESS_SUCCESS 0
#define MAPI_E_FAILURE 2
#define MAPI_E_LOGIN_FAILURE 3
#define MAPI_E_INSUFFICIENT_MEMORY 5
#define MAPI_E_ATTACHMENT_NOT_FOUND 11
#define MAPI_E_NO_MESSAGES 16
#define MAPI_E_INVALID_MESSAGE 17
#define MAPI_E_INVALID_SESSION 19

#define MAPI_ENVELOPE_ONLY 0x40
#define MAPI_PEEK 0x80
#define MAPI_UNREAD_ONLY 0x20
#define MAPI_LONG_MSGID 0x4000
#define MAPI_SUPPRESS_ATTACH 0x800
#define MAPI_UNREAD 0x1
#define MAPI_ORIG 0

typedef struct {
    ULONG ulReserved;
    ULONG ulRecipClass;
    char *lpszName;
    char *lpszAddress;
    ULONG ulEIDSize;
    void *lpEntryID;
} MapiRecipDesc;

typedef struct {
    ULONG ulReserved;
    ULONG flFlags;
    ULONG nPosition;
    char *lpszPathName;
    char *lpszFileName;
    void *lpFileType;
} MapiFileDesc;

typedef struct {
    ULONG ulReserved;
    char *lpszSubject;
    char *lpszNoteText;
    char *lpszMessageType;
    char *lpszDateReceived;
    char *lpszConversationID;
    ULONG flFlags;
    MapiRecipDesc *lpOriginator;
    ULONG nRecipCount;
    MapiRecipDesc *lpRecips;
    ULONG nFileCount;
    MapiFileDesc *lpFiles;
} MapiMessage;

#define MAX_SESSIONS 64
static char sessions[MAX_SESSIONS][STORE_TEXT];

static const char *session_profile(LHANDLE session)
{
    return session >= 1 && session <= MAX_SESSIONS && sessions[session - 1][0] ? sessions[session - 1] : NULL;
}

ULONG MAPILogon(uintptr_t ui, const char *profile, const char *password, ULONG flags, ULONG reserved, LHANDLE *session)
{
    int i;
    if (store_check_logon(profile, password) != 0) return MAPI_E_LOGIN_FAILURE;
    for (i = 0; i < MAX_SESSIONS; i++) {
        if (!sessions[i][0]) {
            snprintf(sessions[i], STORE_TEXT, "%s", profile);
            *session = i + 1;
            return SUCCESS_SUCCESS;
        }
    }
    return MAPI_E_FAILURE;
}

ULONG MAPILogoff(LHANDLE session, uintptr_t ui, ULONG flags, ULONG reserved)
{
    if (!session_profile(session)) return MAPI_E_INVALID_SESSION;
    sessions[session - 1][0] = 0;
    return SUCCESS_SUCCESS;
}

static void copy_text(char *out, size_t n, const char *text)
{
    snprintf(out, n, "%s", text ? text : "");
}

ULONG MAPISendMail(LHANDLE session, uintptr_t ui, MapiMessage *message, ULONG flags, ULONG reserved)
{
    const char *profile = session_profile(session);
    store_message *m;
    ULONG i, result = SUCCESS_SUCCESS;
    if (!profile) return MAPI_E_INVALID_SESSION;
    m = calloc(1, sizeof *m);
    if (!m) return MAPI_E_INSUFFICIENT_MEMORY;
    copy_text(m->subject, sizeof m->subject, message->lpszSubject);
    copy_text(m->msgclass, sizeof m->msgclass, message->lpszMessageType ? message->lpszMessageType : "IPM.Note");
    if (message->lpOriginator) {
        copy_text(m->from_name, sizeof m->from_name, message->lpOriginator->lpszName);
        copy_text(m->from_addr, sizeof m->from_addr, message->lpOriginator->lpszAddress);
    } else {
        copy_text(m->from_name, sizeof m->from_name, profile);
        store_profile_address(profile, m->from_addr, sizeof m->from_addr);
    }
    for (i = 0; i < message->nRecipCount && i < STORE_MAX_RECIPS; i++) {
        m->recips[i].cls = (int)message->lpRecips[i].ulRecipClass;
        copy_text(m->recips[i].name, sizeof m->recips[i].name, message->lpRecips[i].lpszName);
        copy_text(m->recips[i].address, sizeof m->recips[i].address, message->lpRecips[i].lpszAddress);
        m->nrecips++;
    }
    for (i = 0; i < message->nFileCount && i < STORE_MAX_FILES; i++) {
        const char *path = message->lpFiles[i].lpszPathName, *name = message->lpFiles[i].lpszFileName;
        const char *slash = path ? strrchr(path, '/') : NULL;
        copy_text(m->files[i].path, sizeof m->files[i].path, path);
        copy_text(m->files[i].name, sizeof m->files[i].name, name && *name ? name : slash ? slash + 1 : path);
        m->nfiles++;
    }
    m->body = message->lpszNoteText;
    if (store_deliver(profile, m, 1) != 0) result = MAPI_E_ATTACHMENT_NOT_FOUND;
    free(m);
    return result;
}

ULONG MAPIFindNext(LHANDLE session, uintptr_t ui, const char *type, const char *seed, ULONG flags, ULONG reserved, char *id)
{
    const char *profile = session_profile(session);
    store_id *ids;
    int n, i;
    ULONG result = MAPI_E_NO_MESSAGES;
    if (!profile) return MAPI_E_INVALID_SESSION;
    ids = malloc(sizeof(store_id) * STORE_MAX_IDS);
    if (!ids) return MAPI_E_INSUFFICIENT_MEMORY;
    n = store_list(profile, ids, STORE_MAX_IDS, (flags & MAPI_UNREAD_ONLY) != 0);
    for (i = 0; i < n; i++) {
        if (!seed || !*seed || strcmp(ids[i], seed) > 0) {
            snprintf(id, (flags & MAPI_LONG_MSGID) ? 512 : 64, "%s", ids[i]);
            result = SUCCESS_SUCCESS;
            break;
        }
    }
    free(ids);
    return result;
}

/* The buffer handed out by MAPIReadMail: the message first, then every block it points to. */
typedef struct {
    MapiMessage message;
    int count;
    void *blocks[2 * STORE_MAX_RECIPS + 3 * STORE_MAX_FILES + 16];
} ReadBuffer;

static char *keep(ReadBuffer *buffer, const char *text)
{
    char *copy = strdup(text ? text : "");
    buffer->blocks[buffer->count++] = copy;
    return copy;
}

ULONG MAPIReadMail(LHANDLE session, uintptr_t ui, const char *id, ULONG flags, ULONG reserved, MapiMessage **result)
{
    const char *profile = session_profile(session);
    store_message *m;
    ReadBuffer *buffer;
    int i;
    if (!profile) return MAPI_E_INVALID_SESSION;
    m = calloc(1, sizeof *m);
    buffer = calloc(1, sizeof *buffer);
    if (!m || !buffer) { free(m); free(buffer); return MAPI_E_INSUFFICIENT_MEMORY; }
    if (store_load(profile, id, m) != 0) { free(m); free(buffer); return MAPI_E_INVALID_MESSAGE; }

    buffer->message.lpszSubject = keep(buffer, m->subject);
    buffer->message.lpszNoteText = (flags & MAPI_ENVELOPE_ONLY) ? NULL : keep(buffer, m->body);
    buffer->message.lpszMessageType = keep(buffer, m->msgclass);
    buffer->message.lpszDateReceived = keep(buffer, m->date);
    buffer->message.flFlags = m->read ? 0 : MAPI_UNREAD;
    buffer->message.lpOriginator = calloc(1, sizeof(MapiRecipDesc));
    buffer->blocks[buffer->count++] = buffer->message.lpOriginator;
    buffer->message.lpOriginator->ulRecipClass = MAPI_ORIG;
    buffer->message.lpOriginator->lpszName = keep(buffer, m->from_name);
    buffer->message.lpOriginator->lpszAddress = keep(buffer, m->from_addr);
    buffer->message.nRecipCount = m->nrecips;
    buffer->message.lpRecips = calloc(m->nrecips + 1, sizeof(MapiRecipDesc));
    buffer->blocks[buffer->count++] = buffer->message.lpRecips;
    for (i = 0; i < m->nrecips; i++) {
        buffer->message.lpRecips[i].ulRecipClass = (ULONG)m->recips[i].cls;
        buffer->message.lpRecips[i].lpszName = keep(buffer, m->recips[i].name);
        buffer->message.lpRecips[i].lpszAddress = keep(buffer, m->recips[i].address);
    }
    buffer->message.nFileCount = m->nfiles;
    buffer->message.lpFiles = calloc(m->nfiles + 1, sizeof(MapiFileDesc));
    buffer->blocks[buffer->count++] = buffer->message.lpFiles;
    for (i = 0; i < m->nfiles; i++) {
        buffer->message.lpFiles[i].nPosition = (ULONG)-1;
        buffer->message.lpFiles[i].lpszFileName = keep(buffer, m->files[i].name);
        if (!(flags & (MAPI_ENVELOPE_ONLY | MAPI_SUPPRESS_ATTACH))) {
            /* The attachments are copied to temporary files that the caller deletes. */
            char temp[] = "/tmp/mapiattXXXXXX";
            int fd = mkstemp(temp);
            if (fd >= 0) close(fd);
            store_copy_file(m->files[i].path, temp);
            buffer->message.lpFiles[i].lpszPathName = keep(buffer, temp);
        }
    }
    if (!(flags & MAPI_PEEK)) store_mark_read(profile, id);
    store_free(m);
    free(m);
    *result = &buffer->message;
    return SUCCESS_SUCCESS;
}

ULONG MAPIFreeBuffer(void *pv)
{
    ReadBuffer *buffer = (ReadBuffer *)pv;
    int i;
    if (!buffer) return SUCCESS_SUCCESS;
    for (i = 0; i < buffer->count; i++) free(buffer->blocks[i]);
    free(buffer);
    return SUCCESS_SUCCESS;
}

ULONG MAPIDeleteMail(LHANDLE session, uintptr_t ui, const char *id, ULONG flags, ULONG reserved)
{
    const char *profile = session_profile(session);
    if (!profile) return MAPI_E_INVALID_SESSION;
    return store_delete(profile, id) == 0 ? SUCCESS_SUCCESS : MAPI_E_INVALID_MESSAGE;
}
