// Stand-in for the Unity engine (UnityEngine.SceneManagement): a scene is loaded at the end of the
// frame by the builder that the host registered under its name (Engine.RegisterScene).
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static Scene GetActiveScene() => new Scene { name = Engine.ActiveSceneName };

        public static void LoadScene(string sceneName)
        {
            if (!Engine.HasScene(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has no builder.");
                return;
            }
            Engine.RequestScene(sceneName);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            if (!Engine.HasScene(sceneName))
            {
                Debug.LogError($"Scene '{sceneName}' couldn't be loaded because it has no builder.");
                return null;
            }
            var op = new AsyncOperation();
            Engine.RequestSceneAsync(sceneName, op);
            return op;
        }
    }
}
