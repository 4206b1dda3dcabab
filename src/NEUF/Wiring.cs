/*
 * How the device is wired to its servers. The application profile offers ASExtAuth, EQIntAuth
 * and ASEQIntAuth; the application context checks EQOut, EQOutAS and ASEQ. Each pair is one mode:
 * ASExtAuth keeps only the AS (secure) endpoint, EQIntAuth only the EQ (unsecure) ones, and
 * ASEQIntAuth both.
 */
namespace QuaveVio.DeviceManagement.Plugins.NEUF
{
    // Mono's Enum.ToString picks among names of one value by their order here; this order makes it
    // give the names the profile offers (ASExtAuth, EQIntAuth, ASEQIntAuth).
    public enum Wiring
    {
        None,
        EQ,
        ASEQ = 2,
        ASEQIntAuth = ASEQ,
        EQOut = 3,
        ASExtAuth = EQOut,
        EQIntAuth = 4,
        EQOutAS = EQIntAuth
    }
}
