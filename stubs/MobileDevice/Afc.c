/* AFC of the iTunesMobileDevice.dll stand-in: the device's files are real files under the state
 * folder's root/. An AFC connection reaches the folder its service socket was given: the media
 * folder for com.apple.afc, the whole tree for the root file system's service, an app's container
 * once house_arrest has vended it. */
#include "MobileDevice.h"
#include <dirent.h>
#include <fcntl.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

#define AFC_CONNECTION_TYPE 101
#define AFC_OPERATION_TYPE 102

/* ---- which folder each service socket reaches ---- */
static char *socketRoots[1024];

void mdSocketSetRoot(int fd, const char *root)
{
	if (fd < 0 || fd >= 1024)
		return;
	pthread_mutex_lock(&mdLock);
	free(socketRoots[fd]);
	socketRoots[fd] = root != NULL ? strdup(root) : NULL;
	pthread_mutex_unlock(&mdLock);
}

int mdSocketRoot(int fd, char *root)
{
	int found = 0;
	pthread_mutex_lock(&mdLock);
	if (fd >= 0 && fd < 1024 && socketRoots[fd] != NULL) {
		snprintf(root, 4096, "%s", socketRoots[fd]);
		found = 1;
	}
	pthread_mutex_unlock(&mdLock);
	return found;
}

/* ---- connections ---- */
typedef struct {
	char root[4096];
	int valid;
	int lastError;
	int files[256];
} Connection;

static void freeConnection(void *payload)
{
	Connection *c = payload;
	for (int i = 0; i < 256; i++)
		if (c->files[i] > 0)
			close(c->files[i]);
	free(c);
}

int AFCConnectionOpen(intptr_t socket, uint32_t unknown, CFTypeRef *handle)
{
	char root[4096];
	if (handle == NULL || !mdSocketRoot((int)socket, root))
		return AFC_E_INVALID_ARG;
	Connection *c = calloc(1, sizeof(Connection));
	snprintf(c->root, sizeof c->root, "%s", root);
	c->valid = 1;
	*handle = CFStandInCreate(AFC_CONNECTION_TYPE, c, freeConnection);
	return 0;
}

static Connection *connectionOf(CFTypeRef handle)
{
	Connection *c = CFGetTypeID(handle) == AFC_CONNECTION_TYPE ? CFStandInPayload(handle) : NULL;
	return c != NULL && c->valid ? c : NULL;
}

int AFCConnectionClose(CFTypeRef handle)
{
	Connection *c = connectionOf(handle);
	if (c == NULL)
		return AFC_E_INVALID_ARG;
	c->valid = 0;
	return 0;
}

int AFCConnectionIsValid(CFTypeRef handle) { return connectionOf(handle) != NULL; }
int AFCConnectionGetIOTimeout(CFTypeRef handle) { return 30; }

static int fail(Connection *c, int error)
{
	if (c != NULL)
		c->lastError = error;
	return error;
}

CFTypeRef AFCConnectionCopyLastErrorInfo(CFTypeRef handle)
{
	Connection *c = connectionOf(handle);
	if (c == NULL || c->lastError == 0)
		return NULL;
	const char *text = c->lastError == AFC_E_NOT_FOUND ? "Object not found" : c->lastError == AFC_E_IS_DIR ? "Object is a directory" : c->lastError == AFC_E_EXISTS ? "Object exists" : "Operation failed";
	static const int holdsValues = 1;
	CFTypeRef info = CFDictionaryCreateMutable(NULL, 1, &holdsValues, &holdsValues);
	CFTypeRef key = CFStringCreateWithCString(NULL, "DoErrorStat", kCFStringEncodingUTF8);
	CFTypeRef value = CFStringCreateWithCString(NULL, text, kCFStringEncodingUTF8);
	CFDictionaryAddValue(info, key, value);
	CFRelease(key);
	CFRelease(value);
	return info;
}

/* A device path under the connection's folder; ".." never leaves it. */
static char *localPath(Connection *c, const char *path, char *out)
{
	char clean[4096] = "";
	size_t n = 0;
	const char *p = path != NULL ? path : "";
	while (*p) {
		while (*p == '/')
			p++;
		const char *end = strchr(p, '/');
		size_t len = end != NULL ? (size_t)(end - p) : strlen(p);
		if (len == 2 && p[0] == '.' && p[1] == '.') {
			while (n > 0 && clean[n - 1] != '/')
				n--;
			if (n > 0)
				n--;
		} else if (len > 0 && !(len == 1 && p[0] == '.') && n + len + 2 < sizeof clean) {
			clean[n++] = '/';
			memcpy(clean + n, p, len);
			n += len;
		}
		p += len;
	}
	clean[n] = 0;
	snprintf(out, 4096, "%s%s", c->root, clean);
	return out;
}

