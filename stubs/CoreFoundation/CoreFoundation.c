/* Stand-in for Apple's CoreFoundation.dll, which cannot be had here. It exports the CF calls that
 * this repository's code makes (MileLia's CFConverter, CoreFoundationNativeMethods and the device
 * stand-in), on reference-counted objects of its own; XML and binary property lists are read and
 * written by Debian's libplist. */
#include "CoreFoundation.h"
#include <math.h>
#include <plist/plist.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MAC_EPOCH 978307200.0

#define CF_MAGIC 0x43464f42

typedef struct CFObject {
	int magic;
	int typeId;
	int refCount;
	void (*finalize)(struct CFObject *);
	union {
		struct { uint16_t *chars; CFIndex length; } string;
		struct { int type; int isReal; int64_t i; double d; } number;
		struct { int value; } boolean;
		double date;
		struct { uint8_t *bytes; CFIndex length, capacity; } data;
		struct { CFTypeRef *items; CFIndex count, capacity; int owns; } array;
		struct { CFTypeRef *keys, *values; CFIndex count, capacity; int owns; } dict;
		char *path;
		struct { void *payload; void (*finalize)(void *); } custom;
	} u;
} CFObject;

static CFObject trueObject = { CF_MAGIC, kCFBooleanTypeID, 1, NULL, { .boolean = { 1 } } };
static CFObject falseObject = { CF_MAGIC, kCFBooleanTypeID, 1, NULL, { .boolean = { 0 } } };
CFTypeRef kCFBooleanTrue = &trueObject;
CFTypeRef kCFBooleanFalse = &falseObject;

static CFObject *newObject(int typeId, void (*finalize)(CFObject *))
{
	CFObject *o = calloc(1, sizeof(CFObject));
	o->magic = CF_MAGIC;
	o->typeId = typeId;
	o->refCount = 1;
	o->finalize = finalize;
	return o;
}

static int isType(CFTypeRef cf, int typeId) { return cf != NULL && ((const CFObject *)cf)->magic == CF_MAGIC && ((const CFObject *)cf)->typeId == typeId; }

CFTypeRef CFRetain(CFTypeRef cf)
{
	if (cf != NULL && cf != kCFBooleanTrue && cf != kCFBooleanFalse && ((CFObject *)cf)->magic == CF_MAGIC)
		((CFObject *)cf)->refCount++;
	return cf;
}

void CFRelease(CFTypeRef cf)
{
	CFObject *o = (CFObject *)cf;
	/* Memory this library did not make (an AFC info buffer, say) is left alone. */
	if (o == NULL || cf == kCFBooleanTrue || cf == kCFBooleanFalse || o->magic != CF_MAGIC || --o->refCount > 0)
		return;
	if (o->finalize != NULL)
		o->finalize(o);
	o->magic = 0;
	free(o);
}

int CFGetTypeID(CFTypeRef cf) { return cf == NULL || ((const CFObject *)cf)->magic != CF_MAGIC ? 0 : ((const CFObject *)cf)->typeId; }
uint32_t CFStringGetTypeID(void) { return kCFStringTypeID; }
uint32_t CFNumberGetTypeID(void) { return kCFNumberTypeID; }
uint32_t CFBooleanGetTypeID(void) { return kCFBooleanTypeID; }
uint32_t CFDateGetTypeID(void) { return kCFDateTypeID; }
uint32_t CFDataGetTypeID(void) { return kCFDataTypeID; }
uint32_t CFArrayGetTypeID(void) { return kCFArrayTypeID; }
uint32_t CFDictionaryGetTypeID(void) { return kCFDictionaryTypeID; }
uint32_t CFNullGetTypeID(void) { return kCFNullTypeID; }

/* Objects of the device stand-in's own types (AFC connections, operations, ...). */
static void finalizeCustom(CFObject *o) { if (o->u.custom.finalize) o->u.custom.finalize(o->u.custom.payload); }

CFTypeRef CFStandInCreate(int typeId, void *payload, void (*finalize)(void *))
{
	CFObject *o = newObject(typeId, finalizeCustom);
	o->u.custom.payload = payload;
	o->u.custom.finalize = finalize;
	return o;
}

