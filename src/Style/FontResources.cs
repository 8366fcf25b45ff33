/*
 * A compile-time constant, so its value is copied into each caller when built.
 */
namespace DaltaNor.Style
{
    public static class FontResources
    {
        public const double Small = 12;
    }
}
