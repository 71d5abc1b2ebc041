/* Stand-in for the Windows service control manager's SetServiceStatus in advapi32.dll:
   it writes the state it is given on one line to stderr and reports success. */
#include <stdio.h>

struct ServiceStatus
{
    int dwServiceType;
    int dwCurrentState;
    int dwControlsAccepted;
    int dwWin32ExitCode;
    int dwServiceSpecificExitCode;
    int dwCheckPoint;
    int dwWaitHint;
};

int SetServiceStatus(void *handle, struct ServiceStatus *serviceStatus)
{
    fprintf(stderr, "SetServiceStatus: %d\n", serviceStatus->dwCurrentState);
    return 1;
}