void *CFStandInPayload(CFTypeRef cf) { return CFGetTypeID(cf) >= 100 ? ((CFObject *)cf)->u.custom.payload : NULL; }

/* ---- strings: UTF-16 code units ---- */
static void finalizeString(CFObject *o) { free(o->u.string.chars); }

static CFObject *stringFromUTF16(const uint16_t *chars, CFIndex length)
{
	CFObject *o = newObject(kCFStringTypeID, finalizeString);
	o->u.string.chars = malloc(sizeof(uint16_t) * (length > 0 ? length : 1));
	if (length > 0)
		memcpy(o->u.string.chars, chars, sizeof(uint16_t) * length);
	o->u.string.length = length;
	return o;
}

static CFObject *stringFromUTF8(const char *text)
{
	size_t n = strlen(text);
	uint16_t *units = malloc(sizeof(uint16_t) * (n + 1) * 2);
	CFIndex length = 0;
	const unsigned char *s = (const unsigned char *)text;
	while (*s) {
		uint32_t c = *s++;
		int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (extra)
			c &= 0x3F >> extra;
		for (; extra > 0 && (*s & 0xC0) == 0x80; extra--)
			c = (c << 6) | (*s++ & 0x3F);
		if (c >= 0x10000) {
			c -= 0x10000;
			units[length++] = 0xD800 | (c >> 10);
			units[length++] = 0xDC00 | (c & 0x3FF);
		} else {
			units[length++] = (uint16_t)c;
		}
	}
	CFObject *o = stringFromUTF16(units, length);
	free(units);
	return o;
}

char *CFStandInStringUTF8(CFTypeRef string)
{
	const CFObject *o = string;
	if (!isType(string, kCFStringTypeID))
		return NULL;
	char *out = malloc(o->u.string.length * 4 + 1), *p = out;
	for (CFIndex i = 0; i < o->u.string.length; i++) {
		uint32_t c = o->u.string.chars[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < o->u.string.length)
			c = 0x10000 + ((c - 0xD800) << 10) + (o->u.string.chars[++i] - 0xDC00);
		if (c < 0x80) {
			*p++ = (char)c;
		} else if (c < 0x800) {
			*p++ = (char)(0xC0 | (c >> 6));
			*p++ = (char)(0x80 | (c & 0x3F));
		} else if (c < 0x10000) {
			*p++ = (char)(0xE0 | (c >> 12));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		} else {
			*p++ = (char)(0xF0 | (c >> 18));
			*p++ = (char)(0x80 | ((c >> 12) & 0x3F));
			*p++ = (char)(0x80 | ((c >> 6) & 0x3F));
			*p++ = (char)(0x80 | (c & 0x3F));
		}
	}
	*p = 0;
	return out;
}

CFTypeRef CFStringCreateWithCharacters(CFTypeRef allocator, const uint16_t *chars, CFIndex length)
{
	return chars == NULL ? NULL : stringFromUTF16(chars, length);
}

CFTypeRef CFStringCreateWithCString(CFTypeRef allocator, const char *text, uint32_t encoding)
{
	return text == NULL ? NULL : stringFromUTF8(text);
}

CFIndex CFStringGetLength(CFTypeRef string) { return isType(string, kCFStringTypeID) ? ((const CFObject *)string)->u.string.length : 0; }

/* Copies the range as UTF-16 (the only encoding the callers ask for) or UTF-8; answers the number
 * of characters converted. */
