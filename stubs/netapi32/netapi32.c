/* Stands in for the domain-join calls of Windows' netapi32.dll (NetGetJoinInformation,
 * NetApiBufferFree): this machine is stand-alone, so it reports the workgroup "WORKGROUP", as an
 * unjoined Windows machine does. Built as libnetapi32.so beside the assemblies. */
#include <stdint.h>
#include <stdlib.h>

enum { NetSetupUnknownStatus, NetSetupUnjoined, NetSetupWorkgroupName, NetSetupDomainName };

int NetGetJoinInformation(const uint16_t *server, uint16_t **name, int *status)
{
    static const char workgroup[] = "WORKGROUP";
    size_t i, n = sizeof workgroup;
    (void)server;
    *name = malloc(n * sizeof(uint16_t));
    if (!*name)
        return 8; /* ERROR_NOT_ENOUGH_MEMORY */
    for (i = 0; i < n; i++)
        (*name)[i] = (uint16_t)workgroup[i];
    *status = NetSetupWorkgroupName;
    return 0;
}

int NetApiBufferFree(void *buffer)
{
    free(buffer);
    return 0;
}
