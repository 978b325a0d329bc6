using System.Runtime.InteropServices;

namespace VALMEBEX.IceLink
{
    /// <summary>
    /// The language the program was built from.
    /// </summary>
    public enum SourceLanguage
    {
        /// <summary>
        /// C#.
        /// </summary>
        Cs
    }

    /// <summary>
    /// The processor architecture, or Pcl for a portable build.
    /// </summary>
    public enum Architecture
    {
        /// <summary>Portable class library.</summary>
        Pcl,
        /// <summary>x86.</summary>
        X86,
        /// <summary>x86-64.</summary>
        X64,
        /// <summary>ARM.</summary>
        Arm,
        /// <summary>ARM64.</summary>
        Arm64
    }

    /// <summary>
    /// What the program runs on.
    /// </summary>
    public class Platform
    {
        /// <summary>
        /// Gets the platform of this process.
        /// </summary>
        public static Platform Instance { get; } = new Platform();

        /// <summary>
        /// Gets the source language.
        /// </summary>
        public SourceLanguage SourceLanguage
        {
            // Always Cs.
            get { return SourceLanguage.Cs; }
        }

        /// <summary>
        /// Gets the processor architecture.
        /// </summary>
        public Architecture Architecture
        {
            get
            {
                switch (RuntimeInformation.ProcessArchitecture)
                {
                    // Only X86, Arm and Arm64 are mapped by name.
                    case System.Runtime.InteropServices.Architecture.X86: return Architecture.X86;
                    case System.Runtime.InteropServices.Architecture.Arm: return Architecture.Arm;
                    case System.Runtime.InteropServices.Architecture.Arm64: return Architecture.Arm64;
                    // X64 and every architecture not listed above report X64.
                    default: return Architecture.X64;
                }
            }
        }

        /// <summary>
        /// Gets whether this is a mobile device (an Android or iOS system).
        /// </summary>
        public bool IsMobile
        {
            // Decided by the running operating system alone. Any other system, desktop or not, is
            // not mobile.
            get { return System.OperatingSystem.IsAndroid() || System.OperatingSystem.IsIOS(); }
        }
    }
}
