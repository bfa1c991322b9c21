namespace USMTUtils
{
    /// <summary>
    /// One progress update from ScanState or LoadState, with progress given at item, state and
    /// whole-run scope. Item starts as an empty string, so it is never null unless a caller assigns
    /// null.
    /// </summary>
    public class NotificationEventData
    {
        /// <summary>
        /// Current item index is in overall.
        /// </summary>
        public int ItemIndex { get; set; }

        /// <summary>
        /// The number of items.
        /// </summary>
        public int ItemsCount { get; set; }

        /// <summary>
        /// Current state of ScanState or LoadState
        /// </summary>
        public USMTState State { get; set; }

        /// <summary>
        /// Result of ScanState or LoadState
        /// </summary>
        public USMTResult Result { get; set; }

        /// <summary>
        /// user item name. such as chrome, excel, policy and so on which can represent by this.
        /// </summary>
        public string Item { get; set; } = string.Empty;

        /// <summary>
        /// completed percent of current item. the range between 0 ~ 100.
        /// </summary>
        public int ItemProgressValue { get; set; }

        /// <summary>
        /// completed percent of state( ScanState/LoadState), the range between 0~100.
        /// </summary>
        public int StateProgressValue { get; set; }

        /// <summary>
        /// completed percent of ScanState or LoadState including Restart proccess, the range between 0  ~ 100.
        /// </summary>
        public int TotalProgressValue { get; set; }

        public string Line { get; set; }
    }
}
