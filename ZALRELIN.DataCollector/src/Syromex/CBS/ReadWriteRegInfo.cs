/*
 * Defines the phases at which registration is checked, the result codes a check can report, and a
 * callback that receives a result together with its message.
 */
using System.Runtime.InteropServices;

namespace Syromex.CBS
{
    public enum RegCheckType
    {
        /// <summary>
        /// Window 刚刚加载时对用户进行是否有效注册检测
        /// </summary>
        CheckOnStart = 0,

        /// <summary>
        /// 注册成功后的，注册后检测
        /// </summary>
        CheckOnRegister = 1,

        /// <summary>
        /// 持续检测，是否维持注册状态
        /// </summary>
        Checkcontinually = 2
    }

    public enum RegCheckResult
    {
        OK = 0,
        Warning = 1,
        Error = 2,
        Quit = 3,
        Refund = 4
    }

    /// <summary>
    /// Message is marshalled as a UTF-16 string pointer when the callback crosses the native
    /// boundary.
    /// </summary>
    public delegate void RegCheckCallBack(
        RegCheckResult CheckResult,
        [MarshalAs(UnmanagedType.LPWStr)]string Message);
}