CFIndex CFStringGetBytes(CFTypeRef string, CFRange range, uint32_t encoding, uint8_t lossByte, uint8_t isExternal, uint8_t *buffer, CFIndex maxLength, CFIndex *usedLength)
{
	const CFObject *o = string;
	CFIndex done = 0, used = 0;
	if (!isType(string, kCFStringTypeID) || range.location < 0 || range.location + range.length > o->u.string.length)
		return 0;
	if (encoding == kCFStringEncodingUTF8) {
		CFObject *part = stringFromUTF16(o->u.string.chars + range.location, range.length);
		char *utf8 = CFStandInStringUTF8(part);
		used = (CFIndex)strlen(utf8);
		if (buffer != NULL)
			used = used < maxLength ? used : maxLength;
		if (buffer != NULL)
			memcpy(buffer, utf8, used);
		free(utf8);
		CFRelease(part);
		done = range.length;
	} else {
		for (; done < range.length && (buffer == NULL || used + 2 <= maxLength); done++, used += 2) {
			uint16_t c = o->u.string.chars[range.location + done];
			if (buffer != NULL) {
				buffer[used] = c & 0xFF;
				buffer[used + 1] = c >> 8;
			}
		}
	}
	if (usedLength != NULL)
		*usedLength = used;
	return done;
}

/* ---- numbers ---- */
static int numberSize(int type)
{
	switch (type) {
	case 1: case 7: return 1;
	case 2: case 8: return 2;
	case 3: case 5: case 9: case 10: case 12: case 14: case 15: return 4;
	default: return 8;
	}
}

static int numberIsReal(int type) { return type == 5 || type == 6 || type == 12 || type == 13 || type == 16; }

CFTypeRef CFNumberCreate(CFTypeRef allocator, int type, const void *value)
{
	if (value == NULL || type < 1 || type > 16)
		return NULL;
	CFObject *o = newObject(kCFNumberTypeID, NULL);
	o->u.number.type = type;
	o->u.number.isReal = numberIsReal(type);
	if (o->u.number.isReal) {
		o->u.number.d = numberSize(type) == 4 ? *(const float *)value : *(const double *)value;
	} else {
		switch (numberSize(type)) {
		case 1: o->u.number.i = *(const int8_t *)value; break;
		case 2: o->u.number.i = *(const int16_t *)value; break;
		case 4: o->u.number.i = *(const int32_t *)value; break;
		default: o->u.number.i = *(const int64_t *)value; break;
		}
	}
	return o;
}

int CFNumberGetType(CFTypeRef number) { return isType(number, kCFNumberTypeID) ? ((const CFObject *)number)->u.number.type : 0; }

/* Writes the value as the asked type; answers 1 when it fits exactly. */
uint8_t CFNumberGetValue(CFTypeRef number, int type, void *value)
{
	const CFObject *o = number;
	if (!isType(number, kCFNumberTypeID) || value == NULL)
		return 0;
	double d = o->u.number.isReal ? o->u.number.d : (double)o->u.number.i;
	int64_t i = o->u.number.isReal ? (int64_t)o->u.number.d : o->u.number.i;
	if (numberIsReal(type)) {
		if (numberSize(type) == 4)
			*(float *)value = (float)d;
		else
			*(double *)value = d;
		return numberSize(type) == 4 ? (double)(float)d == d : 1;
	}
	switch (numberSize(type)) {
	case 1: *(int8_t *)value = (int8_t)i; return i == (int8_t)i && (double)i == d;
	case 2: *(int16_t *)value = (int16_t)i; return i == (int16_t)i && (double)i == d;
	case 4: *(int32_t *)value = (int32_t)i; return i == (int32_t)i && (double)i == d;
	default: *(int64_t *)value = i; return (double)i == d;
	}
}

/* ---- dates and time zones ---- */
CFTypeRef CFDateCreate(CFTypeRef allocator, double at)
{
	CFObject *o = newObject(kCFDateTypeID, NULL);
	o->u.date = at;
	return o;
}

double CFDateGetAbsoluteTime(CFTypeRef date) { return isType(date, kCFDateTypeID) ? ((const CFObject *)date)->u.date : 0; }

/* The system time zone: wall-clock times are read and made with the C library's local time. */
CFTypeRef CFTimeZoneCopySystem(void) { return newObject(kCFTimeZoneTypeID, NULL); }

