/*
 * Stands in for shell32.dll's SHGetFolderPath, which Connect2's Configuration calls on first run
 * and which does not exist on Linux. Mono maps "shell32.dll" to this library through the <dllmap>
 * in the app's App.config. Only CSIDL_PROFILE (0x28), the user's home folder, is answered.
 */
#include <pwd.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define CSIDL_PROFILE 0x0028
#define MAX_PATH 260
#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)

int SHGetFolderPath(void *hwndOwner, int nFolder, void *hToken, unsigned int dwFlags, char *pszPath)
{
    const char *home;
    struct passwd *pw;

    (void)hwndOwner;
    (void)hToken;
    (void)dwFlags;
    if (pszPath == NULL || (nFolder & 0xff) != CSIDL_PROFILE)
    {
        return E_INVALIDARG;
    }

    home = getenv("HOME");
    if (home == NULL || home[0] == '\0')
    {
        pw = getpwuid(getuid());
        home = pw != NULL ? pw->pw_dir : NULL;
    }

    if (home == NULL || strlen(home) >= MAX_PATH)
    {
        return E_FAIL;
    }

    strcpy(pszPath, home);
    return S_OK;
}
