namespace EvnoTec.NLAT.Core
{
    /// <summary>
    /// LicenseReadingStatus enum.
    /// </summary>
    internal enum LicenseReadingStatus
    {
        /// <summary>
        /// None.
        /// </summary>
        None,
        /// <summary>
        /// AfterUsage.
        /// </summary>
        AfterUsage,
        /// <summary>
        /// Feature.
        /// </summary>
        Feature,
        /// <summary>
        /// Version1.
        /// </summary>
        Version1,
        /// <summary>
        /// Version2.
        /// </summary>
        Version2,
        /// <summary>
        /// Usage.
        /// </summary>
        Usage
    }
}
