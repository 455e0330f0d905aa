namespace CG.Graphics
{
    public class SpaceObjectOcclusionController { }
}
