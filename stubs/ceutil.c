/* Stand-in for ActiveSync's CEUTIL.Dll, which is not on this machine: only the device side
   that SendToNotes calls. CeGetDeviceId returns the id of the connected device, which the
   user sets for the run in CE_DEVICE_ID; 0, no device connected, when it is not set. */
#include <stdlib.h>

int CeGetDeviceId(void)
{
    const char *id = getenv("CE_DEVICE_ID");
    return id ? atoi(id) : 0;
}
