namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
    public struct Scene { }
}
