/*
 * Names every sound effect by a fixed integer id, from gameplay sounds through UI clicks to bomb
 * sounds.
 */
namespace WeTank
{
    public enum SfxId
    {
        Fire = 0,
        Bounce = 1,
        BulletClash = 2,
        Explode = 3,
        Blocked = 4,
        UiClick = 5,
        UiHover = 6,
        CountdownTick = 7,
        CountdownGo = 8,
        Respawn = 9,
        Join = 10,
        Leave = 11,
        Win = 12,
        BombDrop = 13,
        BombArm = 14,
        BombBlast = 15
    }
}
