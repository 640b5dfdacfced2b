/* The sync service (com.apple.atc) of the iTunesMobileDevice.dll stand-in, and the native sync-data
 * function the code resolves from this library. After the host has written a data class's metadata,
 * the device asks for every asset the metadata names (any "AssetID" value in it) that its folder for
 * that class does not hold yet; the host sends them over AFC and tells each result. */
#include "MobileDevice.h"
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

static const char *metadataFile(const char *dataClass, int anchor, char *out)
{
	if (strcmp(dataClass, "Ringtone") == 0 || strcmp(dataClass, "VoiceMemo") == 0)
		snprintf(out, 4096, "Media/Ringtones/Sync_%010X.plist", anchor);
	else if (strcmp(dataClass, "Book") == 0)
		snprintf(out, 4096, "Media/Books/Sync.plist");
	else if (strcmp(dataClass, "Application") == 0)
		snprintf(out, 4096, "iTunes_Control/Sync/Applications");
	else if (strcmp(dataClass, "Photo") == 0)
		snprintf(out, 4096, "PhotoData/Sync/Info.plist");
	else
		snprintf(out, 4096, "Media/Sync_%010X.plist", anchor);
	return out;
}

static const char *assetFolder(const char *dataClass)
{
	return strcmp(dataClass, "Ringtone") == 0 ? "Media/Ringtones/" : strcmp(dataClass, "VoiceMemo") == 0 ? "Media/Voice Memos/Recordings/"
		: strcmp(dataClass, "Book") == 0 ? "Media/.Book Downloads/" : strcmp(dataClass, "Application") == 0 ? "ApplicationArchives/"
		: strcmp(dataClass, "Photo") == 0 ? "PhotoData/Sync/" : "Media/Downloads/";
}

static void collectAssetIds(plist_t node, plist_t ids)
{
	if (plist_get_node_type(node) == PLIST_DICT) {
		plist_dict_iter it = NULL;
		char *key = NULL;
		plist_t value = NULL;
		plist_dict_new_iter(node, &it);
		for (plist_dict_next_item(node, it, &key, &value); key != NULL; plist_dict_next_item(node, it, &key, &value)) {
			if (strcmp(key, "AssetID") == 0 && plist_get_node_type(value) == PLIST_STRING)
				plist_array_append_item(ids, plist_copy(value));
			else
				collectAssetIds(value, ids);
			free(key);
			key = NULL;
		}
		free(it);
	} else if (plist_get_node_type(node) == PLIST_ARRAY) {
		for (uint32_t i = 0; i < plist_array_get_size(node); i++)
			collectAssetIds(plist_array_get_item(node, i), ids);
	}
}

/* The assets the written metadata names that the device lacks. */
static plist_t missingAssets(const char *dataClass, int anchor)
{
	char name[4096], path[4096];
	plist_t ids = plist_new_array(), missing = plist_new_array();
	plist_t metadata = mdReadPlistFile(mdMediaPath(path, metadataFile(dataClass, anchor, name)));
	if (metadata != NULL)
		collectAssetIds(metadata, ids);
	for (uint32_t i = 0; i < plist_array_get_size(ids); i++) {
		const char *id = plist_get_string_ptr(plist_array_get_item(ids, i), NULL);
		struct stat st;
		snprintf(name, sizeof name, "%s%s", assetFolder(dataClass), id);
		if (stat(mdMediaPath(path, name), &st) != 0)
			plist_array_append_item(missing, plist_new_string(id));
	}
	plist_free(ids);
	plist_free(metadata);
	return missing;
}

static plist_t message(const char *command, plist_t params)
{
	plist_t m = plist_new_dict();
	plist_dict_set_item(m, "Command", plist_new_string(command));
	plist_dict_set_item(m, "Params", params != NULL ? params : plist_new_dict());
	return m;
}

static uint64_t folderSize(const char *path)
{
	struct stat st;
	uint64_t total = 0;
	if (lstat(path, &st) != 0)
		return 0;
	if (!S_ISDIR(st.st_mode))
		return (uint64_t)st.st_size;
	DIR *d = opendir(path);
	for (struct dirent *e = d != NULL ? readdir(d) : NULL; e != NULL; e = readdir(d)) {
		char child[4096];
		if (strcmp(e->d_name, ".") != 0 && strcmp(e->d_name, "..") != 0) {
			snprintf(child, sizeof child, "%s/%s", path, e->d_name);
			total += folderSize(child);
		}
	}
	if (d != NULL)
		closedir(d);
	return total;
}

static plist_t usage(const char *folder)
{
	char path[4096];
	plist_t d = plist_new_dict();
	plist_dict_set_item(d, "TotalDataCapacity", plist_new_uint(folderSize(mdMediaPath(path, folder))));
	return d;
}

