/*
 * Wraps native product-client libraries through P/Invoke so managed code can do several jobs:
 * initialise usage statistics, record counters and custom strings, submit server registration
 * checks, track usage counts, fetch new install package details and report crash and experience
 * data. The static startSuccess flag ties these together. Init and then Start each overwrite it
 * with the native result, and most optional wrappers do nothing, or return false or -1, until it
 * is true. Wrappers with a try block swallow any exception, such as a native library that fails to
 * load, and turn it into that same failure value. The crash-module, experience-data, custom-string
 * and property calls go to native code without consulting the flag.
 */
namespace Syromex.CBS
{
    using System;
    using System.Runtime.InteropServices;
    using System.Text;
    using Syromex;
    using Syromex.WSDATA;

    /// <summary>
    /// 产品统一客户端数据收集
    /// </summary>
    public class ProductClient
    {
        /// <summary>
        /// Private setter half of the EnableDataCollect property below; the matching getter extern
        /// is declared further down with the other externs.
        /// </summary>
        [DllImport("CBSProductClient.dll")]
        private static extern bool CBSSetEnableDataCollect(bool enable);

        /// <summary>
        /// 获取是否启用统计功能
        /// </summary>
        public static bool EnableDataCollect
        {
            get
            {
                // Reads the setting from the native library on every access, not gated on
                // startSuccess and not wrapped in try, so a load failure reaches the caller as an
                // exception.
                return CBSGetEnableDataCollect();
            }
            set
            {
                // Writes straight through to native code; nothing is cached on the managed side,
                // so the next get reflects whatever the native side stores.
                CBSSetEnableDataCollect(value);
            }
        }

        #region dll function
        // 通过DLL模块来初始化本地客户端数据
        private static bool startSuccess = false; // 标示DataCollect通知是否init成功

        #region 定义外部函数
        //------ 必须调用方法 ----------
        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern bool CBSHPInit(int productID, [MarshalAs(UnmanagedType.LPWStr)] string productVersion, [MarshalAs(UnmanagedType.LPWStr)] string productEmail);

        [DllImport("CBSProductClient.dll")]
        private static extern bool CBSHPUnInit();

        [DllImport("CBSProductClient.dll")]
        private static extern bool CBSHPStart();

        [DllImport("CBSProductClient.dll")]
        private static extern bool CBSHPStop();