double CFGregorianDateGetAbsoluteTime(CFGregorianDate date, CFTypeRef timeZone)
{
	struct tm t = { 0 };
	double whole = floor(date.second);
	t.tm_year = date.year - 1900;
	t.tm_mon = date.month - 1;
	t.tm_mday = date.day;
	t.tm_hour = date.hour;
	t.tm_min = date.minute;
	t.tm_sec = (int)whole;
	t.tm_isdst = -1;
	time_t seconds = timeZone != NULL ? mktime(&t) : timegm(&t);
	return (double)seconds - MAC_EPOCH + (date.second - whole);
}

CFGregorianDate CFAbsoluteTimeGetGregorianDate(double at, CFTypeRef timeZone)
{
	double whole = floor(at);
	time_t seconds = (time_t)(whole + MAC_EPOCH);
	struct tm t;
	if (timeZone != NULL)
		localtime_r(&seconds, &t);
	else
		gmtime_r(&seconds, &t);
	CFGregorianDate date = { t.tm_year + 1900, (int8_t)(t.tm_mon + 1), (int8_t)t.tm_mday, (int8_t)t.tm_hour, (int8_t)t.tm_min, t.tm_sec + (at - whole) };
	return date;
}

/* ---- data ---- */
static void finalizeData(CFObject *o) { free(o->u.data.bytes); }

CFTypeRef CFDataCreateMutable(CFTypeRef allocator, CFIndex capacity)
{
	CFObject *o = newObject(kCFDataTypeID, finalizeData);
	o->u.data.capacity = capacity > 16 ? capacity : 16;
	o->u.data.bytes = malloc(o->u.data.capacity);
	return o;
}

void CFDataAppendBytes(CFTypeRef data, const uint8_t *bytes, CFIndex length)
{
	CFObject *o = (CFObject *)data;
	if (!isType(data, kCFDataTypeID) || bytes == NULL || length <= 0)
		return;
	if (o->u.data.length + length > o->u.data.capacity) {
		o->u.data.capacity = (o->u.data.length + length) * 2;
		o->u.data.bytes = realloc(o->u.data.bytes, o->u.data.capacity);
	}
	memcpy(o->u.data.bytes + o->u.data.length, bytes, length);
	o->u.data.length += length;
}

CFTypeRef CFDataCreate(CFTypeRef allocator, const uint8_t *bytes, CFIndex length)
{
	CFTypeRef data = CFDataCreateMutable(allocator, length);
	CFDataAppendBytes(data, bytes, length);
	return data;
}

CFIndex CFDataGetLength(CFTypeRef data) { return isType(data, kCFDataTypeID) ? ((const CFObject *)data)->u.data.length : 0; }
const uint8_t *CFDataGetBytePtr(CFTypeRef data) { return isType(data, kCFDataTypeID) ? ((const CFObject *)data)->u.data.bytes : NULL; }

void CFDataGetBytes(CFTypeRef data, CFRange range, uint8_t *buffer)
{
	const CFObject *o = data;
	if (isType(data, kCFDataTypeID) && buffer != NULL && range.location >= 0 && range.location + range.length <= o->u.data.length)
		memcpy(buffer, o->u.data.bytes + range.location, range.length);
}

/* ---- arrays and dictionaries: with callbacks (or when made here) they hold their elements ---- */
static void finalizeArray(CFObject *o)
{
	for (CFIndex i = 0; o->u.array.owns && i < o->u.array.count; i++)
		CFRelease(o->u.array.items[i]);
	free(o->u.array.items);
}

static CFObject *newArray(int owns)
{
	CFObject *o = newObject(kCFArrayTypeID, finalizeArray);
	o->u.array.owns = owns;
	return o;
}

CFTypeRef CFArrayCreateMutable(CFTypeRef allocator, CFIndex capacity, const void *callbacks) { return newArray(callbacks != NULL); }

void CFArrayAppendValue(CFTypeRef array, CFTypeRef value)
{
	CFObject *o = (CFObject *)array;
	if (!isType(array, kCFArrayTypeID))
		return;
	if (o->u.array.count == o->u.array.capacity) {
		o->u.array.capacity = o->u.array.capacity * 2 + 4;
		o->u.array.items = realloc(o->u.array.items, sizeof(CFTypeRef) * o->u.array.capacity);
	}
	o->u.array.items[o->u.array.count++] = o->u.array.owns ? CFRetain(value) : value;
}