/* ---- file info: "key\0value\0..." as AFCGetFileInfo answers it. The code reads the buffer's
 * address as a 32-bit number, so it lies in a region mapped low. ---- */
static char *arena;
static size_t arenaUsed;
#define ARENA_SIZE (4 << 20)

static char *lowBuffer(size_t size)
{
	pthread_mutex_lock(&mdLock);
	if (arena == NULL) {
		for (uintptr_t hint = 0x10000000; arena == NULL && hint < 0x70000000; hint += 0x08000000) {
			void *p = mmap((void *)hint, ARENA_SIZE, PROT_READ | PROT_WRITE, MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0);
			arena = p == MAP_FAILED ? NULL : p;
		}
		if (arena == NULL)
			arena = malloc(ARENA_SIZE);
	}
	if (arenaUsed + size > ARENA_SIZE)
		arenaUsed = 0;
	char *buffer = arena + arenaUsed;
	arenaUsed += (size + 15) & ~(size_t)15;
	pthread_mutex_unlock(&mdLock);
	return buffer;
}

static int fileInfo(Connection *c, const char *path, char *out, uint32_t *length)
{
	char local[4096], target[4096];
	struct stat st;
	if (c == NULL)
		return AFC_E_INVALID_ARG;
	if (lstat(localPath(c, path, local), &st) != 0)
		return fail(c, AFC_E_NOT_FOUND);
	const char *kind = S_ISDIR(st.st_mode) ? "S_IFDIR" : S_ISLNK(st.st_mode) ? "S_IFLNK" : "S_IFREG";
	long long mtime = (long long)st.st_mtim.tv_sec * 1000000000LL + st.st_mtim.tv_nsec;
	long long ctime = (long long)st.st_ctim.tv_sec * 1000000000LL + st.st_ctim.tv_nsec;
	int n = snprintf(out, 8192, "st_size%c%lld%cst_blocks%c%lld%cst_nlink%c%lu%cst_ifmt%c%s%cst_mtime%c%lld%cst_birthtime%c%lld%c",
		0, (long long)st.st_size, 0, 0, (long long)st.st_blocks, 0, 0, (unsigned long)st.st_nlink, 0, 0, kind, 0, 0, mtime, 0, 0, ctime < mtime ? ctime : mtime, 0);
	ssize_t linkLength = S_ISLNK(st.st_mode) ? readlink(local, target, sizeof target - 1) : -1;
	if (linkLength >= 0) {
		target[linkLength] = 0;
		n += snprintf(out + n, 8192 - n, "LinkTarget%c%s%c", 0, target, 0);
	}
	*length = (uint32_t)n;
	return 0;
}

int AFCGetFileInfo(CFTypeRef handle, const char *path, char **info, uint32_t *count)
{
	char buffer[8192];
	uint32_t length = 0;
	int result = fileInfo(connectionOf(handle), path, buffer, &length);
	if (result == 0) {
		*info = lowBuffer(length + 1);
		memcpy(*info, buffer, length);
		(*info)[length] = 0;
		*count = length;
	}
	return result;
}

typedef struct { char *next, *end; char data[]; } KeyValues;

int AFCFileInfoOpen(CFTypeRef handle, const char *path, KeyValues **info)
{
	char buffer[8192];
	uint32_t length = 0;
	int result = fileInfo(connectionOf(handle), path, buffer, &length);
	if (result == 0) {
		*info = malloc(sizeof(KeyValues) + length);
		memcpy((*info)->data, buffer, length);
		(*info)->next = (*info)->data;
		(*info)->end = (*info)->data + length;
	}
	return result;
}

int AFCKeyValueRead(KeyValues *info, char **key, char **value)
{
	*key = *value = NULL;
	if (info == NULL || info->next >= info->end)
		return 0;
	*key = info->next;
	*value = *key + strlen(*key) + 1;
	info->next = *value + strlen(*value) + 1;
	return 0;
}

int AFCKeyValueClose(KeyValues *info)
{
	free(info);
	return 0;
}

/* ---- folders ---- */
typedef struct { char **names; int count, next; } Directory;