        /// <summary>
        /// The extern names differ from their native EntryPoint values so that the public
        /// InitCrashModule and UnInitCrashModule wrappers can use the native names; ExactSpelling
        /// stops the marshaller from trying A/W-suffixed variants.
        /// </summary>
        [DllImport("wscrashcli.dll", EntryPoint = "InitCrashModule", ExactSpelling = true,
                  CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int InitCrashModuleInno(int pid, string ver, string cmd, string para, string dir);

        [DllImport("wscrashcli.dll", EntryPoint = "UnInitCrashModule", ExactSpelling = true,
                  CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int UnInitCrashModuleInno();

        //------ 可选方法 ---------------
        [DllImport("CBSProductClient.dll")]
        private static extern void CBSSetDataCollectPID(int dataCollectPID);

        [DllImport("CBSProductClient.dll")]
        private static extern void CBSChangPID(int langChangedPID);

        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern bool CBSHPLocalRegister([MarshalAs(UnmanagedType.LPWStr)] string email, [MarshalAs(UnmanagedType.LPWStr)] string regCode);

        [DllImport("CBSProductClient.dll")]
        private static extern void CBSHPAntiEmailRecordStopTime();

        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern void CBSCommIncreaseDataCollectEx([MarshalAs(UnmanagedType.LPWStr)] string target, [MarshalAs(UnmanagedType.LPWStr)] string key);

        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern void CBSAutoCreatedIncreaseDataCollectEx([MarshalAs(UnmanagedType.LPWStr)] string target, [MarshalAs(UnmanagedType.LPWStr)] string key);

        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern void CBSCustomStringDataCollectEx([MarshalAs(UnmanagedType.LPWStr)] string target, [MarshalAs(UnmanagedType.LPWStr)] string value);

        [DllImport("CBSProductClient.dll")]
        private static extern void CBSUploadCollectData();

        /// <summary>
        /// Shares its name with the public CollectExpData overloads; the compiler picks this one
        /// when called with (string, string, long), and a literal 0 widens to long.
        /// </summary>
        [DllImport("usExp.dll", CharSet = CharSet.Unicode)]
        private static extern bool CollectExpData(string ExpName, string ExpMessage, long lUnixTime);

        /// <summary>
        /// The public StartExpDataCollect overload takes an enum, while this private one takes the
        /// brand string the enum is mapped to.
        /// </summary>
        [DllImport("usExp.dll", CharSet = CharSet.Unicode)]
        private static extern int StartExpDataCollect(string ConfigPath, string BrandName);

        [DllImport("usExp.dll", EntryPoint = "StopExpDataCollect", CharSet = CharSet.Unicode)]
        private static extern int StopExpDataCollectInno();

        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern bool CBSCaptureExceptionData(int productpid, string version, string szExLogFile, string szCrashFile, string szFeedBackFile, string szResourceFile, string szErrorType, int nErrorTime);

        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern int CBSGetUsableCount(int nPID, string Email);

        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern int CBSGetSumCount(int nPID, string Email);

        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern int CBSSetUsedRecord(int nPID, string Email);

        /// <summary>
        /// The native side writes the remaining usable count into nUsableCount; that value reaches
        /// the caller through the public wrapper's own ref parameter.
        /// </summary>
        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern int CBSSetPreUsedRecords(int nPID, string Email, int nCount, ref int nUsableCount);

        /// <summary>
        /// Each Out StringBuilder is a caller-allocated buffer that native code fills, so its
        /// capacity must be set before the call; the wrappers below do this.
        /// </summary>
        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern bool CBSGetNewInstallPackage(int productpid
                                                           , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder installpath
                                                           , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder version
                                                           , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder whatsnew
                                                           , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder email
                                                           , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder regkeycode);

        /// <summary>
        /// Same as CBSGetNewInstallPackage, plus a package type written back through PackType.
        /// </summary>
        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern bool CBSGetNewInstallPackageEx(int productpid
                                                             , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder installpath
                                                             , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder version
                                                             , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder whatsnew
                                                             , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder email
                                                             , [MarshalAs(UnmanagedType.LPWStr), Out] StringBuilder regkeycode
                                                             , ref long PackType);

        #region 验证函数
        /// <summary>
        /// Registers the managed delegate that native code invokes when an asynchronous
        /// registration check finishes.
        /// </summary>
        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern void CBSHPSetAntiEmailBreakerFinishCallBack(RegCheckCallBack checkCallBack);
        [DllImport("CBSProductClient.dll", CharSet = CharSet.Unicode)]
        private static extern bool CBSHPAntiEmailBreaker([MarshalAs(UnmanagedType.LPWStr)] string Email, [MarshalAs(UnmanagedType.LPWStr)] string LangID, RegCheckType CheckType);
        #endregion

        [DllImport("CBSProductClient.dll")]
        private static extern bool CBSGetEnableDataCollect();

        [DllImport("CBSProductClient.dll")]
        private static extern bool CBSGetProductSuitEnable();

        /// <summary>
        /// Public extern that fills all six ref arguments in one call; the two URL strings are
        /// marshalled as wide strings both in and out.
        /// </summary>
        [DllImport("CBSProductClient.dll", EntryPoint = "CBSGetProductSuit", CharSet = CharSet.Unicode)]
        public static extern void GetProductSuit(ref long RegPageHeight, ref long RegPageWidth, [MarshalAs(UnmanagedType.LPWStr)] ref string RegPageURL
                                                                                                , ref long UnRegPageHeight, ref long UnRegPageWidth, [MarshalAs(UnmanagedType.LPWStr)] ref string UnRegPageURL);

        [DllImport("CBSProductClient.dll")]
        private static extern bool CBSGetEnableTips();
        [DllImport("CBSProductClient.dll")]
        private static extern void CBSSetEnableTips(bool enable);

        #endregion // end of private extern methods

        #region public static methods
        /// <summary>
        /// 初始化方法
        /// </summary>
        /// <param name="productID">产品ID</param>
        /// <param name="productVersion">产品版本号</param>
        /// <param name="productEmail">产品邮件</param>
        /// <returns>是否成功</returns>
        public static bool Init(int productID, string productVersion, string productEmail = "")
        {
            try
            {
                // Init and Start share one flag, so a later Start result replaces this one.
                startSuccess = CBSHPInit(productID, productVersion, productEmail);
                return startSuccess;
            }
            catch
            {
                // Any exception from the native call, for example a DLL that cannot be loaded,
                // leaves the client marked as not started rather than propagating.
                startSuccess = false;
                return startSuccess;
            }
        }

        /// <summary>
        /// 反初始化方法
        /// </summary>
        /// <returns>是否成功</returns>
        public static bool UnInit()
        {
            // Short-circuits: if neither Init nor Start succeeded, the native uninit is never
            // called and false is returned; the flag itself is not reset here.
            return startSuccess && CBSHPUnInit();
        }

        /// <summary>
        /// 开始方法
        /// </summary>
        /// <returns>是否成功</returns>
        public static bool Start()
        {
            try
            {
                // Overwrites the Init result: after Init returns true and Start returns false,
                // startSuccess is false and every gated wrapper becomes a no-op.
                startSuccess = CBSHPStart();
                return startSuccess;
            }
            catch
            {
                startSuccess = false;
                return startSuccess;
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        /// <returns>是否成功</returns>
        public static bool Stop()
        {
            // Same short-circuit as UnInit: no native stop call unless the flag is set, and the
            // flag keeps its value afterwards.
            return startSuccess && CBSHPStop();
        }

        public static int InitCrashModule(int pid, string ver, string cmd, string para, string dir)
        {
            // Independent of Init/Start: not gated on startSuccess and not wrapped in try, so the
            // native int result or any exception goes straight to the caller.
            return InitCrashModuleInno(pid, ver, cmd, para, dir);
        }

        public static int UnInitCrashModule()
        {
            return UnInitCrashModuleInno();
        }
        #endregion // end of public static methods

        #region 可选方法

        /// <summary>
        /// Data Collect for Language Package
        /// Use On Loaded Language Finished
        /// </summary>
        /// <param name="dataCollectPID"></param>
        public static void SetDataCollectPID(int dataCollectPID)
        {
            try
            {
                // Every gated void wrapper follows this pattern: skip silently when not started,
                // and swallow any native exception so callers never need their own handling.
                if (startSuccess)
                {
                    CBSSetDataCollectPID(dataCollectPID);
                }
            }
            catch
            {
            }
        }

        //切换语言
        public static void ChangPID(int langChangedPID)
        {
            try
            {
                if (startSuccess)
                {
                    // Forwards a new product id after a language switch, under the same
                    // silent-skip rule.
                    CBSChangPID(langChangedPID);
                }
            }
            catch
            {
            }
        }

        public static bool LocalRegister(string email, string regCode)
        {
            try
            {
                // Returns false without touching native code when not started; otherwise the
                // native registration result passes through unchanged.
                return startSuccess ? CBSHPLocalRegister(email, regCode) : false;
            }
            catch
            {
                return false;
            }
        }

        public static void RecordStopTime()
        {
            // Gated on startSuccess, but with no try block, so an exception from the native call
            // reaches the caller.
            if (startSuccess)
            {
                CBSHPAntiEmailRecordStopTime();
            }
        }

        #region 服务器注册验证

        #region 用于接收注册验证结果的回调事件
        /// <summary>
        /// Raised from native code once a RegCheck submission completes; subscribers receive the
        /// result and message on whatever thread the native library uses for the callback.
        /// </summary>
        public static event RegCheckCallBack CheckComplete;
        /// <summary>
        /// Held in a static field so the delegate handed to native code stays reachable and is not
        /// garbage collected while native code may still call it.
        /// </summary>
        private static RegCheckCallBack callBackHandler = new RegCheckCallBack(RegCheckResultHandler);

        private static void RegCheckResultHandler(RegCheckResult CheckResult, string Message)
        {
            // With no subscribers, the native result is dropped silently.
            if (CheckComplete != null)
            {
                CheckComplete(CheckResult, Message);
            }
        }
        /// <summary>
        /// 服务器注册验证
        /// </summary>
        /// <param name="Email">用户邮件</param>
        /// <param name="LangID">语言ID，如en-us</param>
        /// <param name="CheckType">验证类型</param>
        /// <returns>是否提交检测成功,true表示成功提交检测，结果在回调事件中返回</returns>
        public static bool RegCheck(string Email, string LangID, RegCheckType CheckType)
        {
            try
            {
                if (startSuccess)
                {
                    // Re-registers the callback before every submission, so the handler is in
                    // place even when RegCheck is the first registration call made.
                    CBSHPSetAntiEmailBreakerFinishCallBack(callBackHandler);
                    // True only means the check was submitted; the outcome arrives later through
                    // CheckComplete.
                    return CBSHPAntiEmailBreaker(Email, LangID, CheckType);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// 服务器注册验证，使用默认语言ID"English"
        /// </summary>
        /// <param name="Email">用户邮件</param>
        /// <returns>是否提交检测成功,true表示成功提交检测，结果在回调事件中返回</returns>
        public static bool RegCheck(string Email)
        {
            // Convenience overload that fixes the language to "English" and the check type to
            // CheckOnStart.
            return RegCheck(Email, "English", RegCheckType.CheckOnStart);
        }
        #endregion

        #endregion

        public static void CommIncreaseDataCollect(string target, string key)
        {
            try
            {
                if (startSuccess)
                {
                    // Forwarded only after a successful Init/Start; otherwise the increment for
                    // this target and key is lost without any error.
                    CBSCommIncreaseDataCollectEx(target, key);
                }
            }
            catch
            {
            }
        }

        public static void AutoCreatedIncreaseDataCollect(string target, string key)
        {
            try
            {
                if (startSuccess)
                {
                    // Same gating and silent-failure rule as CommIncreaseDataCollect, routed to
                    // the auto-created counter entry point.
                    CBSAutoCreatedIncreaseDataCollectEx(target, key);
                }
            }
            catch
            {
            }
        }

        public static void CustomStringDataCollect(string target, string value)
        {
            try
            {
                // Not gated on startSuccess, so the native call runs even before Init or Start
                // succeeds; exceptions are still swallowed.
                CBSCustomStringDataCollectEx(target, value);
            }
            catch
            {

            }
        }
        public static void UploadCollectData()
        {
            if (startSuccess)
            {
                // Gated like the other wrappers but without a try block, so a native exception
                // propagates.
                CBSUploadCollectData();
            }
        }

        public static bool CollectExpData(int productpid, [MarshalAs(UnmanagedType.LPWStr)]string Version, [MarshalAs(UnmanagedType.LPWStr)]string ExpName, WSDataUnit ExpData)
        {
            try
            {
                // A null data unit returns false without a native call; otherwise its GetContent
                // text is sent with a time value of 0.
                if (ExpData != null)
                    return CollectExpData(ExpName, ExpData.GetContent(), 0);
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool CollectExpData(int productpid, [MarshalAs(UnmanagedType.LPWStr)]string Version, [MarshalAs(UnmanagedType.LPWStr)]string ExpName, string collectData)
        {
            try
            {
                // A null or empty collectData returns false before reaching native code.
                if (!string.IsNullOrEmpty(collectData))
                {
                    return CollectExpData(ExpName, collectData, 0);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool CollectExpData([MarshalAs(UnmanagedType.LPWStr)]string ExpName, WSDataUnit ExpData, long lUnixTime)
        {
            try
            {
                // Same as the first overload, but the caller supplies the time value that is
                // passed to the native collector.
                if (ExpData != null)
                    return CollectExpData(ExpName, ExpData.GetContent(), lUnixTime);
                else
                    return false;
            }
            catch
            {
                return false;
            }
        }

        #region  为USExp提供的公司名称参数
        /// <summary>
        /// Numeric values 0 to 2 select the brand string that StartExpDataCollect passes to the
        /// native collector.
        /// </summary>
        public enum USExpBrandType
        {
            ExpBrandSyromex = 0,
            ExpBranddormeTia    = 1,
            ExpBrandElvador   = 2
        }
        #endregion

        public static int StartExpDataCollect([MarshalAs(UnmanagedType.LPWStr)]string ConfigPath, USExpBrandType BrandType)
        {
            try
            {
                string sBrandName = String.Empty;
                // Maps the enum to a fixed brand string; any other value, such as
                // (USExpBrandType)5, hits default and returns 0 without calling native code.
                switch (BrandType)
                {
                    case USExpBrandType.ExpBrandSyromex:
                        sBrandName = "Syromex";
                        break;
                    case USExpBrandType.ExpBranddormeTia:
                        sBrandName = "dormeTia";
                        break;
                    case USExpBrandType.ExpBrandElvador:
                        sBrandName = "Elvador";
                        break;
                    default:
                        return 0;
                }
                // Resolves to the private string overload, whose native int result is returned as
                // is.
                return StartExpDataCollect(ConfigPath, sBrandName);
            }
            catch
            {
                return 0;
            }
        }

        public static int StopExpDataCollect()
        {
            try
            {
                // Not gated on startSuccess; a native exception becomes 0, the same value returned
                // for an unknown brand in StartExpDataCollect.
                return StopExpDataCollectInno();
            }
            catch
            {
                return 0;
            }
        }

        #region Crash and FCR

        public static bool CaptureExceptionData(int productpid, [MarshalAs(UnmanagedType.LPWStr)]string version, [MarshalAs(UnmanagedType.LPWStr)]string szExLogFile, [MarshalAs(UnmanagedType.LPWStr)]string szCrashFile, [MarshalAs(UnmanagedType.LPWStr)]string szFeedBackFile, [MarshalAs(UnmanagedType.LPWStr)]string szResourceFile
                                              , [MarshalAs(UnmanagedType.LPWStr)]string szErrorType, int nErrorTime)
        {
            try
            {
                if (startSuccess)
                {
                    // Only forwarded once started; all eight arguments pass through unchanged, and
                    // otherwise false is returned.
                    return CBSCaptureExceptionData(productpid, version, szExLogFile, szCrashFile, szFeedBackFile, szResourceFile, szErrorType, nErrorTime);
                }
                return false;
            }
            catch
            {
                return false;
            }
        }
        #endregion

        #region 次数

        /// <summary>
        /// 获取当前用户剩余的转换次数，-1失败
        /// </summary>
        /// <param name="nPID">产品ID</param>
        /// <param name="Email">用户邮件</param>
        /// <returns>剩余转换次数，-1表示失败</returns>
        public static int GetUsableCount(int nPID, [MarshalAs(UnmanagedType.LPWStr)]string Email)
        {
            try
            {
                if (startSuccess)
                {
                    // The native count passes through; -1 also comes back when not started or when
                    // the call throws, so callers cannot tell those cases apart from a native
                    // failure.
                    return CBSGetUsableCount(nPID, Email);
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// 获取当前用户拥有的转换次数，-1失败
        /// </summary>
        /// <param name="nPID">产品ID</param>
        /// <param name="Email">用户邮件</param>
        /// <returns>拥有总的转换次数，-1表示失败</returns>
        public static int GetSumCount(int nPID, [MarshalAs(UnmanagedType.LPWStr)]string Email)
        {
            try
            {
                if (startSuccess)
                {
                    // Same -1 convention as GetUsableCount, for the total rather than the
                    // remaining count.
                    return CBSGetSumCount(nPID, Email);
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// 直接增加一次转换记录（先使用，后增加记录时）
        /// </summary>
        /// <param name="nPID">产品ID</param>
        /// <param name="Email">用户邮件</param>
        /// <returns>-1表示失败</returns>
        public static int SetUsedRecord(int nPID, [MarshalAs(UnmanagedType.LPWStr)]string Email)
        {
            try
            {
                if (startSuccess)
                {
                    // Records one use after the fact; the result follows the same -1 convention.
                    return CBSSetUsedRecord(nPID, Email);
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// 预先使用导致的转换次数增加
        /// </summary>
        /// <param name="nPID">产品ID</param>
        /// <param name="Email">邮箱</param>
        /// <param name="nCount">预先使用的次数</param>
        /// <param name="nUsableCount">返回当前可以使用的次数</param>
        /// <returns>-1表示失败</returns>
        public static int SetPreUsedRecords(int nPID, [MarshalAs(UnmanagedType.LPWStr)]string Email, int nCount, ref int nUsableCount)
        {
            try
            {
                if (startSuccess)
                {
                    // nUsableCount is passed by ref straight to native code, so when not started
                    // or on an exception it keeps the caller's value.
                    return CBSSetPreUsedRecords(nPID, Email, nCount, ref nUsableCount);
                }
                return -1;
            }
            catch
            {
                return -1;
            }
        }
        #endregion

        public static bool GetNewInstallPackage(int productpid
                                                , ref string installpath
                                                , ref string version
                                                , ref string whatsnew
                                                , ref string email
                                                , ref string regkeycode)
        {
            try
            {
                if (startSuccess)
                {
                    // StringBuilder 实例化时预先定义大小
                    StringBuilder mInstallpath = new StringBuilder(260);
                    // Buffer capacities bound what native code can write: 260 characters for the
                    // path and registration code, 64 for version and email, and 4096 for the
                    // change text.
                    StringBuilder mVersion = new StringBuilder(64);
                    StringBuilder mWhatsnew = new StringBuilder(4096);
                    StringBuilder mEmail = new StringBuilder(64);
                    StringBuilder mRegkeycode = new StringBuilder(260);
                    // The ref outputs are assigned only when the native call returns true; on
                    // false, not started or an exception, the caller's strings are left as they
                    // were passed in.
                    if (CBSGetNewInstallPackage(productpid, mInstallpath, mVersion, mWhatsnew, mEmail, mRegkeycode))
                    {
                        // ToString stops at the text the native side wrote, so an unfilled buffer
                        // yields an empty string rather than padding.
                        installpath = mInstallpath.ToString();
                        version = mVersion.ToString();
                        whatsnew = mWhatsnew.ToString();
                        email = mEmail.ToString();
                        regkeycode = mRegkeycode.ToString();
                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public static bool GetNewInstallPackageEx(int productpid
                                           , ref string installpath
                                           , ref string version
                                           , ref string whatsnew
                                           , ref string email
                                           , ref string regkeycode
                                           , ref long PackType)
        {
            try
            {
                if (startSuccess)
                {
                    // StringBuilder 实例化时预先定义大小
                    StringBuilder mInstallpath = new StringBuilder(260);
                    StringBuilder mVersion = new StringBuilder(64);
                    StringBuilder mWhatsnew = new StringBuilder(4096);
                    StringBuilder mEmail = new StringBuilder(64);
                    StringBuilder mRegkeycode = new StringBuilder(260);
                    // PackType is passed by ref directly rather than through a temporary, so any
                    // value native code writes to it reaches the caller even when the call returns
                    // false.
                    if (CBSGetNewInstallPackageEx(productpid, mInstallpath, mVersion, mWhatsnew, mEmail, mRegkeycode, ref PackType))
                    {
                        installpath = mInstallpath.ToString();
                        version = mVersion.ToString();
                        whatsnew = mWhatsnew.ToString();
                        email = mEmail.ToString();
                        regkeycode = mRegkeycode.ToString();
                        return true;
                    }
                    return false;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        #region 产品套装属性
        /// <summary>
        /// Caches for the six GetProductSuit outputs; every URL getter refreshes all of them
        /// together, so the sizes are updated as a side effect.
        /// </summary>
        private static long m_unRegProductSuitHeight = 0;
        private static long m_unRegProductSuitWidth = 0;
        private static long m_regProductSuitHeight = 0;
        private static long m_regProductSuitWidth = 0;
        private static string m_unRegProductSuitURL = null;
        private static string m_regProductSuitURL = null;
        public static bool ProductSuitEnable
        {
            // Read from native code on each access, with no startSuccess gate and no try block.
            get { return CBSGetProductSuitEnable(); }
        }

        public static string RegProductSuitURL
        {
            get
            {
                // Each read triggers a full native refresh of all six cached values and returns
                // only the registered-page URL.
                GetProductSuit(ref m_regProductSuitHeight, ref m_regProductSuitWidth, ref m_regProductSuitURL, ref m_unRegProductSuitHeight, ref m_unRegProductSuitWidth, ref m_unRegProductSuitURL);
                return m_regProductSuitURL;
            }
        }
        public static string UnRegProductSuitURL
        {
            get
            {
                // Same full refresh as RegProductSuitURL; the unregistered-page URL is returned.
                GetProductSuit(ref m_regProductSuitHeight, ref m_regProductSuitWidth, ref m_regProductSuitURL, ref m_unRegProductSuitHeight, ref m_unRegProductSuitWidth, ref m_unRegProductSuitURL);
                return m_unRegProductSuitURL;
            }
        }
        #endregion

        public static bool EnableShowTips
        {
            get
            {
                // Like EnableDataCollect, read and write go straight to native code with no gate
                // or exception handling.
                return CBSGetEnableTips();
            }
            set
            {
                CBSSetEnableTips(value);
            }
        }
        #endregion // end of 可选方法
        #endregion
    }
}
