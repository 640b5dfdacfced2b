/* The services of the iTunesMobileDevice.dll stand-in: each started service gets a socket pair; a
 * thread answers on the far end, with property-list messages framed as a 4-byte big-endian length
 * and the plist bytes (XML or binary). */
#include "MobileDevice.h"
#include <arpa/inet.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

static int readAll(int fd, void *buffer, size_t n)
{
	size_t done = 0;
	while (done < n) {
		ssize_t got = read(fd, (char *)buffer + done, n - done);
		if (got <= 0)
			return 0;
		done += (size_t)got;
	}
	return 1;
}

static int writeAll(int fd, const void *buffer, size_t n)
{
	size_t done = 0;
	while (done < n) {
		ssize_t put = write(fd, (const char *)buffer + done, n - done);
		if (put <= 0)
			return 0;
		done += (size_t)put;
	}
	return 1;
}

plist_t mdReceive(int fd)
{
	uint32_t length = 0;
	plist_t message = NULL;
	if (!readAll(fd, &length, 4))
		return NULL;
	length = ntohl(length);
	char *bytes = malloc(length + 1);
	if (length > 0 && readAll(fd, bytes, length))
		plist_from_memory(bytes, length, &message);
	free(bytes);
	return message;
}

int mdSend(int fd, plist_t message)
{
	char *xml = NULL;
	uint32_t length = 0;
	plist_to_xml(message, &xml, &length);
	uint32_t header = htonl(length);
	int ok = writeAll(fd, &header, 4) && writeAll(fd, xml, length);
	free(xml);
	plist_free(message);
	return ok;
}

static const char *text(plist_t dict, const char *key)
{
	plist_t node = plist_dict_get_item(dict, key);
	return node != NULL && plist_get_node_type(node) == PLIST_STRING ? plist_get_string_ptr(node, NULL) : NULL;
}

static plist_t reply(const char *key, const char *value)
{
	plist_t message = plist_new_dict();
	plist_dict_set_item(message, key, plist_new_string(value));
	return message;
}

/* house_arrest: VendContainer points the socket's AFC at the app's container. */
static void serveHouseArrest(int fd, int peer)
{
	plist_t request = mdReceive(fd);
	const char *command = text(request, "Command"), *id = text(request, "Identifier");
	char container[4096];
	struct stat st;
	if (command == NULL) {
		plist_free(request);
		return;
	}
	if (strcmp(command, "VendContainer") != 0 && strcmp(command, "VendDocuments") != 0)
		mdSend(fd, reply("Error", "UnknownCommand"));
	else if (id == NULL || plist_dict_get_item(mdApps(), id) == NULL || stat(mdPath(container, "containers", id), &st) != 0)
		mdSend(fd, reply("Error", "InstallationLookupFailed"));
	else {
		mdSocketSetRoot(peer, container);
		mdSend(fd, reply("Status", "Complete"));
	}
	plist_free(request);
}

/* springboardservices: icons and wallpaper from icons/<id>.png and wallpaper.png in the state
 * folder, the orientation from device.plist, the icon state kept in iconstate.plist. */
static plist_t pngReply(const char *file)
{
	char path[4096];
	FILE *f = fopen(mdPath(path, file, NULL), "rb");
	if (f == NULL)
		return reply("error", "0x00000554");
	fseek(f, 0, SEEK_END);
	long length = ftell(f);
	fseek(f, 0, SEEK_SET);
	char *bytes = malloc(length + 1);
	plist_t message = plist_new_dict();
	if (fread(bytes, 1, length, f) == (size_t)length)
		plist_dict_set_item(message, "pngData", plist_new_data(bytes, length));
	free(bytes);
	fclose(f);
	return message;
}

