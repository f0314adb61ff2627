/* Stand-in store shared by the native stand-ins of the MAPI libraries (MAPI32.DLL, g32gms02.dll):
   a folder named by the environment variable TELVOVIO_MAPI_DIR (default /tmp/telvovio-mapi) holds
   one folder a profile: <profile>/password, <profile>/address, <profile>/inbox and <profile>/sent,
   one <id>.msg file a message with its attachments <id>.att<n> and a <id>.read marker once read. */
#ifndef MAPISTORE_H
#define MAPISTORE_H

#include <stddef.h>

#define STORE_PATH 4096
#define STORE_TEXT 512
#define STORE_MAX_RECIPS 64
#define STORE_MAX_FILES 32
#define STORE_MAX_IDS 4096

typedef struct { int cls; char name[STORE_TEXT]; char address[STORE_TEXT]; } store_recip;
typedef struct { char name[STORE_TEXT]; char path[STORE_PATH]; } store_file;

typedef struct {
    char id[128];
    char subject[STORE_TEXT];
    char from_name[STORE_TEXT];
    char from_addr[STORE_TEXT];
    char date[32];          /* "YYYY/MM/DD HH:MM" */
    char msgclass[128];
    int read;
    int nrecips;
    store_recip recips[STORE_MAX_RECIPS];
    int nfiles;
    store_file files[STORE_MAX_FILES];
    char *body;
} store_message;

typedef char store_id[128];

/* 0: logged on; -1: no such profile; -2: wrong password. */
int store_check_logon(const char *profile, const char *password);
/* The profile's own address (its address file, else the profile name). */
void store_profile_address(const char *profile, char *out, size_t n);
/* Stores the message (attachments copied from files[i].path) in the sender's sent folder when
   keep_sent is set and in the inbox of every recipient who is a profile. 0 on success, -1 when an
   attachment file is missing. */
int store_deliver(const char *sender_profile, store_message *m, int keep_sent);
/* The ids of the profile's inbox, oldest first; unread ones only when asked. */
int store_list(const char *profile, store_id *ids, int max, int unread_only);
/* Loads a message of the inbox; files[i].path is the stored attachment. 0 on success. */
int store_load(const char *profile, const char *id, store_message *m);
void store_mark_read(const char *profile, const char *id);
int store_delete(const char *profile, const char *id);
void store_free(store_message *m);
int store_copy_file(const char *from, const char *to);
/* The path of the profile's inbox folder. */
void store_inbox(const char *profile, char *out, size_t n);

#endif
