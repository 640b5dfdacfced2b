/* Stand-in for Apple's CoreFoundation.dll, which cannot be had here: the objects and calls this
 * repository's code (MileLia) uses, with the property-list formats handed on to Debian's libplist.
 * The ABI follows the managed declarations: CFIndex is a 32-bit int, CFRange two ints by value. */
#ifndef CF_STANDIN_H
#define CF_STANDIN_H
#include <stdint.h>

typedef const void *CFTypeRef;
typedef int CFIndex;
typedef struct { CFIndex location, length; } CFRange;
typedef struct { int32_t year; int8_t month, day, hour, minute; double second; } CFGregorianDate;

enum { kCFStringTypeID = 7, kCFNumberTypeID = 22, kCFBooleanTypeID = 21, kCFDateTypeID = 42,
       kCFDataTypeID = 20, kCFArrayTypeID = 19, kCFDictionaryTypeID = 18, kCFNullTypeID = 16,
       kCFURLTypeID = 29, kCFTimeZoneTypeID = 41 };

#define kCFStringEncodingUnicode 0x100u
#define kCFStringEncodingUTF8 0x08000100u

/* An object of a type the device stand-in defines (type ids from 100 on): finalize frees its payload. */
CFTypeRef CFStandInCreate(int typeId, void *payload, void (*finalize)(void *));
void *CFStandInPayload(CFTypeRef cf);

CFTypeRef CFRetain(CFTypeRef cf);
void CFRelease(CFTypeRef cf);
int CFGetTypeID(CFTypeRef cf);
CFTypeRef CFStringCreateWithCString(CFTypeRef allocator, const char *text, uint32_t encoding);
char *CFStandInStringUTF8(CFTypeRef string); /* malloc'd */
char *CFStandInURLPath(CFTypeRef url); /* the local path a file URL names, malloc'd */
int CFStandInEqual(CFTypeRef a, CFTypeRef b);
CFTypeRef CFNumberCreate(CFTypeRef allocator, int type, const void *value);
uint8_t CFNumberGetValue(CFTypeRef number, int type, void *value);
CFTypeRef CFDataCreate(CFTypeRef allocator, const uint8_t *bytes, CFIndex length);
CFIndex CFDataGetLength(CFTypeRef data);
const uint8_t *CFDataGetBytePtr(CFTypeRef data);
CFTypeRef CFArrayCreateMutable(CFTypeRef allocator, CFIndex capacity, const void *callbacks);
void CFArrayAppendValue(CFTypeRef array, CFTypeRef value);
CFIndex CFArrayGetCount(CFTypeRef array);
CFTypeRef CFDictionaryCreateMutable(CFTypeRef allocator, CFIndex capacity, const void *keyCallbacks, const void *valueCallbacks);
void CFDictionaryAddValue(CFTypeRef dict, CFTypeRef key, CFTypeRef value);
CFIndex CFDictionaryGetCount(CFTypeRef dict);
void CFDictionaryGetKeysAndValues(CFTypeRef dict, CFTypeRef *keys, CFTypeRef *values);
CFTypeRef CFStandInDictionaryGet(CFTypeRef dict, const char *key);
CFTypeRef CFStandInArrayGet(CFTypeRef array, CFIndex index);
CFTypeRef CFPropertyListCreateWithData(CFTypeRef allocator, CFTypeRef data, int options, int *format, CFTypeRef *error);
CFTypeRef CFPropertyListCreateData(CFTypeRef allocator, CFTypeRef plist, int format, uint32_t options, CFTypeRef error);
extern CFTypeRef kCFBooleanTrue, kCFBooleanFalse;
/* Conversions to and from libplist nodes (plist_t); the caller owns the result. */
void *CFStandInToPlist(CFTypeRef cf);
CFTypeRef CFStandInFromPlist(void *node);
#endif
