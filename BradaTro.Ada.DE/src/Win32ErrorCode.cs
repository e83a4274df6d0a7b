namespace BradaTro.Ada.DE
{
    /// <summary>
    /// Win32 error codes compared with Marshal.GetLastWin32Error.
    /// </summary>
    public enum Win32ErrorCode
    {
        ERROR_INSUFFICIENT_BUFFER = 122
    }
}
