/*
 * A mutable data holder: three flags plus one RegistryState for the CPU priority class, which
 * starts as a fresh instance.
 */
namespace OptiControl;

public sealed class IfeoPriorityState
{
    public bool ExeKeyPresent { get; set; }

    public bool PerfOptionsKeyPresent { get; set; }

    public bool HasForeignData { get; set; }

    public RegistryState CpuPriorityClass { get; set; } = new RegistryState();
}
