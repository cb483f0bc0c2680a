namespace LocalizationManager { internal class _N {} }
