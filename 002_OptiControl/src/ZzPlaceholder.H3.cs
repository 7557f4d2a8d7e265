namespace OptiControl;
public partial class DisplayIdentity {} public partial class GpuOption {} public partial class GpuProbeResult {} public partial class GpuSettingState {} public partial class OptionalGraphicsTool {}
public partial class DisplayNative { public const uint DmPelsWidth=0,DmPelsHeight=0,DmBitsPerPel=0,DmDisplayFrequency=0,DmDisplayFlags=0,DmDisplayOrientation=0,DmPosition=0; }