static void serveSpringBoard(int fd)
{
	plist_t request;
	while ((request = mdReceive(fd)) != NULL) {
		const char *command = text(request, "command");
		char file[4096];
		if (command == NULL) {
			mdSend(fd, reply("error", "NoCommand"));
		} else if (strcmp(command, "getIconDataForDisplayIdentifier") == 0) {
			const char *id = text(request, "displayIdentifier");
			snprintf(file, sizeof file, "icons/%s.png", id != NULL && strchr(id, '/') == NULL ? id : "");
			mdSend(fd, id != NULL && plist_dict_get_item(mdApps(), id) != NULL ? pngReply(file) : reply("error", "0x00000554"));
		} else if (strcmp(command, "getHomeScreenWallpaperPreview") == 0) {
			mdSend(fd, pngReply("wallpaper.png"));
		} else if (strcmp(command, "getInterfaceOrientation") == 0) {
			uint64_t orientation = 1;
			plist_t node = plist_dict_get_item(mdDeviceState(), "InterfaceOrientation");
			if (node != NULL)
				plist_get_uint_val(node, &orientation);
			plist_t message = plist_new_dict();
			plist_dict_set_item(message, "interfaceOrientation", plist_new_uint(orientation));
			mdSend(fd, message);
		} else if (strcmp(command, "setIconState") == 0 && plist_dict_get_item(request, "iconState") != NULL) {
			char path[4096], *xml = NULL;
			uint32_t length = 0;
			plist_to_xml(plist_dict_get_item(request, "iconState"), &xml, &length);
			FILE *f = fopen(mdPath(path, "iconstate.plist", NULL), "wb");
			if (f != NULL) {
				fwrite(xml, 1, length, f);
				fclose(f);
			}
			free(xml);
		} else {
			mdSend(fd, reply("error", "UnknownCommand"));
		}
		plist_free(request);
	}
}

/* notification_proxy: each connection's observed names; a posted notification is relayed to every
 * connection observing it. */
typedef struct { int fd; plist_t names; } Observer;
static Observer observers[64];

void mdPostNotification(const char *name)
{
	pthread_mutex_lock(&mdLock);
	for (int i = 0; i < 64; i++) {
		if (observers[i].names == NULL)
			continue;
		for (uint32_t j = 0; j < plist_array_get_size(observers[i].names); j++)
			if (strcmp(plist_get_string_ptr(plist_array_get_item(observers[i].names, j), NULL), name) == 0) {
				plist_t relay = reply("Command", "RelayNotification");
				plist_dict_set_item(relay, "Name", plist_new_string(name));
				mdSend(observers[i].fd, relay);
				break;
			}
	}
	pthread_mutex_unlock(&mdLock);
}

static void serveNotificationProxy(int fd)
{
	Observer *self = NULL;
	pthread_mutex_lock(&mdLock);
	for (int i = 0; i < 64 && self == NULL; i++)
		if (observers[i].names == NULL) {
			self = &observers[i];
			self->fd = fd;
			self->names = plist_new_array();
		}
	pthread_mutex_unlock(&mdLock);
	plist_t request;
	while (self != NULL && (request = mdReceive(fd)) != NULL) {
		const char *command = text(request, "Command"), *name = text(request, "Name");
		int done = command != NULL && strcmp(command, "Shutdown") == 0;
		if (command != NULL && name != NULL && strcmp(command, "ObserveNotification") == 0) {
			pthread_mutex_lock(&mdLock);
			plist_array_append_item(self->names, plist_new_string(name));
			pthread_mutex_unlock(&mdLock);
		} else if (command != NULL && name != NULL && strcmp(command, "PostNotification") == 0) {
			mdPostNotification(name);
		} else if (done) {
			pthread_mutex_lock(&mdLock);
			mdSend(fd, reply("Command", "ProxyDeath"));
			pthread_mutex_unlock(&mdLock);
		}
		plist_free(request);
		if (done)
			break;
	}
	pthread_mutex_lock(&mdLock);
	if (self != NULL) {
		plist_free(self->names);
		self->names = NULL;
	}
	pthread_mutex_unlock(&mdLock);
}

static const char *services[] = {
	"com.apple.afc", "com.apple.afc2", "com.apple.mobile.house_arrest", "com.apple.mobile.installation_proxy",
	"com.apple.springboardservices", "com.apple.mobile.notification_proxy", "com.apple.atc", "com.apple.mobile.file_relay", NULL
};

int mdServiceKnown(const char *service)
{
	for (int i = 0; services[i] != NULL; i++)
		if (strcmp(services[i], service) == 0)
			return 1;
	return 0;
}

void mdServe(int fd, int peer, const char *service)
{
	char rest;
	if (strcmp(service, "com.apple.mobile.house_arrest") == 0)
		serveHouseArrest(fd, peer);
	else if (strcmp(service, "com.apple.mobile.installation_proxy") == 0)
		mdServeInstallationProxy(fd);
	else if (strcmp(service, "com.apple.springboardservices") == 0)
		serveSpringBoard(fd);
	else if (strcmp(service, "com.apple.mobile.notification_proxy") == 0)
		serveNotificationProxy(fd);
	else if (strcmp(service, "com.apple.atc") == 0)
		mdServeSync(fd);
	else if (strcmp(service, "com.apple.mobile.file_relay") == 0)
		mdServeFileRelay(fd);
	/* AFC itself works on the files directly; the socket only stays open until closed. */
	while (read(fd, &rest, 1) > 0)
		;
}
