/* Apps of the iTunesMobileDevice.dll stand-in: installation_proxy (install from a package the code
 * staged in the media folder, uninstall, archive, restore, archive lookups) and the AMDevice app
 * calls. Installed apps live in apps.plist, their containers under containers/, archives as zip
 * files in the media folder's PublicStaging/, where the code looks for them. */
#include "MobileDevice.h"
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <zip.h>

#define ERR_ALREADY_ARCHIVED ((int)0xE800005A)

typedef void (*ProgressCallback)(CFTypeRef info, void *context);

static plist_t parsePlist(const char *bytes, size_t length)
{
	plist_t node = NULL;
	if (length > 0)
		plist_from_memory(bytes, (uint32_t)length, &node);
	return node;
}

/* "Payload/X.app/Info.plist", or "X.app/Info.plist" in a folder staged unzipped. */
static int isAppInfo(const char *name)
{
	const char *app = strstr(name, ".app/Info.plist");
	if (app == NULL || strcmp(app, ".app/Info.plist") != 0)
		return 0;
	const char *slash = strchr(name, '/');
	return slash == NULL || slash > app || (strncmp(name, "Payload/", 8) == 0 && strchr(name + 8, '/') == app + 4);
}

static plist_t infoFromZip(const char *path)
{
	int error = 0;
	plist_t info = NULL;
	zip_t *zip = zip_open(path, ZIP_RDONLY, &error);
	if (zip == NULL)
		return NULL;
	for (zip_int64_t i = 0; info == NULL && i < zip_get_num_entries(zip, 0); i++) {
		zip_stat_t st;
		if (zip_stat_index(zip, i, 0, &st) != 0 || !isAppInfo(st.name))
			continue;
		zip_file_t *file = zip_fopen_index(zip, i, 0);
		char *bytes = malloc(st.size + 1);
		if (file != NULL && zip_fread(file, bytes, st.size) == (zip_int64_t)st.size)
			info = parsePlist(bytes, st.size);
		free(bytes);
		if (file != NULL)
			zip_fclose(file);
	}
	zip_close(zip);
	return info;
}

static plist_t infoFromFolder(const char *dir, int depth)
{
	DIR *d = opendir(dir);
	plist_t info = NULL;
	if (d == NULL)
		return NULL;
	for (struct dirent *e = readdir(d); info == NULL && e != NULL; e = readdir(d)) {
		char path[4096];
		size_t n = strlen(e->d_name);
		snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
		if (n > 4 && strcmp(e->d_name + n - 4, ".app") == 0) {
			strncat(path, "/Info.plist", sizeof path - strlen(path) - 1);
			info = mdReadPlistFile(path);
		} else if (depth == 0 && strcmp(e->d_name, "Payload") == 0) {
			info = infoFromFolder(path, 1);
		}
	}
	closedir(d);
	return info;
}

/* The Info.plist of the package at a media path: an .ipa file or a staged folder. */
static plist_t packageInfo(const char *packagePath)
{
	char path[4096];
	struct stat st;
	if (packagePath == NULL || stat(mdMediaPath(path, packagePath), &st) != 0)
		return NULL;
	return S_ISDIR(st.st_mode) ? infoFromFolder(path, 0) : infoFromZip(path);
}

static const char *string(plist_t dict, const char *key)
{
	plist_t node = plist_dict_get_item(dict, key);
	return node != NULL && plist_get_node_type(node) == PLIST_STRING ? plist_get_string_ptr(node, NULL) : NULL;
}

static int versionLess(const char *a, const char *b)
{
	while (*a || *b) {
		long x = strtol(a, (char **)&a, 10), y = strtol(b, (char **)&b, 10);
		if (x != y)
			return x < y;
		if (*a == '.')
			a++;
		if (*b == '.')
			b++;
		if ((*a && (*a < '0' || *a > '9')) || (*b && (*b < '0' || *b > '9')))
			break;
	}
	return 0;
}

static plist_t status(const char *text, int percent)
{
	plist_t message = plist_new_dict();
	plist_dict_set_item(message, "Status", plist_new_string(text));
	if (percent >= 0)
		plist_dict_set_item(message, "PercentComplete", plist_new_uint((uint64_t)percent));
	return message;
}

static plist_t failure(const char *error, const char *description)
{
	plist_t message = plist_new_dict();
	plist_dict_set_item(message, "Error", plist_new_string(error));
	plist_dict_set_item(message, "ErrorDescription", plist_new_string(description));
	return message;
}

