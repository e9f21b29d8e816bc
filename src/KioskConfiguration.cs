using System;
using System.Collections.Generic;
using System.Linq;

namespace QUADETRA;

/// <summary>
/// The Windows services this program manages.
/// </summary>
public static class KioskConfiguration
{
    public static IReadOnlyList<SupportedService> SupportedServices { get; } =
    [
        new("Idemia_L1RD_Service", "Morpho RD Service", "Fingerprint Authentication Service"),
        new("MantraMIS100V2AVDM", "Mantra RD Service", "Fingerprint Authentication Service"),
        new("PinpadService", "PeriServices", "Pinpad Service")
    ];

    /// <summary>
    /// Windows service names don't depend on case, so neither does this match.
    /// </summary>
    public static bool IsSupportedService(string serviceName)
    {
        return SupportedServices.Any(service =>
            service.ServiceName.Equals(serviceName, StringComparison.OrdinalIgnoreCase));
    }
}

public sealed record SupportedService(string ServiceName, string DisplayName, string Description);
