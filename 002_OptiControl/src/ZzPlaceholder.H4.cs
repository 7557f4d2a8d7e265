namespace OptiControl;
public partial class DetectedGame {} public partial class ProcessRow {}
