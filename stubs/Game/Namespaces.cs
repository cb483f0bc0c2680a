namespace Splatform { internal class _N {} }
namespace SoftReferenceableAssets { internal class _N {} }