CFIndex CFArrayGetCount(CFTypeRef array) { return isType(array, kCFArrayTypeID) ? ((const CFObject *)array)->u.array.count : 0; }

CFTypeRef CFStandInArrayGet(CFTypeRef array, CFIndex index)
{
	return index >= 0 && index < CFArrayGetCount(array) ? ((const CFObject *)array)->u.array.items[index] : NULL;
}

void CFArrayGetValues(CFTypeRef array, CFRange range, CFTypeRef *values)
{
	for (CFIndex i = 0; values != NULL && i < range.length; i++)
		values[i] = CFStandInArrayGet(array, range.location + i);
}

static void finalizeDictionary(CFObject *o)
{
	for (CFIndex i = 0; o->u.dict.owns && i < o->u.dict.count; i++) {
		CFRelease(o->u.dict.keys[i]);
		CFRelease(o->u.dict.values[i]);
	}
	free(o->u.dict.keys);
	free(o->u.dict.values);
}

static CFObject *newDictionary(int owns)
{
	CFObject *o = newObject(kCFDictionaryTypeID, finalizeDictionary);
	o->u.dict.owns = owns;
	return o;
}

CFTypeRef CFDictionaryCreateMutable(CFTypeRef allocator, CFIndex capacity, const void *keyCallbacks, const void *valueCallbacks)
{
	return newDictionary(keyCallbacks != NULL || valueCallbacks != NULL);
}

/* Strings, numbers and booleans compare by value, anything else by identity. */
int CFStandInEqual(CFTypeRef a, CFTypeRef b)
{
	const CFObject *x = a, *y = b;
	if (a == b)
		return 1;
	if (a == NULL || b == NULL || x->typeId != y->typeId)
		return 0;
	if (x->typeId == kCFStringTypeID)
		return x->u.string.length == y->u.string.length && memcmp(x->u.string.chars, y->u.string.chars, sizeof(uint16_t) * x->u.string.length) == 0;
	if (x->typeId == kCFNumberTypeID)
		return x->u.number.isReal || y->u.number.isReal ? (x->u.number.isReal ? x->u.number.d : x->u.number.i) == (y->u.number.isReal ? y->u.number.d : y->u.number.i) : x->u.number.i == y->u.number.i;
	return 0;
}

static CFIndex dictionaryIndex(const CFObject *o, CFTypeRef key)
{
	for (CFIndex i = 0; i < o->u.dict.count; i++)
		if (CFStandInEqual(o->u.dict.keys[i], key))
			return i;
	return -1;
}

/* Adds the pair when the key is not there yet. */
void CFDictionaryAddValue(CFTypeRef dict, CFTypeRef key, CFTypeRef value)
{
	CFObject *o = (CFObject *)dict;
	if (!isType(dict, kCFDictionaryTypeID) || dictionaryIndex(o, key) >= 0)
		return;
	if (o->u.dict.count == o->u.dict.capacity) {
		o->u.dict.capacity = o->u.dict.capacity * 2 + 4;
		o->u.dict.keys = realloc(o->u.dict.keys, sizeof(CFTypeRef) * o->u.dict.capacity);
		o->u.dict.values = realloc(o->u.dict.values, sizeof(CFTypeRef) * o->u.dict.capacity);
	}
	o->u.dict.keys[o->u.dict.count] = o->u.dict.owns ? CFRetain(key) : key;
	o->u.dict.values[o->u.dict.count++] = o->u.dict.owns ? CFRetain(value) : value;
}

CFIndex CFDictionaryGetCount(CFTypeRef dict) { return isType(dict, kCFDictionaryTypeID) ? ((const CFObject *)dict)->u.dict.count : 0; }

