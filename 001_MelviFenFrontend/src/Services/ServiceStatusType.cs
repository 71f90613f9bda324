/*
 * Lists the states a service can report, with fixed numeric values.
 */
namespace MelviFen.Frontend.Services;

public enum ServiceStatusType
{
    NotRunning = 0,
    Running = 1,
    Error = 2,
}
