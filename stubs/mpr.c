/* Stand-in for Windows' mpr.dll (network connections), built to libmpr.so for Mono.
 * Keeps the connections in memory: WNetAddConnection2W records a local name (or the remote
 * name of a connection without one) and answers 85 when it is already connected;
 * WNetCancelConnection2W removes a connected name, else answers 2250. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

#define NO_ERROR 0
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_NOT_CONNECTED 2250
#define MAX_CONNECTIONS 64
#define MAX_NAME 520

typedef struct
{
    int32_t scope;
    int32_t type;
    int32_t display_type;
    int32_t usage;
    const uint16_t *local_name;
    const uint16_t *remote_name;
    const uint16_t *comment;
    const uint16_t *provider;
} NetResource;

static char connections[MAX_CONNECTIONS][MAX_NAME];

/* UTF-16 to UTF-8 (characters of the basic plane); NULL gives "" */
static void utf8(const uint16_t *text, char *out)
{
    size_t n = 0;
    for (; text != NULL && *text != 0 && n + 3 < MAX_NAME; text++)
    {
        uint16_t c = *text;
        if (c < 0x80)
        {
            out[n++] = (char)c;
        }
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
}

static int find(const char *name)
{
    for (int i = 0; i < MAX_CONNECTIONS; i++)
    {
        if (connections[i][0] != 0 && strcasecmp(connections[i], name) == 0)
        {
            return i;
        }
    }
    return -1;
}

int WNetAddConnection2W(const NetResource *resource, const uint16_t *password, const uint16_t *user_name, int flags)
{
    char local[MAX_NAME], remote[MAX_NAME], user[MAX_NAME];
    utf8(resource->local_name, local);
    utf8(resource->remote_name, remote);
    utf8(user_name, user);
    fprintf(stderr, "mpr: WNetAddConnection2 local=%s remote=%s user=%s password=%s\n",
            local, remote, user, password != NULL && *password != 0 ? "yes" : "no");

    const char *name = local[0] != 0 ? local : remote;
    if (find(name) >= 0)
    {
        return ERROR_ALREADY_ASSIGNED;
    }
    int free_slot = 0;
    while (free_slot < MAX_CONNECTIONS && connections[free_slot][0] != 0)
    {
        free_slot++;
    }
    if (free_slot == MAX_CONNECTIONS)
    {
        return ERROR_NOT_ENOUGH_MEMORY;
    }
    strcpy(connections[free_slot], name);
    return NO_ERROR;
}

int WNetCancelConnection2W(const uint16_t *name, int flags, int force)
{
    char text[MAX_NAME];
    utf8(name, text);
    fprintf(stderr, "mpr: WNetCancelConnection2 name=%s\n", text);

    int i = find(text);
    if (i < 0)
    {
        return ERROR_NOT_CONNECTED;
    }
    connections[i][0] = 0;
    return NO_ERROR;
}
