namespace Opsive.UltimateCharacterController.Camera
{
    public class CameraController { }
}