int AFCDirectoryOpen(CFTypeRef handle, const char *path, Directory **directory)
{
	Connection *c = connectionOf(handle);
	char local[4096];
	struct stat st;
	if (c == NULL || directory == NULL)
		return AFC_E_INVALID_ARG;
	if (stat(localPath(c, path, local), &st) != 0)
		return fail(c, AFC_E_NOT_FOUND);
	DIR *dir = opendir(local);
	if (dir == NULL)
		return fail(c, AFC_E_READ);
	Directory *d = calloc(1, sizeof(Directory));
	for (struct dirent *e = readdir(dir); e != NULL; e = readdir(dir)) {
		d->names = realloc(d->names, sizeof(char *) * (d->count + 1));
		d->names[d->count++] = strdup(e->d_name);
	}
	closedir(dir);
	*directory = d;
	return 0;
}

/* Answers each name in turn, then NULL. */
int AFCDirectoryRead(CFTypeRef handle, Directory *directory, char **name)
{
	*name = directory != NULL && directory->next < directory->count ? directory->names[directory->next++] : NULL;
	return 0;
}

int AFCDirectoryClose(CFTypeRef handle, Directory *directory)
{
	for (int i = 0; directory != NULL && i < directory->count; i++)
		free(directory->names[i]);
	if (directory != NULL)
		free(directory->names);
	free(directory);
	return 0;
}

/* Makes the folder and any missing parents. */
int AFCDirectoryCreate(CFTypeRef handle, const char *path)
{
	Connection *c = connectionOf(handle);
	char local[4096];
	struct stat st;
	if (c == NULL)
		return AFC_E_INVALID_ARG;
	mdMakeDirs(localPath(c, path, local));
	if (stat(local, &st) != 0 || !S_ISDIR(st.st_mode))
		return fail(c, AFC_E_EXISTS);
	return 0;
}

int AFCRemovePath(CFTypeRef handle, const char *path)
{
	Connection *c = connectionOf(handle);
	char local[4096];
	struct stat st;
	if (c == NULL)
		return AFC_E_INVALID_ARG;
	if (lstat(localPath(c, path, local), &st) != 0)
		return fail(c, AFC_E_NOT_FOUND);
	return (S_ISDIR(st.st_mode) ? rmdir(local) : unlink(local)) == 0 ? 0 : fail(c, AFC_E_UNKNOWN);
}

int AFCRenamePath(CFTypeRef handle, const char *from, const char *to)
{
	Connection *c = connectionOf(handle);
	char source[4096], target[4096];
	if (c == NULL)
		return AFC_E_INVALID_ARG;
	if (access(localPath(c, from, source), F_OK) != 0)
		return fail(c, AFC_E_NOT_FOUND);
	return rename(source, localPath(c, to, target)) == 0 ? 0 : fail(c, AFC_E_UNKNOWN);
}

/* Link type 1 makes a hard link, 2 a symbolic link holding the target as given. */
int AFCLinkPath(CFTypeRef handle, int type, int unknown, const char *target, const char *linkName)
{
	Connection *c = connectionOf(handle);
	char local[4096], targetLocal[4096];
	if (c == NULL || target == NULL || (type != 1 && type != 2))
		return fail(c, AFC_E_INVALID_ARG);
	localPath(c, linkName, local);
	int result = type == 2 ? symlink(target, local) : link(localPath(c, target, targetLocal), local);
	return result == 0 ? 0 : fail(c, access(local, F_OK) == 0 ? AFC_E_EXISTS : AFC_E_NOT_FOUND);
}

/* ---- open files: modes 1 r, 2 r+, 3 w, 4 w+, 5 a, 6 a+ ---- */
static int fileOf(Connection *c, uint64_t handle) { return c != NULL && handle > 0 && handle <= 256 ? c->files[handle - 1] : 0; }

int AFCFileRefOpen(CFTypeRef handle, const char *path, int64_t mode, uint64_t *file)
{
	static const int flags[] = { 0, O_RDONLY, O_RDWR | O_CREAT, O_WRONLY | O_CREAT | O_TRUNC, O_RDWR | O_CREAT | O_TRUNC, O_WRONLY | O_CREAT | O_APPEND, O_RDWR | O_CREAT | O_APPEND };
	Connection *c = connectionOf(handle);
	char local[4096];
	struct stat st;
	if (c == NULL || mode < 1 || mode > 6 || file == NULL)
		return c == NULL ? AFC_E_INVALID_ARG : fail(c, AFC_E_INVALID_ARG);
	if (stat(localPath(c, path, local), &st) == 0 && S_ISDIR(st.st_mode))
		return fail(c, AFC_E_IS_DIR);
	int fd = open(local, flags[mode], 0644);
	if (fd < 0)
		return fail(c, AFC_E_NOT_FOUND);
	for (int i = 0; i < 256; i++)
		if (c->files[i] == 0) {
			c->files[i] = fd;
			*file = (uint64_t)i + 1;
			return 0;
		}
	close(fd);
	return fail(c, AFC_E_BUSY);
}

