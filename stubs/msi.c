/* Stand-in for Windows Installer (msi.dll), which does not exist here: it reports what the setup
   program asks of it and installs nothing. Built as msi.dll.so by stubs/jallanix. */
#include <stdlib.h>
#include "utf16.h"

#define ERROR_SUCCESS 0u
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619u

static int ui_level = 1;

int MsiSetInternalUI(int level, void *window)
{
    int previous = ui_level;
    (void)window;
    ui_level = level;
    printf("msi.dll stand-in: UI level %d\n", level);
    fflush(stdout);
    return previous;
}

unsigned MsiInstallProductW(const uint16_t *package, const uint16_t *properties)
{
    char path[4096];
    size_t length = 0;
    for (; package && package[length] && length < sizeof path - 1; length++) path[length] = (char)package[length];
    path[length] = '\0';
    FILE *file = fopen(path, "rb");
    long size = -1;
    if (file && fseek(file, 0, SEEK_END) == 0) size = ftell(file);
    printf("msi.dll stand-in: package %s (%ld bytes)\nmsi.dll stand-in: properties ", path, size);
    print_utf16(properties);
    putchar('\n');
    fflush(stdout);
    if (!file) return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    fclose(file);
    return ERROR_SUCCESS;
}
