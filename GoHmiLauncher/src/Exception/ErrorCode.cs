namespace GoPxLNETCommon.Exception
{
    /// <summary>
    /// Native error codes the launcher compares with Win32Exception.NativeErrorCode.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// ERROR_CANCELLED: ShellExecuteEx gives it when the user declines the SmartScreen prompt.
        /// </summary>
        E_SMARTSCREEN_APP_INSTALL_BLOCKED = 1223,
    }
}
