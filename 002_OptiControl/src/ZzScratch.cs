namespace OptiControl;
public partial class NativeCardGrid {}
