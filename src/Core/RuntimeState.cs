namespace NortaTia.Core
{
    /// <summary>
    /// Protection switches given on the command line, like "--startup". A protected controller
    /// shares its chip with a cooler (the Wraith Prism fan, the Kraken pump), and with the switch
    /// on the Lighting page leaves it alone.
    /// </summary>
    public static class RuntimeState
    {
        public static bool ProtectPrism() => HasSwitch("--protect-prism");

        public static bool ProtectCooling() => HasSwitch("--protect-cooling");

        private static bool HasSwitch(string name) =>
            Environment.GetCommandLineArgs().Any(argument => argument.Equals(name, StringComparison.OrdinalIgnoreCase));
    }
}
