/* Stand-in for Apple's iTunesMobileDevice.dll with one simulated iPhone behind it (see MobileDevice.c). */
#ifndef MD_STANDIN_H
#define MD_STANDIN_H
#define _GNU_SOURCE
#include "../CoreFoundation/CoreFoundation.h"
#include <plist/plist.h>
#include <pthread.h>
#include <stdint.h>

/* Error codes as the callers test them. */
#define MD_ERR_UNDEFINED ((int)0xE8000001)
#define MD_ERR_INVALID_ARG ((int)0xE8000007)
#define MD_ERR_NOT_CONNECTED ((int)0xE800000A)
#define MD_ERR_PASSWORD_PROTECTED ((int)0xE800001A)
#define MD_ERR_INVALID_HOST_ID ((int)0xE800001C)
#define MD_ERR_SERVICE_PROHIBITED ((int)0xE8000022)
#define MD_ERR_APP_NOT_FOUND ((int)0xE8000039)

/* AFC status codes. */
#define AFC_E_UNKNOWN 1
#define AFC_E_READ 4
#define AFC_E_INVALID_ARG 7
#define AFC_E_NOT_FOUND 8
#define AFC_E_IS_DIR 9
#define AFC_E_EXISTS 16
#define AFC_E_BUSY 17

extern pthread_mutex_t mdLock;
extern char mdStateDir[4096];

/* The state folder's property lists: lockdown domains, device flags, installed apps, archives. */
plist_t mdLockdown(void);
plist_t mdDeviceState(void);
plist_t mdApps(void);
void mdSave(const char *name);
int mdFlag(const char *key);
void mdSetFlag(const char *key, int value);
const char *mdIdentity(const char *key); /* a string of the identity domain, or "" */

/* A property list read from a file (NULL when missing or unreadable); mkdir -p. */
plist_t mdReadPlistFile(const char *path);
void mdMakeDirs(char *path);

/* A path under the media folder ("Books/x"); a leading slash is allowed. */
char *mdMediaPath(char *out, const char *path);

/* A file path under the state folder: mdPath(buffer, "root", "/private/var") */
char *mdPath(char *out, const char *top, const char *rest);

/* Sockets of started services: the folder an AFC connection on them reaches. */
void mdSocketSetRoot(int fd, const char *root);
int mdSocketRoot(int fd, char *root);

/* Property-list messages over a service socket: a 4-byte big-endian length and XML. */
plist_t mdReceive(int fd);
int mdSend(int fd, plist_t message);
void mdServe(int fd, int peer, const char *service); /* peer: the client's end */
int mdServiceKnown(const char *service);

void mdServeInstallationProxy(int fd);
void mdServeSync(int fd);
void mdServeFileRelay(int fd);
void mdPostNotification(const char *name);
int AMDeviceConnect(void *device);

/* Installed apps as lookups answer them. */
plist_t mdLookupApps(const char *type, plist_t returnAttributes);
#endif
