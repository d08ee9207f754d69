/*
 * Three distribution modes: LastHit, MostDamage and EveryPlayer.
 */
namespace RenneNex.Models
{
    public enum DistributionMode
    {
        LastHit,
        MostDamage,
        EveryPlayer
    }
}
