namespace CG.Ship.Modules
{
    public class BatteryChargerSocket { }
    public class FabricatorModule { }
    public class ModuleDef { }
}
