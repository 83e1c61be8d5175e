namespace Evvofen.Dante.Service.DanteApi.DanteEventArgs
{
    /// <summary>
    /// Possible values for the "ChangeType" parameter.
    /// </summary>
    public enum StatusChangedType
    {
        /// <summary>
        /// Error
        /// </summary>
        ERROR = -1,

        /// <summary>
        /// Device Found
        /// </summary>
        DEVICE_FOUND,

        /// <summary>
        /// Device Removed
        /// </summary>
        DEVICE_REMOVED,

        /// <summary>
        /// GPIO line change
        /// </summary>
        GPIO,

        /// <summary>
        /// Local Network Adapter
        /// </summary>
        LOCAL_NETWORK_ADAPTER,

        /// <summary>
        /// The ping status changed
        /// </summary>
        PING_CHANGED
    }
}
