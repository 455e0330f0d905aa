namespace RuntimeAssets
{
    public class RuntimeAssetLoadingService { public System.Collections.IEnumerator Initialize() { yield break; } }
}
