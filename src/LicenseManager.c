/* The native license manager that Module declares. A key is 45 hexadecimal digits, in groups of five with
   dashes if asked: the fields, the day of issue as an OLE date, then a check value computed from them. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <windows.h>

enum { LM_OK, LM_NO_MANAGER, LM_BUFFER_TOO_SMALL, LM_MALFORMED, LM_BAD_CHECK, LM_EXPIRED, LM_REGISTRY };
enum { FIELDS = 37, DIGITS = 45 };

typedef struct { unsigned char reserved[72]; } LicenseManager;

typedef struct { unsigned product, serial, issued; unsigned char major, minor, type, trial, days; unsigned short count; } License;

void *new(unsigned size) { return malloc(size); }

void delete(void *p) { free(p); }

LicenseManager *ConstructLicenseManager(LicenseManager *m) { return memset(m, 0, sizeof *m); }

void DestructLicenseManager(LicenseManager *m) { }

int NativeBufferHelper(void *dst, unsigned size, const char *src)
{
  if (strlen(src) >= size)
    return LM_BUFFER_TOO_SMALL;
  strcpy(dst, src);
  return LM_OK;
}

/* Today as an OLE date: 1970-01-01 is day 25569 after 1899-12-30. */
static unsigned Today(void) { return (unsigned)(time(NULL) / 86400 + 25569); }

/* FNV-1a over the fields' digits, from the library's own starting value. */
static unsigned CheckValue(const char *plain)
{
  unsigned h = 0x6C1E5B3Du;
  int i;
  for (i = 0; i < FIELDS; i++)
    h = (h ^ (unsigned char)plain[i]) * 16777619u;
  return h;
}

/* A trial key is refused from its expiration day on. */
static int Check(const License *l) { return l->trial && Today() >= l->issued + l->days ? LM_EXPIRED : LM_OK; }

static int Dash(const char *plain, char *buf, unsigned size, int dashes)
{
  unsigned i, n = 0;
  if (size <= (dashes ? DIGITS + (DIGITS - 1) / 5u : DIGITS))
    return LM_BUFFER_TOO_SMALL;
  for (i = 0; i < DIGITS; i++)
  {
    if (dashes && i && i % 5 == 0)
      buf[n++] = '-';
    buf[n++] = plain[i];
  }
  buf[n] = 0;
  return LM_OK;
}

/* Takes a key, with or without dashes, into plain (DIGITS + 2 bytes; may be key) and l; verifies its check. */
static int Decode(const char *key, char *plain, License *l)
{
  int n = 0;
  for (; *key && n <= DIGITS; key++)
    if (*key != '-')
      plain[n++] = *key;
  plain[n] = 0;
  if (n != DIGITS || strspn(plain, "0123456789ABCDEF") != DIGITS)
    return LM_MALFORMED;
  sscanf(plain, "%8X%2hhX%2hhX%8X%2hhX%1hhX%2hhX%4hX%8X", &l->product, &l->major, &l->minor, &l->serial, &l->type,
    &l->trial, &l->days, &l->count, &l->issued);
  return strtoul(plain + FIELDS, NULL, 16) == CheckValue(plain) ? LM_OK : LM_BAD_CHECK;
}

int NativeGenerateLicense(LicenseManager *m, int product, unsigned char major, unsigned char minor, int serial,
  unsigned char type, int trial, unsigned char days, unsigned short count, char *buf, unsigned size, int dashes)
{
  char plain[DIGITS + 1];
  if (!m)
    return LM_NO_MANAGER;
  sprintf(plain, "%08X%02X%02X%08X%02X%01X%02X%04X%08X", (unsigned)product, major, minor, (unsigned)serial, type,
    trial != 0, days, count, Today());
  sprintf(plain + FIELDS, "%08X", CheckValue(plain));
  return Dash(plain, buf, size, dashes);
}

/* In place of the trial days it gives back the expiration as an OLE date, 0 for a key without trial. */
int NativeParseLicense(LicenseManager *m, const char *key, int *product, unsigned char *major, unsigned char *minor,
  int *serial, unsigned char *type, unsigned char *trial, double *expiration, unsigned short *count)
{
  char plain[DIGITS + 2];
  License l;
  int e = m ? Decode(key, plain, &l) : LM_NO_MANAGER;
  if (e)
    return e;
  *product = (int)l.product, *major = l.major, *minor = l.minor, *serial = (int)l.serial, *type = l.type;
  *trial = l.trial, *expiration = l.trial ? l.issued + l.days : 0, *count = l.count;
  return LM_OK;
}

int NativeCheckLicense(LicenseManager *m, const char *key)
{
  char plain[DIGITS + 2];
  License l;
  int e = m ? Decode(key, plain, &l) : LM_NO_MANAGER;
  return e ? e : Check(&l);
}

static void SubKey(char *path, int product, unsigned char major, unsigned char minor)
{
  sprintf(path, "Software\\Licenses\\%d\\%d.%d", product, major, minor);
}

/* Stores a key that decodes, an expired trial too, without dashes under its product and version. */
int NativeWriteLicenseToRegistry(LicenseManager *m, const char *key)
{
  char path[64], plain[DIGITS + 2];
  License l;
  int e = m ? Decode(key, plain, &l) : LM_NO_MANAGER;
  if (e)
    return e;
  SubKey(path, (int)l.product, l.major, l.minor);
  return RegSetKeyValueA(HKEY_CURRENT_USER, path, "License", REG_SZ, plain, DIGITS + 1) ? LM_REGISTRY : LM_OK;
}

int NativeReadLicenseFromRegistry(LicenseManager *m, int product, unsigned char major, unsigned char minor,
  char *buf, unsigned size, int dashes, int check)
{
  char path[64], plain[DIGITS + 2] = "";
  DWORD length = DIGITS + 1;
  License l;
  int e;
  if (!m)
    return LM_NO_MANAGER;
  SubKey(path, product, major, minor);
  if (RegGetValueA(HKEY_CURRENT_USER, path, "License", RRF_RT_REG_SZ, NULL, plain, &length))
    return LM_REGISTRY;
  if ((e = Decode(plain, plain, &l)) || (check && (e = Check(&l))))
    return e;
  return Dash(plain, buf, size, dashes);
}

int NativeRemoveLicenseFromRegistry(LicenseManager *m, int product, unsigned char major, unsigned char minor)
{
  char path[64];
  if (!m)
    return LM_NO_MANAGER;
  SubKey(path, product, major, minor);
  return RegDeleteKeyA(HKEY_CURRENT_USER, path) ? LM_REGISTRY : LM_OK;
}
