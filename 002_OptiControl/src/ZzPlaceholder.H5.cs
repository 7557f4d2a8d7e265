namespace OptiControl;
public partial class AppTweak {} public partial class RemoteSwitches {}
public partial class PowerPlanCopyTarget { public interface IApi{} }
public partial class PowerSchemeTarget { public interface IApi{} }
