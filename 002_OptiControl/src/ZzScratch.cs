namespace OptiControl;
public partial class AppFixtureSource {} public partial class NativeCardGrid {}
