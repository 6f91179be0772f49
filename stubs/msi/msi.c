/* Stand-in for msi.dll's MsiQueryProductState, for Mono: 5 (installed) for a product msiexec.exe recorded, else -1. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int MsiQueryProductState(const unsigned short *product)
{
    char path[4096];
    int length = snprintf(path, sizeof path - 100, "%s/.msi/", getenv("HOME"));
    while (*product && length < (int)sizeof path - 1) path[length++] = (char)*product++;
    path[length] = 0;
    return access(path, F_OK) == 0 ? 5 : -1;
}
