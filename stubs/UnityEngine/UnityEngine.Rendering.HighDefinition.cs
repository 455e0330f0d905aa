namespace UnityEngine.Rendering.HighDefinition
{
    public class HDAdditionalLightData { }
}
