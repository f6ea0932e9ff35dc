namespace Xsa.InstConfiguration
{
    internal static class Configuration
    {
        /// <summary>
        /// Version a new configuration file gets, and the highest one the parser understands.
        /// The system section is only read back in full from a single-file (version 0) system file.
        /// </summary>
        internal const int LatestXmlFileSyntaxVersion = XsaConfigConstants.Ver_SingleFile;
    }
}
