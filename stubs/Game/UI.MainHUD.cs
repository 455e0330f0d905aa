namespace UI.MainHUD
{
    public class ContextInfoDisplay { }
    public class EscapeMenu { }
    public class JetpackHUD { }
    public class MissionListUIController { }
    public class ReticleDisplayHUD { }
    public class ShipInfoHUD { }
}
