namespace WeTank
{
    public enum CameraView
    {
        /// <summary>
        /// The set of available camera modes.
        /// </summary>
        Overview, Chase, Cockpit, Follow, Isometric
    }
}
