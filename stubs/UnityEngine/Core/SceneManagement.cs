// Stand-in for UnityEngine.SceneManagement (no Unity here): the one scene the host builds in code.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Main";
        public bool isLoaded => true;
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => default;
    }
}