/* Installs the package: answers the error by the device's name, or adds the app. */
static const char *install(plist_t request, int fd)
{
	plist_t info = packageInfo(string(request, "PackagePath"));
	const char *id = string(info, "CFBundleIdentifier"), *minimum = string(info, "MinimumOSVersion");
	if (info == NULL || id == NULL) {
		plist_free(info);
		return "PackageInspectionFailed";
	}
	if (minimum != NULL && versionLess(mdIdentity("ProductVersion"), minimum)) {
		plist_free(info);
		return "DeviceOSVersionTooLow";
	}
	mdSend(fd, status("CreatingStagingDirectory", 5));
	mdSend(fd, status("ExtractingPackage", 15));
	mdSend(fd, status("InspectingPackage", 20));
	mdSend(fd, status("VerifyingApplication", 40));
	mdSend(fd, status("InstallingApplication", 80));
	pthread_mutex_lock(&mdLock);
	plist_t app = plist_new_dict();
	const char *name = string(info, "CFBundleDisplayName") != NULL ? string(info, "CFBundleDisplayName") : string(info, "CFBundleName");
	char path[4096], documents[4096];
	plist_dict_set_item(app, "ApplicationType", plist_new_string("User"));
	plist_dict_set_item(app, "CFBundleIdentifier", plist_new_string(id));
	plist_dict_set_item(app, "CFBundleDisplayName", plist_new_string(name != NULL ? name : id));
	plist_dict_set_item(app, "CFBundleShortVersionString", plist_new_string(string(info, "CFBundleShortVersionString") != NULL ? string(info, "CFBundleShortVersionString") : "1.0"));
	plist_dict_set_item(app, "CFBundleVersion", plist_new_string(string(info, "CFBundleVersion") != NULL ? string(info, "CFBundleVersion") : "1"));
	snprintf(path, sizeof path, "/private/var/mobile/Containers/Bundle/Application/%s/%s.app", id, name != NULL ? name : id);
	plist_dict_set_item(app, "Path", plist_new_string(path));
	plist_dict_set_item(mdApps(), id, app);
	mdSave("apps.plist");
	snprintf(documents, sizeof documents, "%s/Documents", id);
	mdMakeDirs(mdPath(path, "containers", documents));
	pthread_mutex_unlock(&mdLock);
	plist_free(info);
	mdPostNotification("com.apple.mobile.application_installed");
	return NULL;
}

static const char *uninstall(const char *id)
{
	pthread_mutex_lock(&mdLock);
	plist_t app = id != NULL ? plist_dict_get_item(mdApps(), id) : NULL;
	const char *type = string(app, "ApplicationType");
	const char *error = app == NULL ? "APIInternalError" : type == NULL || strcmp(type, "User") != 0 ? "UninstallProhibited" : NULL;
	if (error == NULL) {
		plist_dict_remove_item(mdApps(), id);
		mdSave("apps.plist");
	}
	pthread_mutex_unlock(&mdLock);
	if (error == NULL)
		mdPostNotification("com.apple.mobile.application_uninstalled");
	return error;
}

/* ---- archives: PublicStaging/<id>.zip holding Info.plist and the container's files ---- */
static char *archivePath(char *out, const char *id)
{
	char name[4096];
	snprintf(name, sizeof name, "PublicStaging/%s.zip", id);
	return mdMediaPath(out, name);
}

static void addFolder(zip_t *zip, const char *dir, const char *prefix)
{
	DIR *d = opendir(dir);
	if (d == NULL)
		return;
	for (struct dirent *e = readdir(d); e != NULL; e = readdir(d)) {
		char path[4096], name[4096];
		struct stat st;
		if (strcmp(e->d_name, ".") == 0 || strcmp(e->d_name, "..") == 0)
			continue;
		snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
		snprintf(name, sizeof name, "%s/%s", prefix, e->d_name);
		if (stat(path, &st) == 0 && S_ISDIR(st.st_mode)) {
			zip_dir_add(zip, name, ZIP_FL_ENC_UTF_8);
			addFolder(zip, path, name);
		} else {
			zip_source_t *source = zip_source_file(zip, path, 0, -1);
			if (source != NULL && zip_file_add(zip, name, source, ZIP_FL_ENC_UTF_8) < 0)
				zip_source_free(source);
		}
	}
	closedir(d);
}

/* Archives the app (with its documents unless ApplicationOnly; only them for DocumentsOnly) and
 * uninstalls it unless SkipUninstall. */
