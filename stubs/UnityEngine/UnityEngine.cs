namespace UnityEngine
{
    public class ParticleSystem : Component { }
    public class Camera : Behaviour { }
    public class Animator : Behaviour { }
    public enum HumanBodyBones { }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public static class Resources { }
    public class ResourcesAPI { }
}
