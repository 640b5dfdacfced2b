/* Stand-in for Apple's iTunesMobileDevice.dll with ONE simulated iPhone behind it: a plain stand-in,
 * not Apple's library. The device's state lives in the folder named by the environment variable
 * MILELIA_DEVICE (a copy of stubs/device-template): lockdown.plist (lockdown domains and values),
 * device.plist (pairing, passcode, recovery mode), apps.plist (installed apps), root/ (its files).
 * Device arrivals and departures are told to the subscribed callbacks from a thread of its own.
 * Services run over socket pairs whose far end this library serves (Services.c); AFC works on the
 * files under root/ (Afc.c). Its values are made with the CoreFoundation stand-in. */
#include "MobileDevice.h"
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <unistd.h>

pthread_mutex_t mdLock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
char mdStateDir[4096];

/* The handles the code gets: the normal device and the recovery-mode device. The recovery one is
 * read by the code at offset 0x58 for its ECID. */
typedef struct Device {
	uint8_t reserved[0x58];
	int64_t ecid;
	int present;
} Device;

static Device normalDevice, recoveryDevice;
static plist_t lockdown, deviceState, apps;
static int plugged = 1;

typedef struct { void *device; uint32_t msg; } NotificationInfo;
static void (*deviceCallback)(NotificationInfo *);
static void (*recoveryConnected)(void *), (*recoveryDisconnected)(void *);
static int subscription;

/* ---- the state folder ---- */
char *mdPath(char *out, const char *top, const char *rest)
{
	snprintf(out, 4096, "%s/%s%s%s", mdStateDir, top, rest != NULL && rest[0] != '/' && rest[0] ? "/" : "", rest != NULL ? rest : "");
	return out;
}

plist_t mdReadPlistFile(const char *path)
{
	plist_t root = NULL;
	FILE *file = fopen(path, "rb");
	if (file == NULL)
		return NULL;
	fseek(file, 0, SEEK_END);
	long length = ftell(file);
	fseek(file, 0, SEEK_SET);
	char *bytes = malloc(length + 1);
	if (length > 0 && fread(bytes, 1, length, file) == (size_t)length)
		plist_from_memory(bytes, (uint32_t)length, &root);
	free(bytes);
	fclose(file);
	return root;
}

void mdMakeDirs(char *path)
{
	for (char *p = path + 1; *p; p++)
		if (*p == '/') {
			*p = 0;
			mkdir(path, 0755);
			*p = '/';
		}
	mkdir(path, 0755);
}

char *mdMediaPath(char *out, const char *path)
{
	char rest[4096];
	snprintf(rest, sizeof rest, "/private/var/mobile/Media/%s", path[0] == '/' ? path + 1 : path);
	return mdPath(out, "root", rest);
}

static plist_t readPlist(const char *name)
{
	char path[4096];
	plist_t root = mdReadPlistFile(mdPath(path, name, NULL));
	return root != NULL ? root : plist_new_dict();
}

void mdSave(const char *name)
{
	plist_t node = strcmp(name, "lockdown.plist") == 0 ? lockdown : strcmp(name, "apps.plist") == 0 ? apps : deviceState;
	char path[4096], *xml = NULL;
	uint32_t length = 0;
	plist_to_xml(node, &xml, &length);
	FILE *file = fopen(mdPath(path, name, NULL), "wb");
	if (file != NULL) {
		fwrite(xml, 1, length, file);
		fclose(file);
	}
	free(xml);
}

static void loadState(const char *dir)
{
	if (dir != NULL)
		snprintf(mdStateDir, sizeof mdStateDir, "%s", dir);
	else if (mdStateDir[0] == 0 && getenv("MILELIA_DEVICE") != NULL)
		snprintf(mdStateDir, sizeof mdStateDir, "%s", getenv("MILELIA_DEVICE"));
	if (lockdown != NULL && dir == NULL)
		return;
	plist_free(lockdown);
	plist_free(deviceState);
	plist_free(apps);
	lockdown = readPlist("lockdown.plist");
	deviceState = readPlist("device.plist");
	apps = readPlist("apps.plist");
	uint64_t ecid = 0;
	plist_t node = plist_dict_get_item(plist_dict_get_item(lockdown, ""), "UniqueChipID");
	if (node != NULL)
		plist_get_uint_val(node, &ecid);
	normalDevice.ecid = recoveryDevice.ecid = (int64_t)ecid;
	/* The folders every device's media folder has. */
	char path[4096];
	mdMakeDirs(mdMediaPath(path, "iTunes_Control/Sync/Media"));
}