static int archive(const char *id, plist_t options, ProgressCallback callback, void *context, const char **error)
{
	char path[4096], container[4096];
	struct stat st;
	const char *type = string(options, "ArchiveType");
	uint8_t skipUninstall = 1;
	plist_t skip = plist_dict_get_item(options, "SkipUninstall");
	if (skip != NULL)
		plist_get_bool_val(skip, &skipUninstall);
	pthread_mutex_lock(&mdLock);
	plist_t app = id != NULL ? plist_dict_get_item(mdApps(), id) : NULL;
	*error = app == NULL ? "APIInternalError" : stat(archivePath(path, id), &st) == 0 ? "AlreadyArchived" : NULL;
	if (*error != NULL) {
		pthread_mutex_unlock(&mdLock);
		return strcmp(*error, "AlreadyArchived") == 0 ? ERR_ALREADY_ARCHIVED : MD_ERR_APP_NOT_FOUND;
	}
	char dir[4096];
	snprintf(dir, sizeof dir, "%s", path);
	*strrchr(dir, '/') = 0;
	mdMakeDirs(dir);
	int zipError = 0;
	zip_t *zip = zip_open(path, ZIP_CREATE | ZIP_TRUNCATE, &zipError);
	char *xml = NULL;
	uint32_t length = 0;
	plist_to_xml(app, &xml, &length);
	zip_file_add(zip, "Info.plist", zip_source_buffer(zip, xml, length, 0), ZIP_FL_ENC_UTF_8);
	if (type == NULL || strcmp(type, "ApplicationOnly") != 0)
		addFolder(zip, mdPath(container, "containers", id), "Container");
	if (callback != NULL) {
		CFTypeRef info = CFStandInFromPlist(status("ArchivingApplication", 50));
		callback(info, context);
		CFRelease(info);
	}
	zip_close(zip);
	free(xml);
	if (!skipUninstall && string(app, "ApplicationType") != NULL && strcmp(string(app, "ApplicationType"), "User") == 0) {
		plist_dict_remove_item(mdApps(), id);
		mdSave("apps.plist");
	}
	pthread_mutex_unlock(&mdLock);
	if (callback != NULL) {
		CFTypeRef info = CFStandInFromPlist(status("Complete", 100));
		callback(info, context);
		CFRelease(info);
	}
	return 0;
}

static plist_t lookupArchives(void)
{
	char dir[4096];
	plist_t result = plist_new_dict();
	DIR *d = opendir(mdMediaPath(dir, "PublicStaging"));
	for (struct dirent *e = d != NULL ? readdir(d) : NULL; e != NULL; e = readdir(d)) {
		size_t n = strlen(e->d_name);
		char path[4096], id[4096];
		if (n <= 4 || strcmp(e->d_name + n - 4, ".zip") != 0)
			continue;
		snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
		snprintf(id, sizeof id, "%.*s", (int)(n - 4), e->d_name);
		int error = 0;
		zip_t *zip = zip_open(path, ZIP_RDONLY, &error);
		zip_stat_t st;
		if (zip != NULL && zip_stat(zip, "Info.plist", 0, &st) == 0) {
			zip_file_t *file = zip_fopen(zip, "Info.plist", 0);
			char *bytes = malloc(st.size + 1);
			plist_t info = file != NULL && zip_fread(file, bytes, st.size) == (zip_int64_t)st.size ? parsePlist(bytes, st.size) : NULL;
			if (info != NULL)
				plist_dict_set_item(result, id, info);
			free(bytes);
			if (file != NULL)
				zip_fclose(file);
		}
		if (zip != NULL)
			zip_close(zip);
	}
	if (d != NULL)
		closedir(d);
	return result;
}

static int removeArchive(const char *id)
{
	char path[4096];
	return id != NULL && unlink(archivePath(path, id)) == 0 ? 0 : MD_ERR_APP_NOT_FOUND;
}

/* Puts the archived app back, with its documents, and drops the archive. */
static const char *restore(const char *id)
{
	char path[4096], target[4096];
	int error = 0;
	zip_t *zip = id != NULL ? zip_open(archivePath(path, id), ZIP_RDONLY, &error) : NULL;
	if (zip == NULL)
		return "APIInternalError";
	pthread_mutex_lock(&mdLock);
	for (zip_int64_t i = 0; i < zip_get_num_entries(zip, 0); i++) {
		zip_stat_t st;
		if (zip_stat_index(zip, i, 0, &st) != 0)
			continue;
		zip_file_t *file = zip_fopen_index(zip, i, 0);
		char *bytes = malloc(st.size + 1);
		int read = file != NULL && zip_fread(file, bytes, st.size) == (zip_int64_t)st.size;
		if (read && strcmp(st.name, "Info.plist") == 0) {
			plist_t app = parsePlist(bytes, st.size);
			if (app != NULL) {
				plist_dict_set_item(mdApps(), id, app);
				mdSave("apps.plist");
			}
		} else if (read && strncmp(st.name, "Container/", 10) == 0 && st.name[strlen(st.name) - 1] != '/') {
			char rest[4096];
			snprintf(rest, sizeof rest, "%s/%s", id, st.name + 10);
			mdPath(target, "containers", rest);
			char dir[4096];
			snprintf(dir, sizeof dir, "%s", target);
			*strrchr(dir, '/') = 0;
			mdMakeDirs(dir);
			FILE *out = fopen(target, "wb");
			if (out != NULL) {
				fwrite(bytes, 1, st.size, out);
				fclose(out);
			}
		}
		free(bytes);
		if (file != NULL)
			zip_fclose(file);
	}
	zip_close(zip);
	unlink(path);
	pthread_mutex_unlock(&mdLock);
	return NULL;
}

