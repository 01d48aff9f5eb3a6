/*
 * Defines three license levels: free, annual paid and lifetime paid.
 */
namespace FennoNix
{
    public enum LicenseTier
    {
        Free,
        ProAnnual,
        ProLifetime
    }
}
