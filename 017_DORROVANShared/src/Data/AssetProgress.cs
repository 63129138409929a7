namespace DORROVAN.Shared.Data
{
    /// <summary>
    /// Reports the progress of an asset operation (0-100) to an optional callback.
    /// </summary>
    public static class AssetProgress
    {
        public static void Report(Action<float> onProgress, float percent) => onProgress?.Invoke(percent);
    }
}
