/* Stand-in for the Windows registry calls of stubs/windows.h: a key under HKEY_CURRENT_USER is a folder
   under $HOME/.registry/HKEY_CURRENT_USER, and each of its values a file in it. */
#include <dirent.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include "windows.h"

enum { PATH = 4096 };

static char *Path(char *path, LPCSTR subKey, LPCSTR name)
{
  char *p = path;
  snprintf(path, PATH, "%s/.registry/HKEY_CURRENT_USER/%s/%s", getenv("HOME"), subKey, name);
  while ((p = strchr(p, '\\')))
    *p = '/';
  return path;
}

/* Creates the key where it is missing, as Windows does. */
LONG RegSetKeyValueA(HKEY key, LPCSTR subKey, LPCSTR name, DWORD type, const void *data, DWORD size)
{
  char path[PATH], *p = Path(path, subKey, name);
  FILE *f;
  int written;
  while ((p = strchr(p + 1, '/')))
  {
    *p = 0;
    mkdir(path, 0700);
    *p = '/';
  }
  if (!(f = fopen(path, "wb")))
    return ERROR_ACCESS_DENIED;
  written = fwrite(data, 1, size, f) == size;
  return fclose(f) == 0 && written ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

LONG RegGetValueA(HKEY key, LPCSTR subKey, LPCSTR name, DWORD flags, DWORD *type, void *data, DWORD *size)
{
  char path[PATH];
  FILE *f = fopen(Path(path, subKey, name), "rb");
  LONG r;
  if (!f)
    return ERROR_FILE_NOT_FOUND;
  *size = (DWORD)fread(data, 1, *size, f);
  r = fgetc(f) == EOF ? ERROR_SUCCESS : ERROR_MORE_DATA;
  fclose(f);
  return r;
}

/* Deletes a key with its values; as on Windows, not one that has subkeys. */
LONG RegDeleteKeyA(HKEY key, LPCSTR subKey)
{
  char path[PATH], file[PATH];
  DIR *d = opendir(Path(path, subKey, ""));
  struct dirent *e;
  if (!d)
    return ERROR_FILE_NOT_FOUND;
  while ((e = readdir(d)))
    unlink(strcat(strcpy(file, path), e->d_name));
  closedir(d);
  return rmdir(path) ? ERROR_ACCESS_DENIED : ERROR_SUCCESS;
}
