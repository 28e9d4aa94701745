namespace EvnoTec.NLAT.Core
{
    /// <summary>
    /// BorrowReadingStatus enum.
    /// </summary>
    internal enum BorrowReadingStatus
    {
        /// <summary>
        /// None.
        /// </summary>
		None,
        /// <summary>
        /// Product.
        /// </summary>
        Product,
        /// <summary>
        /// LicExpiry.
        /// </summary>
		LicExpiry,
        /// <summary>
        /// Hybrid.
        /// </summary>
		Hybrid,
        /// <summary>
        /// Id.
        /// </summary>
        Id,
        /// <summary>
        /// User.
        /// </summary>
		User,
        /// <summary>
        /// Expiry.
        /// </summary>
		Expiry,
        /// <summary>
        /// Deduction.
        /// </summary>
		Deduction
    }
}
