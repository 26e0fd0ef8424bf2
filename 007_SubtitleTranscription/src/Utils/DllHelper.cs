/*
 * Exposes the native LibSubtitleBusiness.dll to managed code. It declares enums whose numbers must
 * match what the library sends and expects, Cdecl delegate types for the callbacks the library
 * invokes, and static extern entry points. BusinessImplement assigns the three static delegate
 * fields in its constructor and passes those same instances to the Reg and UnReg functions. The
 * business-event callback is registered before TryGetAccount. The data and Aivs callbacks are
 * registered only after StartWork returns true, and are unregistered after StopWork. Text crosses
 * the boundary as raw pointers that the handlers decode as UTF-16.
 */
using System;
using System.Runtime.InteropServices;

namespace SubtitleTranscription.Utils
{
    public class DllHelper
    {
        /// <summary>
        /// Members are single bits 1, 2, 4 and 8 rather than a running sequence, and the value is
        /// the raw return of ExportSubtitleFile; a returned number such as 3 would match no single
        /// member.
        /// </summary>
        public enum ExportResult
        {
            kSuccess = 0x01,          //表示导出成功
            kFailed = 0x02,           //表示导出失败
            kNoNewData = 0x04,        //表示刚好无新数据可导出
            kCancel = 0x08,           //表示取消
        };

        /// <summary>
        /// Values 0 to 6 reach OnBusinessEventInvoke, whose switch has a case for each one; a
        /// number outside this range matches no case and is dropped silently.
        /// </summary>
        public enum BusinessEventType
        {
            kSuspendWork = 0,         //进入暂停工作模式
            kResumeWork = 1,          //进入恢复工作模式
            kAuthTokenGet = 2,        //获取token成功
            kAccountLogout = 3,       //账号退出
            kNeedAccountLogin = 4,    //没有账号信息或账号失效,需要登录
            kAccountLoginFailed = 5,  //账号登录失败
            kAccountLoginReject = 6,  //账号登录取消
        }

        /// <summary>
        /// Members are implicitly numbered 0, 1 and 2 and are passed by value to StartWork and
        /// PostSwitchAudioSource, so reordering them changes the number the library receives.
        /// </summary>
        public enum FuncType
        {
            MicCapture = 0,
            SpeakerCapture,
            MixCapture,
        };

        /// <summary>
        /// kZhcn is 0 and kEnus is implicitly 1; the number reaches the library through
        /// PostSwitchLangu.
        /// </summary>
        public enum LanguageType
        {
            kZhcn = 0,  //中文
            kEnus,      //英文
        };

        /// <summary>
        /// kRefreshAutoToken is implicitly 1; OnAivsEventInvoke acts only on kEmptyDataTimeout, so
        /// this event arrives but does nothing.
        /// </summary>
        public enum AivsEventType
        {
            kEmptyDataTimeout = 0,    // 无声源数据时长超过上限
            kRefreshAutoToken,        // 刷新token
        };

        /// <summary>
        /// 听写通用回调。
        /// </summary>
        /// <param name="originTxt"></param>
        /// <param name="translationTxt"></param>
        /// <param name="segId"></param>
        /// <param name="context"></param>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ArriveNewData(IntPtr originTxt, IntPtr translationTxt, ref int segId, IntPtr context);


        /// <summary>
        /// The Cdecl attribute fixes the calling convention of the function pointer handed to
        /// native code, and it must agree with how the library declares its callback type; the same
        /// holds for ArriveNewData and BusinessEventInvoke.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void AivsEventInvoke(AivsEventType type, IntPtr context); 


        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void BusinessEventInvoke(BusinessEventType type, IntPtr context);

        /// <summary>
        /// These static fields keep the delegates handed to native code reachable, so the garbage
        /// collector cannot reclaim them while the library still holds the function pointer. For
        /// the data callback, originTxt and translationTxt are pointers that OnArriveNewData
        /// decodes with Marshal.PtrToStringUni. segId is a pointer to an int, so managed code can
        /// change the value the library passes in.
        /// </summary>
        public static ArriveNewData OnArriveNewDataDelegate;

        public static AivsEventInvoke OnAivsEventInvokeDelegate;

        public static BusinessEventInvoke OnBusinessEventInvokeDelegate;

