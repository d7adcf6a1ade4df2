namespace NortaTia.Core
{
    /// <summary>A sensor source for the pages; FenrovioHardwareProvider is the one the app uses.</summary>
    public interface IHardwareProvider
    {
    }
}
