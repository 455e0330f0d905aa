namespace ResourceAssets
{
    public class CarryableDef { }
    public class CloneStarObjectDef { }
    public class CompositeWeaponDataDef { }
    public interface ISelfReferencingResourceAsset { }
    public class ResourceAssetDef { }
    public class ResourceAssetContainer { }
    public class CraftableItemRef { }
    public class CompositeWeaponDataContainer { }
    public class CarryableContainer { }
}
