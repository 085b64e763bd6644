/*
 * Console commands sent to the processor.
 */
namespace SOLNOTEC.License
{
    public static class SOLNOTECHomeConsole
    {
        /// <summary>
        /// Asks the processor for its version.
        /// </summary>
        public const string cVersion = "ver";
    }
}
