/*
 * Service startup modes numbered 2 to 4; no member has value 0.
 */
namespace Platform.Services.Data
{
    public enum StartupMode
    {
        Automatic = 2,
        Manual = 3,
        Disabled = 4,
    }
}
