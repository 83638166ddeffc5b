namespace ShamrockSaver
{
    /// <summary>
    /// The screensaver's settings, at their defaults.
    /// </summary>
    sealed class Settings
    {
        public float DensityScale = 1f;         // the spacing and size factor of the shapes
        public float SceneSeconds = 30f;        // one scene's length
    }
}
