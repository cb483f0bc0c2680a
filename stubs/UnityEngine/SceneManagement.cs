// Stand-in for UnityEngine.SceneManagement: only the namespace, as nothing that is built calls into it.
namespace UnityEngine.SceneManagement { internal static class _N { } }
