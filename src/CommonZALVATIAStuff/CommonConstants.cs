namespace CommonZALVATIAStuff
{
    public static class CommonConstants
    {
        public const ushort DEFAULT_START_ADDR = 0x0;
        public const byte PORT_REQUEST_NUM = 4;
        public const byte BT_PORT_REQUEST_NUM = 10;
        public const ushort MAX_ALLOWED_SUBSEQUENT_TIMEOUT = 60;    // Number of failed (not received) ZALVATIA responses before giving up on ZALVATIA
        /// <summary>
        /// Kept below MAX_ALLOWED_SUBSEQUENT_TIMEOUT, so "link lost" is reported before giving up.
        /// </summary>
        public const ushort LINK_LOST_SUBSEQUENT_TIMEOUT = 20;      // Number of failed (not received) ZALVATIA responses before "link lost" message
    }
}