void CFDictionaryGetKeysAndValues(CFTypeRef dict, CFTypeRef *keys, CFTypeRef *values)
{
	const CFObject *o = dict;
	for (CFIndex i = 0; i < CFDictionaryGetCount(dict); i++) {
		if (keys != NULL)
			keys[i] = o->u.dict.keys[i];
		if (values != NULL)
			values[i] = o->u.dict.values[i];
	}
}

CFTypeRef CFStandInDictionaryGet(CFTypeRef dict, const char *key)
{
	CFObject *name = stringFromUTF8(key);
	CFIndex i = isType(dict, kCFDictionaryTypeID) ? dictionaryIndex(dict, name) : -1;
	CFRelease(name);
	return i < 0 ? NULL : ((const CFObject *)dict)->u.dict.values[i];
}

/* ---- property lists through libplist ---- */
plist_t CFStandInToPlist(CFTypeRef cf)
{
	const CFObject *o = cf;
	plist_t node = NULL;
	if (cf == NULL || o->magic != CF_MAGIC)
		return NULL;
	switch (o->typeId) {
	case kCFStringTypeID: {
		char *text = CFStandInStringUTF8(cf);
		node = plist_new_string(text);
		free(text);
		break;
	}
	case kCFNumberTypeID:
		node = o->u.number.isReal ? plist_new_real(o->u.number.d) : plist_new_uint((uint64_t)o->u.number.i);
		break;
	case kCFBooleanTypeID:
		node = plist_new_bool(o->u.boolean.value);
		break;
	case kCFDateTypeID: {
		double whole = floor(o->u.date);
		node = plist_new_date((int32_t)whole, (int32_t)((o->u.date - whole) * 1000000));
		break;
	}
	case kCFDataTypeID:
		node = plist_new_data((const char *)o->u.data.bytes, o->u.data.length);
		break;
	case kCFArrayTypeID:
		node = plist_new_array();
		for (CFIndex i = 0; i < o->u.array.count; i++) {
			plist_t item = CFStandInToPlist(o->u.array.items[i]);
			if (item != NULL)
				plist_array_append_item(node, item);
		}
		break;
	case kCFDictionaryTypeID:
		node = plist_new_dict();
		for (CFIndex i = 0; i < o->u.dict.count; i++) {
			char *key = CFStandInStringUTF8(o->u.dict.keys[i]);
			plist_t value = key != NULL ? CFStandInToPlist(o->u.dict.values[i]) : NULL;
			if (value != NULL)
				plist_dict_set_item(node, key, value);
			free(key);
		}
		break;
	}
	return node;
}

CFTypeRef CFStandInFromPlist(plist_t node)
{
	switch (plist_get_node_type(node)) {
	case PLIST_STRING:
	case PLIST_KEY: {
		char *text = NULL;
		if (plist_get_node_type(node) == PLIST_KEY)
			plist_get_key_val(node, &text);
		else
			plist_get_string_val(node, &text);
		CFTypeRef s = stringFromUTF8(text != NULL ? text : "");
		free(text);
		return s;
	}
	case PLIST_UINT: {
		uint64_t u = 0;
		plist_get_uint_val(node, &u);
		int64_t i = (int64_t)u;
		int32_t small = (int32_t)i;
		return small == i ? CFNumberCreate(NULL, 3, &small) : CFNumberCreate(NULL, 4, &i);
	}
	case PLIST_REAL: {
		double d = 0;
		plist_get_real_val(node, &d);
		return CFNumberCreate(NULL, 6, &d);
	}
	case PLIST_BOOLEAN: {
		uint8_t b = 0;
		plist_get_bool_val(node, &b);
		return b ? kCFBooleanTrue : kCFBooleanFalse;
	}
	case PLIST_DATE: {
		int32_t sec = 0, usec = 0;
		plist_get_date_val(node, &sec, &usec);
		return CFDateCreate(NULL, sec + usec / 1000000.0);
	}
	case PLIST_DATA: {
		char *bytes = NULL;
		uint64_t length = 0;
		plist_get_data_val(node, &bytes, &length);
		CFTypeRef data = CFDataCreate(NULL, (const uint8_t *)bytes, (CFIndex)length);
		free(bytes);
		return data;
	}
	case PLIST_ARRAY: {
		CFObject *array = newArray(1);
		for (uint32_t i = 0; i < plist_array_get_size(node); i++) {
			CFTypeRef item = CFStandInFromPlist(plist_array_get_item(node, i));
			CFArrayAppendValue(array, item);
			CFRelease(item);
		}
		return array;
	}
	case PLIST_DICT: {
		CFObject *dict = newDictionary(1);
		plist_dict_iter it = NULL;
		char *key = NULL;
		plist_t value = NULL;
		plist_dict_new_iter(node, &it);
		for (plist_dict_next_item(node, it, &key, &value); key != NULL; plist_dict_next_item(node, it, &key, &value)) {
			CFTypeRef k = stringFromUTF8(key), v = CFStandInFromPlist(value);
			CFDictionaryAddValue(dict, k, v);
			CFRelease(k);
			CFRelease(v);
			free(key);
			key = NULL;
		}
		free(it);
		return dict;
	}
	default:
		return NULL;
	}
}

