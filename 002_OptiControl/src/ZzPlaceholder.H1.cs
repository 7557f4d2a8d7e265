namespace OptiControl;
public partial class IMachineRegistry {} public partial class IUserRegistry {} public partial class OptiProfileDocument {} public partial class StartupIdentity {} public partial class StartupState {} public partial class UserSetting {}
