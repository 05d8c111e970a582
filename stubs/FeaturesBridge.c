/*
 * Stand-in for FeaturesBridge.DLL, the host's native bridge. It answers from the environment:
 * QB_DATA_FOLDER is the data folder, ACE_<name> is ACE variable <name> ("" when unset), and
 * QB_CF_LOCKED=1 means the company file is locked. Returned strings are malloc'd; Mono frees them.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *copy_of(const char *value)
{
    return strdup(value != NULL ? value : "");
}

char *GetQBDataFolder(void)
{
    return copy_of(getenv("QB_DATA_FOLDER"));
}

char *GetACEVariableValue(const char *aceVariable)
{
    char name[512];
    snprintf(name, sizeof name, "ACE_%s", aceVariable);
    return copy_of(getenv(name));
}

int IsCompanyFileLockedAndInUse(void)
{
    const char *locked = getenv("QB_CF_LOCKED");
    return locked != NULL && strcmp(locked, "1") == 0;
}
