using System.Security.Principal;

namespace OptiControl;

/// <summary>
/// The current account as the start reads it for the single-instance name. Mono's WindowsIdentity
/// has no User (its getter throws NotImplementedException); there the SID is absent, and the
/// caller falls back to the user name.
/// </summary>
static class WindowsIdentity
{
    public static Account GetCurrent() => new();

    public sealed class Account
    {
        public SecurityIdentifier? User
        {
            get
            {
                using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
                try { return identity.User; }
                catch (NotImplementedException) { return null; }
            }
        }
    }
}
