namespace BepInEx { internal class _N {} }
namespace BepInEx.Configuration { internal class _N {} }
namespace BepInEx.Logging { internal class _N {} }
namespace BepInEx.Bootstrap { internal class _N {} }