/* The installation_proxy conversation: requests until the socket closes. */
void mdServeInstallationProxy(int fd)
{
	plist_t request;
	while ((request = mdReceive(fd)) != NULL) {
		const char *command = string(request, "Command"), *error = "UnknownCommand";
		const char *id = string(request, "ApplicationIdentifier");
		if (command == NULL) {
		} else if (strcmp(command, "Install") == 0 || strcmp(command, "Upgrade") == 0) {
			error = install(request, fd);
		} else if (strcmp(command, "Uninstall") == 0) {
			error = uninstall(id);
		} else if (strcmp(command, "Archive") == 0) {
			archive(id, plist_dict_get_item(request, "ClientOptions"), NULL, NULL, &error);
		} else if (strcmp(command, "RemoveArchive") == 0) {
			error = removeArchive(id) == 0 ? NULL : "APIInternalError";
		} else if (strcmp(command, "Restore") == 0) {
			error = restore(id);
		} else if (strcmp(command, "LookupArchives") == 0) {
			plist_t reply = status("Complete", -1);
			plist_dict_set_item(reply, "LookupResult", lookupArchives());
			mdSend(fd, reply);
			error = "";
		}
		if (error == NULL)
			mdSend(fd, status("Complete", 100));
		else if (error[0] != 0)
			mdSend(fd, failure(error, command != NULL ? command : "no command"));
		plist_free(request);
	}
}

/* ---- the AMDevice app calls ---- */
int AMDeviceLookupApplicationArchives(void *device, CFTypeRef options, CFTypeRef *result)
{
	if (result == NULL || AMDeviceConnect(device) != 0)
		return MD_ERR_NOT_CONNECTED;
	plist_t found = lookupArchives();
	*result = CFStandInFromPlist(found);
	plist_free(found);
	return 0;
}

int AMDeviceArchiveApplication(intptr_t socket, CFTypeRef bundleId, CFTypeRef options, ProgressCallback callback, void *context)
{
	char *id = CFStandInStringUTF8(bundleId);
	plist_t optionNode = options != NULL ? CFStandInToPlist(options) : NULL;
	const char *error = NULL;
	int result = archive(id, optionNode, callback, context, &error);
	plist_free(optionNode);
	free(id);
	return result;
}

int AMDeviceRemoveApplicationArchive(intptr_t socket, CFTypeRef bundleId, CFTypeRef options, ProgressCallback callback, void *context)
{
	char *id = CFStandInStringUTF8(bundleId);
	int result = removeArchive(id);
	free(id);
	if (result == 0 && callback != NULL) {
		CFTypeRef info = CFStandInFromPlist(status("Complete", 100));
		callback(info, context);
		CFRelease(info);
	}
	return result;
}

/* Copies the local file a file URL names into the folder the code installs from, telling the
 * progress in steps. */
int AMDeviceSecureTransferPath(void *unused, void *device, CFTypeRef url, CFTypeRef options, ProgressCallback callback, void *context)
{
	char *local = CFStandInURLPath(url), target[4096], dir[4096];
	FILE *in = local != NULL ? fopen(local, "rb") : NULL;
	if (AMDeviceConnect(device) != 0 || in == NULL) {
		free(local);
		if (in != NULL)
			fclose(in);
		return in == NULL ? MD_ERR_INVALID_ARG : MD_ERR_NOT_CONNECTED;
	}
	const char *name = strrchr(local, '/') != NULL ? strrchr(local, '/') + 1 : local;
	snprintf(dir, sizeof dir, "com.apple.nptest.follow.osvicnaksndwoad/%s", name);
	mdMediaPath(target, dir);
	snprintf(dir, sizeof dir, "%s", target);
	*strrchr(dir, '/') = 0;
	mdMakeDirs(dir);
	FILE *out = fopen(target, "wb");
	fseek(in, 0, SEEK_END);
	long total = ftell(in), done = 0;
	fseek(in, 0, SEEK_SET);
	char buffer[65536];
	size_t n;
	int lastPercent = -1;
	while (out != NULL && (n = fread(buffer, 1, sizeof buffer, in)) > 0) {
		fwrite(buffer, 1, n, out);
		done += (long)n;
		int percent = total > 0 ? (int)(done * 100 / total) : 100;
		if (callback != NULL && percent / 10 != lastPercent / 10) {
			lastPercent = percent;
			CFTypeRef info = CFStandInFromPlist(status("CopyingFile", percent));
			callback(info, context);
			CFRelease(info);
		}
	}
	fclose(in);
	if (out != NULL)
		fclose(out);
	free(local);
	return out != NULL ? 0 : MD_ERR_UNDEFINED;
}