        /// <summary>
        /// 尝试获取账户信息
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "TryGetAccount")]
        public static extern void TryGetAccount();

        /// <summary>
        /// 登录账户
        /// </summary> 
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "TryLoginAccount")]
        public static extern void TryLoginAccount();

        /// <summary>
        /// 启动上屏功能，开始工作。调用StartWork后开始拉取AI服务的日志药文件并存放到本地Log文件夹中，当账号成功登陆，
        /// 且用户没有退出账号后且本地保存的日志药文件有效，则用户可从其他模块中调用该敢于进行上屏转储功能的服务。调
        /// 用服务前需先注册数据到达的回调（注册回调的参数需与下面公共服务调用的函数参数一一对应）。
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "StartWork")]
        public static extern bool StartWork(FuncType type);

        /// <summary>
        /// 退出当前工作，停止上屏功能。注销历史录音语言，录音模式，翻译状态。调用StopWork并不会主动上传当前停止出前产生的字幕数据，所
        /// 以调用该函数在调用前应先调用导出字幕数据的服务，将确认屏上屏上的所有字幕转储为文件。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "StopWork")]
        public static extern void StopWork();

        /// <summary>
        /// 恢复暂停工作，与SuspendWork对应。调用后，要求马上开启数据上屏，提前7分钟与session续接。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "ResumeWork")]
        public static extern void ResumeWork();

        /// <summary>
        /// 本次工作暂停。调用后，要求马上停止数据上屏，结束session听写。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "SuspendWork")]
        public static extern void SuspendWork();

        /// <summary>
        /// 切换本次工作中的输入源类型，按照FuncType.MixCapture、FuncType.MicCapture、FuncType.SpeakerCapture的循序循环切换。调用后无内定效果。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "PostSwitchAudioSource")]
        public static extern void PostSwitchAudioSource(FuncType type);

        /// <summary>
        /// 切换本次工作的语言种类，在中英间切换。调用后无内定效果。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "PostSwitchLangu")]
        public static extern void PostSwitchLangu(LanguageType type);

        /// <summary>
        /// 切换翻译功能开关，开启或关闭翻译功能。调用后无内定效果。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "PostSwitchTranslationChecked")]
        public static extern void PostSwitchTranslationChecked(bool isChecked);

        /// <summary>
        /// 导出当前已上屏字幕数据到指定目录下，目录由上层传入。该接口调用时不会主动停止上屏服务，但会
        /// 终止所有历史录音文件的拉取服务。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "ExportSubtitleFile", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        public static extern ExportResult ExportSubtitleFile(string destDir, bool exportAudio, IntPtr destFile);

        /// <summary>
        /// 取消正在进行的字幕导出请求，底层会执行清理和关闭导出相关的缓存和资源然后停止工作，不会返回
        /// 数据给上层处理。每次调用该接口后会自动重新加载启动历史录音的拉取服务。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "CancelExportSubtitleFile")]
        public static extern void CancelExportSubtitleFile();

        /// <summary>
        /// 获取当前是否可以导出上屏字幕到指定路径。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "CanExportSubtitleFile")]
        public static extern bool CanExportSubtitleFile();

        /// <summary>
        /// 字幕数据到达的注册回调接口，在业务启动时进行注册，当有字幕数据时，底层将回之注册的回调函数和相应数据。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "RegSubtitleDataArrivedCallback")]
        public static extern void RegSubtitleDataArrivedCallback(ArriveNewData callback, IntPtr context);

        /// <summary>
        /// 注销数据到达的注册回调接口，停止工作后需调用注销回调函数接口。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "UnRegSubtitleDataArrivedCallback")]
        public static extern void UnRegSubtitleDataArrivedCallback(ArriveNewData callback);

        /// <summary>
        /// 唯一数据源为空的事件回调的注册回调接口，在业务启动时进行注册，当有字幕数据时，底层将回调注
        /// 册的回调函数和相应数据。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "RegSubtitleAivsEventCallback")]
        public static extern void RegSubtitleAivsEventCallback(AivsEventInvoke callback, IntPtr context);

        /// <summary>
        /// 注销唯一数据源为空事件的注册回调接口，停止工作后需调用注销回调函数接口。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "UnRegSubtitleAivsEventCallback")]
        public static extern void UnRegSubtitleAivsEventCallback(AivsEventInvoke callback);

        /// <summary>
        /// 暂停和继续事件的注册回调接口，在获取账户token成功立即进入工作，当工作状态变更时，底层回之注
        /// 册的回调函数和相应数据。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "RegBusinessEventCallback")]
        public static extern void RegBusinessEventCallback(BusinessEventInvoke callback, IntPtr context);

        /// <summary>
        /// 注销暂停和继续事件的注册回调接口，停止工作后需调用注销回调函数接口。
        /// </summary>
        [DllImport("LibSubtitleBusiness.dll", EntryPoint = "UnRegBusinessEventCallback")]
        public static extern void UnRegBusinessEventCallback(BusinessEventInvoke callback);
    }
}
