namespace OptiControl;

