namespace Ultimate.COMM.JY
{
    /// <summary>
    /// Plain integer codes returned by the driver layer. NoError is the driver's own success code
    /// (0); the error codes are the negative values of the same names in JYDriverExceptionPublic.
    /// </summary>
    public static class JYErrorCode
    {
        public const int NoError = 0;
        public const int ErrorParam = -10002;
        public const int UserBufferError = -10005;
    }
}
