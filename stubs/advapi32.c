/* Stand-in for the Service Control Manager side of Windows' advapi32.dll, built to
 * libadvapi32.so for Mono. SetServiceStatus keeps the last status reported for each handle;
 * QueryServiceStatus hands it back. */
#include <stdint.h>
#include <stdio.h>

#define MAX_SERVICES 64

typedef struct
{
    int32_t service_type;
    int32_t current_state;
    int32_t controls_accepted;
    int32_t win32_exit_code;
    int32_t service_specific_exit_code;
    int32_t check_point;
    int32_t wait_hint;
} ServiceStatus;

static void *handles[MAX_SERVICES];
static ServiceStatus statuses[MAX_SERVICES];
static int count;

static int find(void *handle)
{
    for (int i = 0; i < count; i++)
    {
        if (handles[i] == handle)
        {
            return i;
        }
    }
    return -1;
}

int SetServiceStatus(void *handle, const ServiceStatus *status)
{
    fprintf(stderr, "advapi32: SetServiceStatus handle=%p state=%d check_point=%d wait_hint=%d\n",
            handle, status->current_state, status->check_point, status->wait_hint);
    int i = find(handle);
    if (i < 0)
    {
        if (count == MAX_SERVICES)
        {
            return 0;
        }
        i = count++;
        handles[i] = handle;
    }
    statuses[i] = *status;
    return 1;
}

int QueryServiceStatus(void *handle, ServiceStatus *status)
{
    int i = find(handle);
    if (i < 0)
    {
        return 0;
    }
    *status = statuses[i];
    return 1;
}