plist_t mdLockdown(void) { loadState(NULL); return lockdown; }
plist_t mdDeviceState(void) { loadState(NULL); return deviceState; }
plist_t mdApps(void) { loadState(NULL); return apps; }

int mdFlag(const char *key)
{
	uint8_t value = 0;
	plist_t node = plist_dict_get_item(mdDeviceState(), key);
	if (node != NULL)
		plist_get_bool_val(node, &value);
	return value;
}

void mdSetFlag(const char *key, int value)
{
	plist_dict_set_item(mdDeviceState(), key, plist_new_bool(value != 0));
	mdSave("device.plist");
}

const char *mdIdentity(const char *key)
{
	plist_t node = plist_dict_get_item(plist_dict_get_item(mdLockdown(), ""), key);
	return node != NULL && plist_get_node_type(node) == PLIST_STRING ? plist_get_string_ptr(node, NULL) : "";
}

static int recoveryMode(void) { return mdFlag("Recovery"); }

/* ---- arrivals and departures, told from the event thread in order ---- */
enum { ARRIVE_NORMAL, LEAVE_NORMAL, ARRIVE_RECOVERY, LEAVE_RECOVERY };
static int queue[64], queueHead, queueTail;
static pthread_cond_t queueSignal = PTHREAD_COND_INITIALIZER;
static pthread_t eventThread;
static int eventThreadStarted;

/* Each event is told from a thread of its own, which ends after the call, so that the runtime
 * the callbacks run in does not keep a thread of this library. */
static void *deliverOne(void *arg)
{
	int event = (int)(intptr_t)arg;
	pthread_mutex_lock(&mdLock);
	void (*device)(NotificationInfo *) = deviceCallback;
	void (*recoveryIn)(void *) = recoveryConnected, (*recoveryOut)(void *) = recoveryDisconnected;
	pthread_mutex_unlock(&mdLock);
	NotificationInfo info = { &normalDevice, event == ARRIVE_NORMAL ? 1 : 2 };
	switch (event) {
	case ARRIVE_NORMAL:
	case LEAVE_NORMAL:
		normalDevice.present = event == ARRIVE_NORMAL;
		if (device != NULL)
			device(&info);
		break;
	case ARRIVE_RECOVERY:
		recoveryDevice.present = 1;
		if (recoveryIn != NULL)
			recoveryIn(&recoveryDevice);
		break;
	case LEAVE_RECOVERY:
		recoveryDevice.present = 0;
		if (recoveryOut != NULL)
			recoveryOut(&recoveryDevice);
		break;
	}
	return NULL;
}

static void *deliverEvents(void *unused)
{
	for (;;) {
		pthread_mutex_lock(&mdLock);
		while (queueHead == queueTail)
			pthread_cond_wait(&queueSignal, &mdLock);
		int event = queue[queueHead++ % 64];
		pthread_mutex_unlock(&mdLock);
		usleep(20000);
		pthread_t thread;
		pthread_create(&thread, NULL, deliverOne, (void *)(intptr_t)event);
		pthread_join(thread, NULL);
	}
	return NULL;
}

static void post(int event)
{
	pthread_mutex_lock(&mdLock);
	if (!eventThreadStarted) {
		eventThreadStarted = 1;
		pthread_create(&eventThread, NULL, deliverEvents, NULL);
		pthread_detach(eventThread);
	}
	queue[queueTail++ % 64] = event;
	pthread_cond_signal(&queueSignal);
	pthread_mutex_unlock(&mdLock);
}

int AMDeviceNotificationSubscribe(void (*callback)(NotificationInfo *), uint32_t unused, uint32_t unused2, void *unknown, void **notification)
{
	pthread_mutex_lock(&mdLock);
	loadState(NULL);
	deviceCallback = callback;
	if (notification != NULL)
		*notification = &subscription;
	if (plugged && !recoveryMode())
		post(ARRIVE_NORMAL);
	pthread_mutex_unlock(&mdLock);
	return 0;
}

