/* file_relay of the iTunesMobileDevice.dll stand-in: the requested sources' files, from the
 * device's tree, in a zip archive streamed back until the connection is shut. */
#include "MobileDevice.h"
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>
#include <zip.h>

static const char *sourceFolder(const char *source)
{
	static const char *map[][2] = {
		{ "AppleSupport", "/private/var/logs/AppleSupport" }, { "Network", "/private/var/log" },
		{ "VPN", "/private/var/preferences/vpn" }, { "WiFi", "/private/var/preferences/SystemConfiguration/com.apple.wifi.plist" },
		{ "UserDatabases", "/private/var/mobile/Library/AddressBook" }, { "CrashReporter", "/private/var/mobile/Library/Logs/CrashReporter" },
		{ "tmp", "/private/var/tmp" }, { "SystemConfiguration", "/private/var/preferences/SystemConfiguration" },
	};
	for (size_t i = 0; i < sizeof map / sizeof map[0]; i++)
		if (strcmp(map[i][0], source) == 0)
			return map[i][1];
	return NULL;
}

static void addPath(zip_t *zip, const char *local, const char *name)
{
	struct stat st;
	if (stat(local, &st) != 0)
		return;
	if (!S_ISDIR(st.st_mode)) {
		zip_source_t *source = zip_source_file(zip, local, 0, -1);
		if (source != NULL && zip_file_add(zip, name, source, ZIP_FL_ENC_UTF_8) < 0)
			zip_source_free(source);
		return;
	}
	zip_dir_add(zip, name, ZIP_FL_ENC_UTF_8);
	DIR *d = opendir(local);
	for (struct dirent *e = d != NULL ? readdir(d) : NULL; e != NULL; e = readdir(d)) {
		char childLocal[4096], childName[4096];
		if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0)
			continue;
		snprintf(childLocal, sizeof childLocal, "%s/%s", local, e->d_name);
		snprintf(childName, sizeof childName, "%s/%s", name, e->d_name);
		addPath(zip, childLocal, childName);
	}
	if (d != NULL)
		closedir(d);
}

void mdServeFileRelay(int fd)
{
	plist_t request = mdReceive(fd), sources = plist_dict_get_item(request, "Sources");
	plist_t reply = plist_new_dict();
	uint32_t count = plist_get_node_type(sources) == PLIST_ARRAY ? plist_array_get_size(sources) : 0;
	for (uint32_t i = 0; i < count; i++)
		if (sourceFolder(plist_get_string_ptr(plist_array_get_item(sources, i), NULL)) == NULL)
			count = 0;
	if (count == 0) {
		plist_dict_set_item(reply, "Error", plist_new_string("InvalidSource"));
		mdSend(fd, reply);
		plist_free(request);
		shutdown(fd, SHUT_WR);
		return;
	}
	char archive[] = "/tmp/file_relay_XXXXXX", local[4096];
	int tmp = mkstemp(archive);
	close(tmp);
	int error = 0;
	zip_t *zip = zip_open(archive, ZIP_TRUNCATE, &error);
	for (uint32_t i = 0; zip != NULL && i < count; i++) {
		const char *folder = sourceFolder(plist_get_string_ptr(plist_array_get_item(sources, i), NULL));
		addPath(zip, mdPath(local, "root", folder), folder + 1);
	}
	if (zip != NULL)
		zip_close(zip);
	plist_dict_set_item(reply, "Status", plist_new_string("Acknowledged"));
	mdSend(fd, reply);
	FILE *f = fopen(archive, "rb");
	char buffer[65536];
	size_t n;
	while (f != NULL && (n = fread(buffer, 1, sizeof buffer, f)) > 0)
		if (write(fd, buffer, n) != (ssize_t)n)
			break;
	if (f != NULL)
		fclose(f);
	unlink(archive);
	plist_free(request);
	shutdown(fd, SHUT_WR);
}
