/* Stand-in for the Windows advapi32.dll, for running the service under Mono on Linux.
 * Only SetServiceStatus, which the service P/Invokes to report its state to the
 * Windows service manager; there is no such manager here, so it just reports success. */

int SetServiceStatus(void *handle, void *serviceStatus)
{
    (void)handle;
    (void)serviceStatus;
    return 1; /* TRUE */
}