int AFCFileRefClose(CFTypeRef handle, uint64_t file)
{
	Connection *c = connectionOf(handle);
	int fd = fileOf(c, file);
	if (fd <= 0)
		return AFC_E_INVALID_ARG;
	close(fd);
	c->files[file - 1] = 0;
	return 0;
}

int AFCFileRefRead(CFTypeRef handle, uint64_t file, uint8_t *data, uint32_t *size)
{
	int fd = fileOf(connectionOf(handle), file);
	uint32_t done = 0;
	if (fd <= 0 || size == NULL)
		return AFC_E_INVALID_ARG;
	while (done < *size) {
		ssize_t n = read(fd, data + done, *size - done);
		if (n < 0)
			return fail(connectionOf(handle), AFC_E_READ);
		if (n == 0)
			break;
		done += (uint32_t)n;
	}
	*size = done;
	return 0;
}

int AFCFileRefWrite(CFTypeRef handle, uint64_t file, const uint8_t *data, uint32_t size)
{
	int fd = fileOf(connectionOf(handle), file);
	uint32_t done = 0;
	if (fd <= 0)
		return AFC_E_INVALID_ARG;
	while (done < size) {
		ssize_t n = write(fd, data + done, size - done);
		if (n <= 0)
			return fail(connectionOf(handle), AFC_E_UNKNOWN);
		done += (uint32_t)n;
	}
	return 0;
}

int AFCFileRefSeek(CFTypeRef handle, uint64_t file, uint64_t position, uint32_t whence)
{
	int fd = fileOf(connectionOf(handle), file);
	return fd > 0 && whence <= 2 && lseek(fd, (off_t)position, (int)whence) >= 0 ? 0 : AFC_E_INVALID_ARG;
}

int AFCFileRefTell(CFTypeRef handle, uint64_t file, uint64_t *position)
{
	int fd = fileOf(connectionOf(handle), file);
	off_t at = fd > 0 ? lseek(fd, 0, SEEK_CUR) : -1;
	if (at < 0 || position == NULL)
		return AFC_E_INVALID_ARG;
	*position = (uint64_t)at;
	return 0;
}

int AFCFileRefSetFileSize(CFTypeRef handle, uint64_t file, uint64_t size)
{
	int fd = fileOf(connectionOf(handle), file);
	return fd > 0 && ftruncate(fd, (off_t)size) == 0 ? 0 : AFC_E_INVALID_ARG;
}

int AFCFileRefLock(CFTypeRef handle, uint64_t file)
{
	int fd = fileOf(connectionOf(handle), file);
	return fd <= 0 ? AFC_E_INVALID_ARG : flock(fd, LOCK_EX | LOCK_NB) == 0 ? 0 : AFC_E_BUSY;
}

int AFCFileRefUnlock(CFTypeRef handle, uint64_t file)
{
	int fd = fileOf(connectionOf(handle), file);
	return fd > 0 && flock(fd, LOCK_UN) == 0 ? 0 : AFC_E_INVALID_ARG;
}

int AFCFlushData(CFTypeRef handle, uint64_t file)
{
	int fd = fileOf(connectionOf(handle), file);
	return fd > 0 && fsync(fd) == 0 ? 0 : AFC_E_INVALID_ARG;
}

/* ---- SHA-1 of a file, or of its first bytes ---- */
typedef struct { uint32_t h[5]; uint64_t length; uint8_t block[64]; int used; } Sha1;

static uint32_t rol(uint32_t x, int n) { return (x << n) | (x >> (32 - n)); }

