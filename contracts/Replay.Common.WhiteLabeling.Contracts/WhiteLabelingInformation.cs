namespace Replay.Common.WhiteLabeling.Contracts
{
    /// <summary>
    /// Branded product names.
    /// </summary>
    public class WhiteLabelingInformation
    {
        [Placeholder("{O3E_PRODUCT_NAME}")]
        public string O3EProductName { get; set; }

        /// <summary>
        /// The names used when no branding is installed.
        /// </summary>
        public static WhiteLabelingInformation GetDefault()
        {
            return new WhiteLabelingInformation { O3EProductName = "O3E" };
        }
    }
}
