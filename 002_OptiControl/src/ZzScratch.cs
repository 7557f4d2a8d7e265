namespace OptiControl;
public partial class AppFixtureSource {} public partial class NativeCardGrid {} public partial class PolishGaps {}
