/*
 * Names the five camera views the game can switch between.
 */
namespace WeTank
{
    public enum CameraView
    {
        Overview, Chase, Cockpit, Follow, Isometric
    }
}