/* Parses XML (format 100) or binary (200) bytes; the format found is written back. */
CFTypeRef CFPropertyListCreateWithData(CFTypeRef allocator, CFTypeRef data, int options, int *format, CFTypeRef *error)
{
	plist_t root = NULL;
	CFIndex length = CFDataGetLength(data);
	if (length <= 0)
		return NULL;
	const char *bytes = (const char *)CFDataGetBytePtr(data);
	if (plist_is_binary(bytes, length))
		plist_from_bin(bytes, length, &root);
	else
		plist_from_xml(bytes, length, &root);
	if (root == NULL)
		return NULL;
	if (format != NULL)
		*format = plist_is_binary(bytes, length) ? 200 : 100;
	CFTypeRef result = CFStandInFromPlist(root);
	plist_free(root);
	return result;
}

CFTypeRef CFPropertyListCreateData(CFTypeRef allocator, CFTypeRef plist, int format, uint32_t options, CFTypeRef error)
{
	plist_t root = CFStandInToPlist(plist);
	char *bytes = NULL;
	uint32_t length = 0;
	if (root == NULL)
		return NULL;
	if (format == 200)
		plist_to_bin(root, &bytes, &length);
	else
		plist_to_xml(root, &bytes, &length);
	plist_free(root);
	CFTypeRef data = bytes != NULL ? CFDataCreate(NULL, (const uint8_t *)bytes, (CFIndex)length) : NULL;
	free(bytes);
	return data;
}

/* ---- file URLs: a Windows-style path ("C:\dir\file") names the local path "/dir/file" ---- */
static void finalizeURL(CFObject *o) { free(o->u.path); }

CFTypeRef CFURLCreateWithFileSystemPath(CFTypeRef allocator, CFTypeRef filePath, int pathStyle, int isDirectory)
{
	char *path = CFStandInStringUTF8(filePath);
	if (path == NULL)
		return NULL;
	if (pathStyle == 2) {
		for (char *p = path; *p; p++)
			if (*p == '\\')
				*p = '/';
		if (((path[0] | 0x20) >= 'a' && (path[0] | 0x20) <= 'z') && path[1] == ':')
			memmove(path, path + 2, strlen(path + 2) + 1);
	}
	CFObject *o = newObject(kCFURLTypeID, finalizeURL);
	o->u.path = path;
	return o;
}

char *CFStandInURLPath(CFTypeRef url) { return isType(url, kCFURLTypeID) ? strdup(((const CFObject *)url)->u.path) : NULL; }

int CFURLWriteDataAndPropertiesToResource(CFTypeRef url, CFTypeRef data, CFTypeRef properties, int errorCode)
{
	if (!isType(url, kCFURLTypeID) || !isType(data, kCFDataTypeID))
		return 0;
	FILE *file = fopen(((const CFObject *)url)->u.path, "wb");
	if (file == NULL)
		return 0;
	size_t written = fwrite(CFDataGetBytePtr(data), 1, CFDataGetLength(data), file);
	return fclose(file) == 0 && written == (size_t)CFDataGetLength(data);
}
