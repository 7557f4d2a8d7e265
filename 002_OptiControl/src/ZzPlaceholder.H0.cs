namespace OptiControl;
public partial class DateOnly {} public partial class LicenseLease {} public partial class RestorePointGuard {}
