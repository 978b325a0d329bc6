/*
 * Holds the constant -1000 behind Bandwidth.Auto, Signal.Auto and EncoderConfig.Auto.
 */
namespace VALMEBEX.IceLink.Opus
{
    internal static class OpusAuto
    {
        public static int Value
        {
            get
            {
                return -1000;
            }
        }
    }
}
