namespace Screener.Client.Resources {
    /// <summary>Strongly-typed UI strings.</summary>
    internal static class Strings {
        private static global::System.Resources.ResourceManager _resourceManager;

        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if ((_resourceManager == null))
                    _resourceManager = new global::System.Resources.ResourceManager("Screener.Client.Resources.Strings", typeof(Strings).Assembly);
                return _resourceManager;
            }
        }
    }
}
