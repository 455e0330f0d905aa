namespace CG.Client.Player.Interactions { public class __P19504 { } }
namespace CG.Client.Ship { public class __P17774 { } }
namespace CG.DTO { public class __P23149 { } }
namespace CG.Ship { public class __P5602 { } }
namespace ToolClasses { public class __P5320 { } }
namespace Utility { public class __P18195 { } }