/* Disk use by media kind, from the sizes of the media folders. */
static plist_t diskUsage(void)
{
	plist_t params = plist_new_dict(), internal = usage(""), video = plist_new_dict(), books = plist_new_dict();
	plist_dict_set_item(internal, "Count", plist_new_uint(1));
	plist_dict_set_item(params, "InternalDisk", internal);
	plist_dict_set_item(params, "Audio", usage("Media/Downloads"));
	plist_dict_set_item(video, "CameraRoll", usage("DCIM"));
	plist_dict_set_item(video, "Video", usage("Media/Recordings"));
	plist_dict_set_item(params, "Video", video);
	plist_dict_set_item(books, "Books", usage("Books"));
	plist_dict_set_item(books, "Ringtones", usage("Media/Ringtones"));
	plist_dict_set_item(books, "VoiceMemos", usage("Media/Voice Memos"));
	plist_dict_set_item(params, "Books", books);
	return params;
}

static const char *command(plist_t m)
{
	plist_t node = plist_dict_get_item(m, "Command");
	return node != NULL && plist_get_node_type(node) == PLIST_STRING ? plist_get_string_ptr(node, NULL) : "";
}

void mdServeSync(int fd)
{
	plist_t request;
	char dataClass[256] = "Media";
	int failures = 0;
	while ((request = mdReceive(fd)) != NULL) {
		plist_t params = plist_dict_get_item(request, "Params");
		const char *c = command(request);
		if (strcmp(c, "QueryDiskUsage") == 0) {
			mdSend(fd, message("DiskUsage", diskUsage()));
		} else if (strcmp(c, "RequestingSync") == 0) {
			plist_t classes = plist_dict_get_item(params, "DataClasses");
			plist_t first = plist_array_get_item(classes, 0);
			snprintf(dataClass, sizeof dataClass, "%s", first != NULL ? plist_get_string_ptr(first, NULL) : "Media");
			uint64_t anchor = 0;
			plist_t anchors = plist_dict_get_item(mdDeviceState(), "SyncAnchors");
			if (plist_dict_get_item(anchors, dataClass) != NULL)
				plist_get_uint_val(plist_dict_get_item(anchors, dataClass), &anchor);
			plist_t reply = plist_new_dict(), known = plist_new_dict();
			plist_dict_set_item(known, dataClass, plist_new_uint(anchor));
			plist_dict_set_item(reply, "DataClassAnchors", known);
			failures = 0;
			mdSend(fd, message("ReadyForSync", reply));
		} else if (strcmp(c, "FinishedSyncingMetadata") == 0) {
			uint64_t anchor = 0;
			plist_get_uint_val(plist_dict_get_item(params, "SyncAnchor"), &anchor);
			pthread_mutex_lock(&mdLock);
			plist_t anchors = plist_dict_get_item(mdDeviceState(), "SyncAnchors");
			if (anchors == NULL) {
				anchors = plist_new_dict();
				plist_dict_set_item(mdDeviceState(), "SyncAnchors", anchors);
			}
			plist_dict_set_item(anchors, dataClass, plist_new_uint(anchor));
			mdSave("device.plist");
			pthread_mutex_unlock(&mdLock);
			plist_t reply = plist_new_dict();
			plist_dict_set_item(reply, "AssetIDs", missingAssets(dataClass, (int)anchor));
			mdSend(fd, message("AssetManifest", reply));
		} else if (strcmp(c, "FileError") == 0) {
			failures++;
		} else if (strcmp(c, "AssetManifestComplete") == 0) {
			mdSend(fd, message(failures == 0 ? "SyncFinished" : "SyncFailed", NULL));
		}
		plist_free(request);
	}
}

/* Turns a data class's metadata (a property list) into the device's database buffer: a header line
 * naming the class and the metadata as XML. 0 is success; the buffer stays until the next call. */
int PrepareSyncData(int dataClass, const char *metadata, int length, char **output, int *outputLength)
{
	static char *last;
	plist_t root = NULL;
	if (metadata == NULL || length <= 0 || output == NULL || outputLength == NULL)
		return -1;
	plist_from_memory(metadata, (uint32_t)length, &root);
	if (root == NULL)
		return -1;
	char *xml = NULL;
	uint32_t xmlLength = 0;
	plist_to_xml(root, &xml, &xmlLength);
	plist_free(root);
	free(last);
	last = malloc(xmlLength + 64);
	int header = snprintf(last, 64, "SyncData DataClass=%d\n", dataClass);
	memcpy(last + header, xml, xmlLength);
	free(xml);
	*output = last;
	*outputLength = header + (int)xmlLength;
	return 0;
}
