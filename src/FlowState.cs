/*
 * Lists the app's top-level flow stages, from boot to an active session.
 */
namespace WeTank
{
    public enum FlowState
    {
        Boot = 0,
        MainMenu = 1,
        Connecting = 2,
        InSession = 3
    }
}
