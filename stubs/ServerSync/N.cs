namespace ServerSync { internal class _N {} }
