using CG.Space;

// Stand-in for the game's CG namespace: an object made from a registered asset (its container id).
namespace CG
{
    /// <summary>A space object built from an asset, known by the asset's container id.</summary>
    public class AbstractCloneStarObject : OrbitObject
    {
        public GUIDUnion ContainerGuid;
        public bool DestroyRequested { get; internal set; }
    }
}
