namespace Companion;

static class ProductBuild {
    /// <summary>The release catalogue's path on the update server.</summary>
    public const string AppcastPath = "/appcast.json";
}
