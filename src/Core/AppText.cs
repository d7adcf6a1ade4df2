namespace NortaTia.Core
{
    /// <summary>How a question is put to the user: Caution marks one that can upset hardware.</summary>
    public enum UiMode { Normal, Caution }

    public static class AppText
    {
        public const string CooldownProgrammingConfirm =
            "Kontroler NZXT Kraken jest w trybie programowania i steruje też pompą. Zapis diod uruchomi cooldown chłodzenia, w którym kolejne zapisy są wstrzymane. Kontynuować?";
    }
}
