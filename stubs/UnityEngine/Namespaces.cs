namespace UnityEngine.UI { internal class _N {} }
namespace UnityEngine.EventSystems { internal class _N {} }
namespace UnityEngine.Events { internal class _N {} }
namespace UnityEngine.SceneManagement { internal class _N {} }
namespace TMPro { internal class _N {} }