int AMDeviceNotificationUnsubscribe(void *notification)
{
	deviceCallback = NULL;
	return 0;
}

int AMRestoreRegisterForDeviceNotifications(void *dfuConnect, void (*recoveryConnect)(void *), void *dfuDisconnect, void (*recoveryDisconnect)(void *), uint32_t unknown, void *userInfo)
{
	pthread_mutex_lock(&mdLock);
	loadState(NULL);
	recoveryConnected = recoveryConnect;
	recoveryDisconnected = recoveryDisconnect;
	if (plugged && recoveryMode())
		post(ARRIVE_RECOVERY);
	pthread_mutex_unlock(&mdLock);
	return 0;
}

/* Test controls: the cable. Plugging in may first load another state folder. */
void MDStandInUnplug(void)
{
	pthread_mutex_lock(&mdLock);
	if (plugged)
		post(recoveryMode() ? LEAVE_RECOVERY : LEAVE_NORMAL);
	plugged = 0;
	pthread_mutex_unlock(&mdLock);
}

void MDStandInPlug(const char *stateDir)
{
	pthread_mutex_lock(&mdLock);
	if (stateDir != NULL)
		loadState(stateDir);
	if (!plugged)
		post(recoveryMode() ? ARRIVE_RECOVERY : ARRIVE_NORMAL);
	plugged = 1;
	pthread_mutex_unlock(&mdLock);
}

/* ---- the lockdown connection ---- */
static int usable(void *device) { return device == &normalDevice && normalDevice.present && plugged; }

int AMDeviceRetain(void *device) { return 0; }
int AMDeviceRelease(void *device) { return 0; }
int AMDeviceConnect(void *device) { return usable(device) ? 0 : MD_ERR_NOT_CONNECTED; }
int AMDeviceDisconnect(void *device) { return 0; }
int AMDeviceIsPaired(void *device) { return usable(device) && mdFlag("Paired"); }
int AMDeviceValidatePairing(void *device) { return !usable(device) ? MD_ERR_NOT_CONNECTED : mdFlag("Paired") ? 0 : MD_ERR_INVALID_HOST_ID; }
int AMDeviceStartSession(void *device) { return !usable(device) ? MD_ERR_NOT_CONNECTED : mdFlag("Paired") ? 0 : MD_ERR_INVALID_HOST_ID; }
int AMDeviceStopSession(void *device) { return 0; }
int AMDeviceGetInterfaceType(void *device) { return 1; }

int AMDeviceGetConnectionID(void *device)
{
	uint64_t id = 1;
	plist_t node = plist_dict_get_item(mdDeviceState(), "ConnectionID");
	if (node != NULL)
		plist_get_uint_val(node, &id);
	return (int)id;
}

CFTypeRef AMDeviceCopyDeviceIdentifier(void *device)
{
	return CFStringCreateWithCString(NULL, mdIdentity("UniqueDeviceID"), kCFStringEncodingUTF8);
}

/* The host's pair record, where the code reads it: its host id is the 64-bit value at 0x9ae. */
static void writePairRecord(void)
{
	char dir[4096], path[4096];
	const char *config = getenv("XDG_CONFIG_HOME");
	snprintf(dir, sizeof dir, "%s%s/Apple Computer/Lockdown", config != NULL ? config : getenv("HOME"), config != NULL ? "" : "/.config");
	mdMakeDirs(dir);
	uint8_t hostId[0x9c0] = { 0 };
	char host[256] = "host";
	gethostname(host, sizeof host);
	uint64_t hash = 1469598103934665603ULL;
	for (const char *p = host; *p; p++)
		hash = (hash ^ (uint8_t)*p) * 1099511628211ULL;
	memcpy(hostId + 0x9ae, &hash, sizeof hash);
	plist_t record = plist_new_dict(), inner = plist_new_dict();
	plist_dict_set_item(inner, "HostID", plist_new_data((const char *)hostId, sizeof hostId));
	plist_dict_set_item(record, "PairRecord", inner);
	char *xml = NULL;
	uint32_t length = 0;
	plist_to_xml(record, &xml, &length);
	snprintf(path, sizeof path, "%s/PairRecord.plist", dir);
	FILE *file = fopen(path, "wb");
	if (file != NULL) {
		fwrite(xml, 1, length, file);
		fclose(file);
	}
	free(xml);
	plist_free(record);
}

