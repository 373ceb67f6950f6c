// Stand-in for the Unity engine's UnityEngine.SceneManagement (Scene, SceneManager), written from how
// the mod calls them. The game's scenes are not in the stand-in: the host hands in each scene's content
// (BuildScenes, in build order). LoadScene takes effect at the start of the next frame: it ends the
// objects of the scene before, except those kept by DontDestroyOnLoad, and creates the loaded scene's
// objects; every object counts as being in the active scene. Not Unity's code.
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool IsValid() => name != null;

        public static bool operator ==(Scene a, Scene b) => a.name == b.name && a.buildIndex == b.buildIndex;
        public static bool operator !=(Scene a, Scene b) => !(a == b);
        public override bool Equals(object other) => other is Scene s && this == s;
        public override int GetHashCode() => (name ?? string.Empty).GetHashCode() ^ buildIndex;
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = string.Empty };
        private static Scene? loading;

        /// <summary>The scenes of the build, by build index: a name and what creates its objects (not Unity's API; the host sets it).</summary>
        public static (string name, System.Action content)[] BuildScenes = new (string, System.Action)[0];

        public static Scene GetActiveScene() => active;

        public static void LoadScene(int sceneBuildIndex) => loading = new Scene { name = sceneBuildIndex >= 0 && sceneBuildIndex < BuildScenes.Length ? BuildScenes[sceneBuildIndex].name : string.Empty, buildIndex = sceneBuildIndex };

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void LoadScene(string sceneName) => loading = new Scene { name = sceneName, buildIndex = System.Array.FindIndex(BuildScenes, s => s.name == sceneName) };

        internal static void FinishLoading()
        {
            if (loading == null) return;
            active = loading.Value;
            loading = null;
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go != null && go.transform.parent == null && !go.keptOnLoad && !go.isPrefabAsset) Object.Destroy(go);
            }
            if (active.buildIndex >= 0) BuildScenes[active.buildIndex].content();
        }
    }
}
