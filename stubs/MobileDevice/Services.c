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

static const char *services[] = {
	"com.apple.afc", "com.apple.afc2", "com.apple.mobile.house_arrest", "com.apple.mobile.installation_proxy", NULL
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
	/* AFC itself works on the files directly; the socket only stays open until closed. */
	while (read(fd, &rest, 1) > 0)
		;
}