/* A device with a passcode (or one waiting for "Trust") refuses to pair. */
int AMDevicePair(void *device)
{
	if (!usable(device))
		return MD_ERR_NOT_CONNECTED;
	if (mdFlag("PasswordProtected"))
		return MD_ERR_PASSWORD_PROTECTED;
	pthread_mutex_lock(&mdLock);
	mdSetFlag("Paired", 1);
	writePairRecord();
	pthread_mutex_unlock(&mdLock);
	return 0;
}

int AMDeviceUnpair(void *device)
{
	if (!usable(device))
		return MD_ERR_NOT_CONNECTED;
	mdSetFlag("Paired", 0);
	return 0;
}

/* ---- lockdown values: a NULL domain is the identity domain "" ---- */
static char *domainName(CFTypeRef domain)
{
	char *name = CFStandInStringUTF8(domain);
	return name != NULL ? name : strdup("");
}

CFTypeRef AMDeviceCopyValue(void *device, CFTypeRef domain, CFTypeRef key)
{
	if (!usable(device))
		return NULL;
	pthread_mutex_lock(&mdLock);
	char *name = domainName(domain), *keyName = CFStandInStringUTF8(key);
	plist_t node = plist_dict_get_item(mdLockdown(), name);
	if (node != NULL && keyName != NULL)
		node = plist_dict_get_item(node, keyName);
	CFTypeRef value = node != NULL ? CFStandInFromPlist(node) : NULL;
	free(name);
	free(keyName);
	pthread_mutex_unlock(&mdLock);
	return value;
}

int AMDeviceSetValue(void *device, CFTypeRef domain, CFTypeRef key, CFTypeRef value)
{
	plist_t node = value != NULL ? CFStandInToPlist(value) : NULL;
	char *keyName = CFStandInStringUTF8(key);
	if (!usable(device) || node == NULL || keyName == NULL) {
		plist_free(node);
		free(keyName);
		return usable(device) ? MD_ERR_INVALID_ARG : MD_ERR_NOT_CONNECTED;
	}
	pthread_mutex_lock(&mdLock);
	char *name = domainName(domain);
	plist_t domainNode = plist_dict_get_item(mdLockdown(), name);
	if (domainNode == NULL) {
		domainNode = plist_new_dict();
		plist_dict_set_item(lockdown, name, domainNode);
	}
	plist_dict_set_item(domainNode, keyName, node);
	mdSave("lockdown.plist");
	free(name);
	free(keyName);
	pthread_mutex_unlock(&mdLock);
	return 0;
}

int AMDeviceRemoveValue(void *device, CFTypeRef domain, CFTypeRef key)
{
	if (!usable(device))
		return MD_ERR_NOT_CONNECTED;
	pthread_mutex_lock(&mdLock);
	char *name = domainName(domain), *keyName = CFStandInStringUTF8(key);
	plist_t domainNode = plist_dict_get_item(mdLockdown(), name);
	if (domainNode != NULL && keyName != NULL)
		plist_dict_remove_item(domainNode, keyName);
	else if (domainNode != NULL)
		plist_dict_remove_item(lockdown, name);
	mdSave("lockdown.plist");
	free(name);
	free(keyName);
	pthread_mutex_unlock(&mdLock);
	return 0;
}

static int setActivationState(void *device, const char *state)
{
	if (!usable(device))
		return MD_ERR_NOT_CONNECTED;
	pthread_mutex_lock(&mdLock);
	plist_dict_set_item(plist_dict_get_item(mdLockdown(), ""), "ActivationState", plist_new_string(state));
	mdSave("lockdown.plist");
	pthread_mutex_unlock(&mdLock);
	mdPostNotification("com.apple.mobile.lockdown_cache.activation_state");
	return 0;
}

/* Activation takes a record (a dictionary); deactivation drops the activation. */
int AMDeviceActivate(void *device, CFTypeRef record)
{
	return CFGetTypeID(record) != kCFDictionaryTypeID ? MD_ERR_INVALID_ARG : setActivationState(device, "Activated");
}

int AMDeviceDeactivate(void *device) { return setActivationState(device, "Unactivated"); }

