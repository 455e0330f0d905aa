// Stand-in for Unity's HD render pipeline light data: a light's intensity in physical units.
namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }

    public class HDAdditionalLightData : MonoBehaviour
    {
        public float intensity { get; private set; }
        public LightUnit lightUnit { get; private set; }

        public void SetIntensity(float intensity, LightUnit unit)
        {
            this.intensity = intensity;
            lightUnit = unit;
        }
    }
}
