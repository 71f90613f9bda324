/*
 * Pairs a service status value with a free-text details string that defaults to empty.
 */
namespace MelviFen.Frontend.Services;

public class ServiceStatusInfo
{
    public ServiceStatusType Status { get; set; }
    public string Details { get; set; } = "";
}