int AMDeviceSetWirelessBuddyFlags(void *device, int flags)
{
	if (!usable(device))
		return MD_ERR_NOT_CONNECTED;
	pthread_mutex_lock(&mdLock);
	plist_dict_set_item(mdDeviceState(), "WirelessBuddyFlags", plist_new_uint((uint64_t)flags));
	mdSave("device.plist");
	pthread_mutex_unlock(&mdLock);
	return 0;
}

/* ---- recovery mode ---- */
int AMDeviceEnterRecovery(void *device)
{
	if (!usable(device))
		return MD_ERR_NOT_CONNECTED;
	pthread_mutex_lock(&mdLock);
	mdSetFlag("Recovery", 1);
	post(LEAVE_NORMAL);
	post(ARRIVE_RECOVERY);
	pthread_mutex_unlock(&mdLock);
	return 0;
}

CFTypeRef AMRecoveryModeDeviceCopySerialNumber(void *device)
{
	return device == &recoveryDevice ? CFStringCreateWithCString(NULL, mdIdentity("SerialNumber"), kCFStringEncodingUTF8) : NULL;
}

CFTypeRef AMRecoveryModeDeviceCopyIMEI(void *device)
{
	return device == &recoveryDevice ? CFStringCreateWithCString(NULL, mdIdentity("InternationalMobileEquipmentIdentity"), kCFStringEncodingUTF8) : NULL;
}

/* The product code is the pointer's value itself. */
void *AMRecoveryModeDeviceGetProductType(void *device)
{
	uint64_t code = 0;
	plist_t node = plist_dict_get_item(mdDeviceState(), "RecoveryProductType");
	if (node != NULL && device == &recoveryDevice)
		plist_get_uint_val(node, &code);
	return (void *)(uintptr_t)code;
}

int AMRecoveryModeDeviceSetAutoBoot(void *device, uint8_t state)
{
	if (device != &recoveryDevice || !recoveryDevice.present)
		return MD_ERR_NOT_CONNECTED;
	mdSetFlag("AutoBoot", state);
	return 0;
}

/* A reboot leaves and comes back: a recovery device boots normally when auto-boot is on. */
int AMRecoveryModeDeviceReboot(void *device)
{
	pthread_mutex_lock(&mdLock);
	int result = 0;
	if (device == &recoveryDevice && recoveryDevice.present) {
		post(LEAVE_RECOVERY);
		if (mdFlag("AutoBoot"))
			mdSetFlag("Recovery", 0);
		post(mdFlag("AutoBoot") ? ARRIVE_NORMAL : ARRIVE_RECOVERY);
	} else if (usable(device)) {
		post(LEAVE_NORMAL);
		post(ARRIVE_NORMAL);
	} else {
		result = MD_ERR_NOT_CONNECTED;
	}
	pthread_mutex_unlock(&mdLock);
	return result;
}

CFTypeRef AMDCopyErrorText(int code)
{
	const char *text;
	switch (code) {
	case 0: text = "Success"; break;
	case MD_ERR_INVALID_ARG: text = "An invalid argument was given"; break;
	case MD_ERR_NOT_CONNECTED: text = "The device is not connected"; break;
	case MD_ERR_PASSWORD_PROTECTED: text = "The device is locked with a passcode"; break;
	case MD_ERR_INVALID_HOST_ID: text = "The host is not paired with the device"; break;
	case MD_ERR_SERVICE_PROHIBITED: text = "The service is not available"; break;
	case MD_ERR_APP_NOT_FOUND: text = "The application was not found"; break;
	default: return NULL;
	}
	return CFStringCreateWithCString(NULL, text, kCFStringEncodingUTF8);
}

