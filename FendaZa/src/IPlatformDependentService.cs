namespace FendaZa
{
    /// <summary>
    /// Services each platform head supplies through DependencyService.
    /// </summary>
    public interface IPlatformDependentService
    {
        /// <summary>
        /// Returns the image with its colour channels swapped as the given profile says.
        /// </summary>
        byte[] ImageColorProfiler(byte[] imageData, int profile);

        /// <summary>
        /// Returns the image with each colour channel scaled by the given level.
        /// </summary>
        byte[] ImageColorizer(byte[] imageData, byte red, byte green, byte blue);
    }
}
