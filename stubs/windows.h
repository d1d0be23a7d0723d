/* Stand-in for <windows.h> off Windows: the registry calls that stubs/registry.c stands in for. */
#ifndef STUB_WINDOWS_H
#define STUB_WINDOWS_H

typedef int LONG;
typedef unsigned int DWORD;
typedef const char *LPCSTR;
typedef struct HKEY__ *HKEY;

#define HKEY_CURRENT_USER ((HKEY)0x80000001ul)
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define RRF_RT_REG_SZ 2

LONG RegSetKeyValueA(HKEY key, LPCSTR subKey, LPCSTR name, DWORD type, const void *data, DWORD size);
LONG RegGetValueA(HKEY key, LPCSTR subKey, LPCSTR name, DWORD flags, DWORD *type, void *data, DWORD *size);
LONG RegDeleteKeyA(HKEY key, LPCSTR subKey);

#endif