/* ---- installed apps: filtered by ApplicationType, with the attributes asked for ---- */
plist_t mdLookupApps(const char *type, plist_t returnAttributes)
{
	plist_t result = plist_new_dict();
	plist_dict_iter it = NULL;
	char *id = NULL;
	plist_t app = NULL;
	pthread_mutex_lock(&mdLock);
	plist_dict_new_iter(mdApps(), &it);
	for (plist_dict_next_item(apps, it, &id, &app); id != NULL; plist_dict_next_item(apps, it, &id, &app)) {
		plist_t appType = plist_dict_get_item(app, "ApplicationType");
		if (type == NULL || strcmp(type, "Any") == 0 || (appType != NULL && strcmp(plist_get_string_ptr(appType, NULL), type) == 0)) {
			plist_t copy = plist_copy(app);
			if (returnAttributes != NULL && plist_array_get_size(returnAttributes) > 0) {
				plist_t picked = plist_new_dict();
				for (uint32_t i = 0; i < plist_array_get_size(returnAttributes); i++) {
					const char *name = plist_get_string_ptr(plist_array_get_item(returnAttributes, i), NULL);
					if (name != NULL && plist_dict_get_item(copy, name) != NULL)
						plist_dict_set_item(picked, name, plist_copy(plist_dict_get_item(copy, name)));
				}
				plist_free(copy);
				copy = picked;
			}
			plist_dict_set_item(result, id, copy);
		}
		free(id);
		id = NULL;
	}
	free(it);
	pthread_mutex_unlock(&mdLock);
	return result;
}

int AMDeviceLookupApplications(void *device, CFTypeRef options, CFTypeRef *result)
{
	if (!usable(device) || result == NULL)
		return MD_ERR_NOT_CONNECTED;
	plist_t optionNode = options != NULL ? CFStandInToPlist(options) : NULL;
	plist_t type = plist_dict_get_item(optionNode, "ApplicationType");
	plist_t found = mdLookupApps(type != NULL ? plist_get_string_ptr(type, NULL) : NULL, plist_dict_get_item(optionNode, "ReturnAttributes"));
	*result = CFStandInFromPlist(found);
	plist_free(found);
	plist_free(optionNode);
	return 0;
}

/* ---- services: a socket pair, whose far end this library serves ---- */
typedef struct { int fd, peer; char name[256]; } ServiceStart;

static void *serveThread(void *arg)
{
	ServiceStart *start = arg;
	mdServe(start->fd, start->peer, start->name);
	close(start->fd);
	free(start);
	return NULL;
}

static int startService(void *device, CFTypeRef name, int *near)
{
	char *service = CFStandInStringUTF8(name);
	int pair[2];
	if (!usable(device) || service == NULL || !mdServiceKnown(service) || socketpair(AF_UNIX, SOCK_STREAM, 0, pair) != 0) {
		int known = service != NULL && mdServiceKnown(service);
		free(service);
		return !usable(device) ? MD_ERR_NOT_CONNECTED : known ? MD_ERR_UNDEFINED : MD_ERR_SERVICE_PROHIBITED;
	}
	ServiceStart *start = calloc(1, sizeof(ServiceStart));
	start->fd = pair[1];
	snprintf(start->name, sizeof start->name, "%s", service);
	char root[4096];
	if (strcmp(service, "com.apple.afc") == 0)
		mdSocketSetRoot(pair[0], mdPath(root, "root", "/private/var/mobile/Media"));
	else if (strcmp(service, "com.apple.afc2") == 0 || strcmp(service, "com.apple.mobile.house_arrest") == 0)
		mdSocketSetRoot(pair[0], mdPath(root, "root", NULL));
	start->peer = pair[0];
	mdSocketSetRoot(pair[1], NULL);
	pthread_t thread;
	pthread_create(&thread, NULL, serveThread, start);
	pthread_detach(thread);
	free(service);
	*near = pair[0];
	return 0;
}

int AMDeviceStartService(void *device, CFTypeRef name, intptr_t *socket, void *unknown)
{
	int fd = 0, result = startService(device, name, &fd);
	if (result == 0 && socket != NULL)
		*socket = fd;
	return result;
}

typedef struct { int fd; } ServiceConnection;

int AMDeviceSecureStartService(void *device, CFTypeRef name, void *unknown, void **connection)
{
	int fd = 0, result = startService(device, name, &fd);
	if (result == 0 && connection != NULL) {
		ServiceConnection *c = malloc(sizeof(ServiceConnection));
		c->fd = fd;
		*connection = c;
	}
	return result;
}

intptr_t AMDServiceConnectionGetSocket(void *connection) { return connection != NULL ? ((ServiceConnection *)connection)->fd : 0; }
void *AMDServiceConnectionGetSecureIOContext(void *connection) { return NULL; }
int AFCConnectionSetSecureContext(void *connection, void *context) { return 0; }
