// Stand-in for the Unity engine's UnityEngine.SceneManagement (Scene, SceneManager), written from how
// the mod calls them. The game's scenes are not in the stand-in: LoadScene only makes the named (or
// numbered) scene the active one; every object counts as being in the active scene. Not Unity's code.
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

        public static Scene GetActiveScene() => active;

        public static void LoadScene(int sceneBuildIndex) => active = new Scene { name = string.Empty, buildIndex = sceneBuildIndex };

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void LoadScene(string sceneName) => active = new Scene { name = sceneName, buildIndex = -1 };
    }
}
