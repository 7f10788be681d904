/*
 * Abstracts where a tank's per-frame command comes from, for players or bots.
 */
namespace WeTank
{
    public interface ITankInput
    {
        TankCommand ReadCommand(TankActor tank);
    }
}
