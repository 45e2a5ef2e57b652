/* Stand-in for the platform's sign-in client (VelneLorAPI), written from its C# caller ElraNo.ElraNoManager: the
 * client and its sign-in service are not rebuilt. bfapi_coinitialize answers 0 when the path it gets is an
 * existing file, else -1. Once initialized, the user's id, name and guid come from VELNELOR_USER_ID,
 * VELNELOR_USER_NAME and VELNELOR_GUID (guid in braces); nobody is logged in when no id is set. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

static int initialized;

int bfapi_coinitialize(const unsigned char *com_path, int len) {
    char path[4096];
    snprintf(path, sizeof path, "%.*s", len, (const char *)com_path);
    initialized = access(path, F_OK) == 0;
    return initialized ? 0 : -1;
}

void bfapi_couninitialize(void) { initialized = 0; }

static const char *user_value(const char *variable) {
    return initialized && getenv("VELNELOR_USER_ID") ? getenv(variable) : NULL;
}

int bfapi_is_login(void) { return user_value("VELNELOR_USER_ID") != NULL; }

int bfapi_is_velnelor_user(void) { return bfapi_is_login(); }

const char *bfapi_get_user_id(void) { return user_value("VELNELOR_USER_ID"); }

/* size counts the terminator. */
const char *bfapi_get_user_name_ret(int *size) {
    const char *name = user_value("VELNELOR_USER_NAME");
    *size = name ? (int)strlen(name) + 1 : 0;
    return name;
}

const char *bfapi_get_guid(int *ret) {
    const char *guid = user_value("VELNELOR_GUID");
    *ret = guid ? 0 : -1;
    return guid;
}
