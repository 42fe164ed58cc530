// STAND-IN: the maker's licensing package (Rennedex.Licensing) is not served by any registry.
// This replacement only lets the library compile and run. It never grants a licence: IsValid is
// always false, whatever key, setting or date is supplied, so the root component logs its
// licence error to the browser console as it would for an unlicensed installation.
namespace Rennedex.Licensing;

public sealed class LicenseState
{
    public bool IsValid => false;

    public string? ErrorMessage =>
        "Rennedex.PowerTools.Blazor license not valid: no license could be verified (stand-in licensing package).";
}
