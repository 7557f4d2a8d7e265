namespace OptiControl;
public partial class CpuTopology {} public partial class CrashEventRow {} public partial class DiagnosticCheck {} public partial class DiagnosticScanResult {} public partial class DiskSpaceReading {} public partial class HealthSnapshot {} public partial class NativeGauge {} public partial class PowerPlan {} public partial class TimeoutState {}
public partial class GamingCheck { public class HardwareInfo{} public interface ISource{} public class Verdict{} }
public partial class Domain { public class StatusState{} public class Statuses{} }