static void sha1Block(Sha1 *s, const uint8_t *b)
{
	uint32_t w[80], a = s->h[0], bb = s->h[1], c = s->h[2], d = s->h[3], e = s->h[4];
	for (int i = 0; i < 16; i++)
		w[i] = (uint32_t)b[i * 4] << 24 | (uint32_t)b[i * 4 + 1] << 16 | (uint32_t)b[i * 4 + 2] << 8 | b[i * 4 + 3];
	for (int i = 16; i < 80; i++)
		w[i] = rol(w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16], 1);
	for (int i = 0; i < 80; i++) {
		uint32_t f = i < 20 ? (bb & c) | (~bb & d) : i < 40 ? bb ^ c ^ d : i < 60 ? (bb & c) | (bb & d) | (c & d) : bb ^ c ^ d;
		uint32_t k = i < 20 ? 0x5A827999 : i < 40 ? 0x6ED9EBA1 : i < 60 ? 0x8F1BBCDC : 0xCA62C1D6;
		uint32_t t = rol(a, 5) + f + e + k + w[i];
		e = d;
		d = c;
		c = rol(bb, 30);
		bb = a;
		a = t;
	}
	s->h[0] += a;
	s->h[1] += bb;
	s->h[2] += c;
	s->h[3] += d;
	s->h[4] += e;
}

static void sha1Update(Sha1 *s, const uint8_t *data, size_t n)
{
	for (size_t i = 0; i < n; i++) {
		s->block[s->used++] = data[i];
		if (s->used == 64) {
			sha1Block(s, s->block);
			s->used = 0;
		}
	}
	s->length += n;
}

static void sha1Final(Sha1 *s, uint8_t out[20])
{
	uint64_t bits = s->length * 8;
	uint8_t pad = 0x80, zero = 0, len[8];
	sha1Update(s, &pad, 1);
	while (s->used != 56)
		sha1Update(s, &zero, 1);
	for (int i = 0; i < 8; i++)
		len[i] = (uint8_t)(bits >> (56 - 8 * i));
	sha1Update(s, len, 8);
	for (int i = 0; i < 20; i++)
		out[i] = (uint8_t)(s->h[i / 4] >> (24 - 8 * (i % 4)));
}

typedef struct { char *path; int64_t end; int status; CFTypeRef result; } Operation;

static void freeOperation(void *payload)
{
	Operation *op = payload;
	free(op->path);
	CFRelease(op->result);
	free(op);
}

static CFTypeRef createHashOperation(CFTypeRef path, int64_t end)
{
	Operation *op = calloc(1, sizeof(Operation));
	op->path = CFStandInStringUTF8(path);
	op->end = end;
	op->status = AFC_E_INVALID_ARG;
	return CFStandInCreate(AFC_OPERATION_TYPE, op, freeOperation);
}

CFTypeRef AFCOperationCreateGetFileHash(CFTypeRef allocator, CFTypeRef path, void *context) { return createHashOperation(path, -1); }

/* The hash covers the file up to the given end. */
CFTypeRef AFCOperationCreateGetFileHashWithRange(CFTypeRef allocator, CFTypeRef path, void *convert, void *context, int64_t end, void *size, void *unknown)
{
	return createHashOperation(path, end);
}

int AFCConnectionProcessOperation(CFTypeRef handle, CFTypeRef operation, int timeout)
{
	Connection *c = connectionOf(handle);
	Operation *op = CFGetTypeID(operation) == AFC_OPERATION_TYPE ? CFStandInPayload(operation) : NULL;
	char local[4096];
	struct stat st;
	if (c == NULL || op == NULL || op->path == NULL)
		return AFC_E_INVALID_ARG;
	int fd = stat(localPath(c, op->path, local), &st) == 0 && S_ISDIR(st.st_mode) ? -1 : open(local, O_RDONLY);
	if (fd < 0) {
		op->status = fail(c, S_ISDIR(st.st_mode) ? AFC_E_IS_DIR : AFC_E_NOT_FOUND);
		return op->status;
	}
	Sha1 s = { { 0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0 }, 0, { 0 }, 0 };
	uint8_t buffer[65536], digest[20];
	int64_t left = op->end < 0 ? INT64_MAX : op->end;
	ssize_t n;
	while (left > 0 && (n = read(fd, buffer, left < (int64_t)sizeof buffer ? (size_t)left : sizeof buffer)) > 0) {
		sha1Update(&s, buffer, (size_t)n);
		left -= n;
	}
	close(fd);
	sha1Final(&s, digest);
	op->result = CFDataCreate(NULL, digest, 20);
	op->status = 0;
	return 0;
}

int AFCOperationGetResultStatus(CFTypeRef operation)
{
	Operation *op = CFGetTypeID(operation) == AFC_OPERATION_TYPE ? CFStandInPayload(operation) : NULL;
	return op != NULL ? op->status : AFC_E_INVALID_ARG;
}

CFTypeRef AFCOperationGetResultObject(CFTypeRef operation)
{
	Operation *op = CFGetTypeID(operation) == AFC_OPERATION_TYPE ? CFStandInPayload(operation) : NULL;
	return op != NULL ? op->result : NULL;
}
