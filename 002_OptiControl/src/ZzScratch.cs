namespace OptiControl;
public partial class NativeCardGrid {} public partial class PolishGaps {}
