// Stand-in for three namespaces of the game that the plug-in imports without using anything from
// them (CG.Client.Player.Interactions, CG.DTO, Utility). A namespace exists in an assembly only
// through a type, so each holds one empty marker.
namespace CG.Client.Player.Interactions { internal static class Marker { } }

namespace CG.DTO { internal static class Marker { } }

namespace Utility { internal static class Marker { } }
