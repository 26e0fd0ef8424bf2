/*
 * Declares the managed-side types for a boundary with native C++ code: callback interfaces that UI
 * classes implement to receive events, enums and plain structs that carry the event data, and
 * pointer-sized opaque structs marked NativeCppClass. Nothing here has a body or state, so all
 * behaviour sits in the classes that implement these interfaces. The enum numbers form the shared
 * vocabulary. Explicit values must keep their numbers, and implicitly numbered enums must keep
 * their member order. Several types are shared across feature groups; for example,
 * DeviceInfoWrapper appears in both the device-info callbacks and the connection callbacks.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace SolleRa
{
    /// <summary>
    /// Has no access modifier, so it is internal to the assembly, unlike the public interfaces
    /// below. An implementer supplies one parameterless HandleSnatchDevice.
    /// </summary>
    interface ZeroDeviceHandle
    {
        public void HandleSnatchDevice();

    }

    /// <summary>
    /// Opaque handle type whose only field is a private void* that nothing here reads. Size = 8
    /// fixes the struct at 8 bytes in both 32-bit and 64-bit processes; on 32-bit, the 4-byte
    /// pointer is padded up to 8. Every NativeCppClass struct in this file repeats this exact
    /// layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct AudioShareShareUI
    {
        private void* _unused0;
    }

    /// <summary>
    /// Interface members here have no default bodies. Adding a method to this interface, or to any
    /// other in the file, breaks every implementing class until that class adds the method.
    /// </summary>
    public interface AudioShareUICLRWrapper
    {
        public void OnShowAudioMsg(string name);
        public void OnCloseAudioMsg();
    }

    /* 多设备协同（昔日） */
    public interface DeviceInfoUICLRWrapper
    {
        /// <summary>
        /// Results arrive as separate callbacks rather than as return values.
        /// OnGetPhoneBatteryLevelResult passes its level and power status as bytes, so each value
        /// is in the range 0 to 255. It also passes an idhash string of the same kind
        /// DeviceInfoWrapper carries. OnUpdateBatteryLevel carries no data at all.
        /// </summary>
        public void OnGetDeviceInfoResult(DeviceInfoWrapper info);
        public void OnDisplayDeviceModelImage(string landetia_image_path);
        public void OnGetPhoneBatteryLevelResult(byte battery_level, byte power_status, string idhash);
        public void OnCurrentDeviceInfo(DeviceInfoWrapper info);
        public void OnPhoneLockStateChange(bool locked);
        public void OnGetPhoneInfoResult(string phone_name);
        public void OnUpdateActiveApp(ActiveAppInfoWrapper info);
        public void OnShowNFCUsage(string device_id, bool show);
        public void OnUpdateBatteryLevel();
    };

    /// <summary>
    /// Here 0 means PC, whereas in CDeviceTypeWrapper, which DeviceInfoWrapper uses, 0 means
    /// kUnknown. A raw number moved between the two enums keeps its integer value but not always
    /// its meaning: 1 and 2 are phone and pad in both, but 3 is ApplePhone here and kCar there.
    /// </summary>
    public enum DeviceTypeWrapper
    {
        PC = 0,
        Phone = 1,
        Pad = 2,
        ApplePhone = 3,
        ApplePad = 4,
        ApplePC = 5
    }
    public enum LoginWayWrapper
    {
        KNormal = 0, //正常登陆
        kConfirmDisconnect = 1 //确认断开二次确认
    }

    /// <summary>
    /// Same 8-byte opaque layout as the other NativeCppClass structs; its callback interface
    /// follows directly below.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct BrivaTroUI
    {
        private void* _unused0;
    }
    /// <summary>
    /// OnBrivaTroToBeConfirmed and OnLoginSuccess receive the same id, name and avatar_path triple.
    /// OnLoginFailed, OnLogout and OnLoginExpose carry no details.
    /// </summary>
    public interface BrivaTroUICLRWrapper
    {
        public void OnLoginExpose();
        public void OnBrivaTroToBeConfirmed(string brivatro_id, string name, string avatar_path);
        public void OnShowDisconnectWarning();
        public void OnLoginSuccess(string brivatro_id, string name, string avatar_path);
        public void OnLogout();
        public void OnLoginFailed();
    };

    /* 多设备协同 */
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct NorsaFenUI
    {
        private void* _unused0;
    }
    public interface NorsaFenUICLRWrapper
    {
        /// <summary>
        /// The NorsaFenDialogTypeWrapper argument selects which toast variant is meant. The close
        /// call passes only the type, so a toast can be addressed for closing by its type alone.
        /// </summary>
        public void OnShowPermissionAuthenticationToast(string devicename, NorsaFenDialogTypeWrapper type);
        public void OnClosePermissionAuthenticationToast(NorsaFenDialogTypeWrapper type);
    };
    /// <summary>
    /// Values are positional: Authing is 0 and each later member adds one, ending with AuthAISearch
    /// at 12. Inserting or reordering members renumbers everything after that point, which changes
    /// the meaning of any number received as this type.
    /// </summary>
    public enum NorsaFenDialogTypeWrapper
    {
        Authing,	//正在认证
        AuthReject,	//认证失败：被拒绝
        AuthFail,	//认证失败：通用错误
        AuthFailPin,	//认证失败：pin码握手不通过
        AuthTipPhonePin,	//PIN码确认：手机被电脑连接PIN码
        AuthTipPcPin,	//PIN码确认：电脑被手机连接PIN码
        VerifyPin,	//PIN码验证
        AuthGuide,	//通讯录授权
        AuthRiskTimeout,	//指纹变化风险控制
        AuthRiskChange,	//指纹变化通知
        VerifyFailed,	//验证失败 toast提示
        AuthUndefined,//未定义的错误类型
        AuthAISearch	//小爱搜索打开电脑认证确认框
    };

    /// <summary>
    /// Device lists arrive either as a full snapshot through OnDeviceListGetResult or as
    /// incremental add, remove, feature and name updates keyed by device_id strings. Clearing has
    /// three forms: all devices, a set chosen by the idm flag, or all IDM devices except one id.
    /// </summary>
    public interface ConnectionUIWrapper
    {
        public void OnHidePopDialog();
        public void OnDeviceListGetResult(IEnumerable<DeviceInfoWrapper> devices);
        public void OnDeviceAdded(DeviceInfoWrapper device_info);
        public void OnDeviceRemoved(string device_id);
        public void OnAllDeviceCleared();
        public void OnDeviceCleared(bool idm);
        public void OnIDMDeviceClearedExcept(string device_id);
        public void OnDeviceDisplayedFeatureUpdate(string device_id, DisplayFeatureTypeWrapper type, bool available);
        public void OnDeviceNameUpdate(string device_id, string device_name);

        public void OnDeviceToBeConfirm();
        /// <summary>
        /// Pairs a ConnectDeviceResultWrapper with the device it concerns. A failure such as
        /// kChannelOccupied (3) or kReject (4) therefore arrives together with that device's info.
        /// </summary>
        public void OnDeviceConnectResult(ConnectDeviceResultWrapper result, DeviceInfoWrapper device_info);
        public void OnConnectRejected();
        public void OnDeviceDisconnected(string device_id);
    };

    /// <summary>
    /// device_type uses CDeviceTypeWrapper, not DeviceTypeWrapper, so 0 here means kUnknown. As
    /// with any C# struct, a default instance has every string field null and every bool false.
    /// </summary>
    public struct DeviceInfoWrapper
    {
        public CDeviceTypeWrapper device_type;
        public Boolean same_account;
        public Boolean found_by_lyra;
        public string idhash;
        public string model_code;
        public string model_name;
        public string name;
    };

    /// <summary>
    /// Implicitly numbered: kIDM is 0 and kLYRA is 1.
    /// </summary>
    public enum DeviceConnTypeWrapper
    {
        kIDM,
        kLYRA
    };

    public enum ConnModeWrapper
    {
        kManual = 0,
        kWlanList = 1,
        kPopupWindow = 2,
        kAuto = 3,
        kReconnect = 4
    };

    /// <summary>
    /// The values alternate between settled and requested states: 0 disconnected, 1 connect
    /// requested, 2 connected, 3 disconnect requested.
    /// </summary>
    public enum DeviceConnectStatusWrapper
    {
        kDisconnected = 0,
        kRequestConnect = 1,
        kConnected = 2,
        kRequestDisconnect = 3
    };

    /// <summary>
    /// The handler receives a ProcessingCallback delegate that it can invoke with float progress
    /// values. IMiracastWrapperUI.OnLanviRaProcessing takes the same delegate type.
    /// </summary>
    public delegate void AsyncHandle(ProcessingCallback cb);

    /// <summary>
    /// kUnDefine is 0, so a default-initialised value of this type reads as undefined. kForced and
    /// kUpdate follow implicitly as 1 and 2.
    /// </summary>
    public enum UpdateTypeWrapper
    {
        kUnDefine = 0x0,
        kForced,
        kUpdate
    }


    /// <summary>
    /// Carries the dimensions and a pixel buffer together. This declaration does not fix the byte
    /// layout of data, and data is null in a default instance.
    /// </summary>
    public struct ImageWrapper
    {
        public Int32 wide;
        public Int32 height;
        public byte[] data;
    };

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct DragDropUI
    {
        private void* _unused0;
    }

    /// <summary>
    /// Progress is reported as two UInt64 counters rather than as a percentage. For example,
    /// total_len 2000 with transferred_len 500 works out to 25 percent. A total_len of 0 has to be
    /// checked before dividing.
    /// </summary>
    public interface DragDropWrapperUI
    {
        public void OnShowDragDropProgressPage();
        public void OnCloseDragDropProgressPage();
        public void OnUpdateDragDropProgress(UInt64 total_len, UInt64 transferred_len);
        public void OnDragDropResult(DragDropErrorWrapper result);
    }
    /// <summary>
    /// kNoError is 0, so a default value reads as no error. The remaining members are implicitly 1
    /// to 4, ending at kUserCancelled.
    /// </summary>
    public enum DragDropErrorWrapper
    {
        kNoError = 0,
        kChannelCreateFailed,
        kChannelReleased,
        kTransferFailed,
        kUserCancelled,
    }


    /* self-defined */
    public struct FileInfoWrapper
    {
        public string file_name;
        public bool is_live_photo;
    };

    /* 互传 */
    public enum ConnectDeviceResultWrapper
    {
        /// <summary>
        /// Each code has an explicit value. The blank lines only group the members and do not
        /// affect numbering; kReject stays 4.
        /// </summary>
        kSuccess = 0,

        kGeneralError = 1,

        kWindowsProjection = 2,
        kChannelOccupied = 3,

        kReject = 4 // 对方拒绝
    }
    /// <summary>
    /// Both state enums are one byte wide, and idle is 0 in each. Their busy values use different
    /// bits: 0x20 for receiving and 0x10 for sending. BleDeviceInfoWrapper keeps them in the
    /// separate fields receive_state and send_state.
    /// </summary>
    public enum DeviceReceivingStateWrapper : byte
    {
        kReceivingIdle = 0x00,
        kReceiving = 0x20
    };
    public enum DeviceSendingStateWrapper : byte
    {
        kSendingIdle = 0x00,
        kSending = 0x10
    };
    /// <summary>
    /// Implicitly numbered from kDone at 0, so a default value reads as kDone; kCancel is 1 and
    /// kOpenSetting is 2.
    /// </summary>
    public enum UIResultWrapper
    {
        kDone = 0,
        kCancel,
        kOpenSetting,
    };

    /// <summary>
    /// OnDeviceDisplayedFeatureUpdate uses these values to report one feature's availability for
    /// one device. The values 0 to 5 are explicit.
    /// </summary>
    public enum DisplayFeatureTypeWrapper {
        kBatteryLevel = 0,
        kRingDevice = 1,
        kHotspot = 2,
        kMirror = 3,
        kPadMirror = 4,
        kPadShare = 5
    };


    /* 分布式相册 */
    public struct CamreaDeviceInfoWrapper
    {
        public string device_name;
        // 设备的 unique identity，由系统程序生成。
        public string device_id;
        /// <summary>
        /// camera_type is a raw Int32 rather than an enum, so no type in this file constrains its
        /// values.
        /// </summary>
        public Int32 camera_type;
    };
    /// <summary>
    /// Distributed cameras are added as a batch list but removed one at a time by device_id, or all
    /// at once with OnClearDistributedCamera. ExceptionCallback pairs a CameraExceptionId with a
    /// device name, while OnUpdateCameraBallState and OnReSetSelectItem identify a camera by string
    /// id.
    /// </summary>
    public interface ICameraCooperationWrapperUI
    {
        public void FirstUsedCallback();
        public void ExceptionCallback(CameraExceptionId exception_id, string device_name);
        public void CloseCameraToast();
        public void OnOpenCloseCamera(string device_id, bool open);
        public void OnShowCombinedPrompt(string appname);
        public void OnCloseCombinedPrompt();
        public void OnAddLocalCamera(string device_name);
        public void OnAddDistributedCamera(IEnumerable<CamreaDeviceInfoWrapper> device_list);
        public void OnRemoveDistributedCamera(string device_id);
        public void OnClearDistributedCamera();
        public void OnShowCameraBall(bool open);
        public void OnUpdateCameraBallState(string device_id, string facing, bool isCombined);
        public void OnReSetSelectItem(string camera_id);
    };
    /* 分布式相册C#包装层错误码 */
    public enum CameraExceptionId
    {
        /// <summary>
        /// Implicitly numbered from 0; the blank lines only group members and skip no values. So
        /// kPERMISSION_SECOND_DENIED is 8, kLYRA_NORMAL_ERROR is 9, kRPC_NORMAL_ERROR is 12 and
        /// kROMOTE_CAMERA_SETTING_CLOSED is 21.
        /// </summary>
        kUNKNOWN = 0,
        kPREEMPT_FAILED,
        kLOCAL_CAMERA_INIT_ERROR,
        kLOCAL_CAMERA_DISABLED,
        kPERMISSION_PROMPT,
        kPERMISSION_GRANTED,
        kDISTRIBUTED_NORMAL_ERROR,
        kPERMISSION_FIRST_DENIED,

        kPERMISSION_SECOND_DENIED,

        kLYRA_NORMAL_ERROR,
        kLYRA_REMOTE_WIFI_AP_USED,
        kLYRA_PREEMPT_FAILED,

        kRPC_NORMAL_ERROR,

        kZALVALIN_NORMAL_ERROR,
        kZALVALIN_EXCEPTION,

        kWITHOUT_WHITE_NAME_LIST,

        kTALDALIX_DEVICE_OFFLINE,
        kTALDALIX_DEVICE_SLEEP,
        kTALDALIX_SERVER_NOT_AVAILABLE,
        kTALDALIX_DEVICE_UPDATE,
        kTALDALIX_DEVICE_CALLING,

        kROMOTE_CAMERA_SETTING_CLOSED
    };

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct CameraCooperationUI
    {
        private void* _unused0;
    }

    /* 设备信息同步 */
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct DeviceInfoShareUI
    {
        private void* _unused0;
    }

    /* 低电提醒 */
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct LowPowerNotificationUI
    {
        private void* _unused0;
    }
    /// <summary>
    /// level and time are plain Int32 values with no unit fixed by their types.
    /// OnLyraChannelDisconnected carries no device name, unlike the other two callbacks.
    /// </summary>
    public interface LowPowerNotificationUICLRWrapper
    {
        public void OnLowPowerNotificationArrived(string device_name, Int32 level, Int32 time);
        public void OnPowerSavingModeActivated(string device_name);
        public void OnLyraChannelDisconnected();
    }

    /* 设备响铃 */
    public enum DeviceRingMethodWrapper
    {
        /// <summary>
        /// Numbering starts at 1, so 0 names no member. A default-initialised value of this type
        /// holds 0 and matches none of the names.
        /// </summary>
        StartRingingDevice = 1,
        StopRingingDevice = 2,
        GetDeviceRingingStatus = 3,
        RemoteDeviceNotify = 4
    };
    public enum DeviceRingOperatorStatusWrapper
    {
        /// <summary>
        /// Codes are grouped by hundreds: 0 is success, the 100s are ringing or idle states, the
        /// 200s are failures and the 300s are the RING_BREAK_BY variants. The top two values, 65534
        /// and 65535, sit at the end of the unsigned 16-bit range, although the enum itself is
        /// int-backed.
        /// </summary>
        SUCCESS = 0,
        DEVICE_RINGING = 100,
        DEVICE_IDLE = 101,
        OPERATION_FAILED = 200,
        DEVICE_NOT_SUPPORTED_RING = 201,
        RING_BREAK_BY_EXCEPTION = 300,
        RING_BREAK_BY_MEDIA = 301,
        RING_BREAK_BY_TIMEOUT = 302,
        RING_BREAK_BY_SELF = 303,
        REMOTE_DEVICE_LOWER_PACKAGE_VERSION = 65534,
        OPERATION_TIMEOUT = 65535
    };
    public enum DeviceRingStatusWrapper
    {
        /// <summary>
        /// Like DeviceRingMethodWrapper, this enum starts at 1, so a default value of 0 matches no
        /// member.
        /// </summary>
        kIdle = 1,
        kSendRing = 2,
        kRinging = 3,
        kSendStopRing = 4
    };
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct DeviceRingUI
    {
        private void* _unused0;
    }
    /// <summary>
    /// Both OnDeviceSupportRing and OnDeviceRingError carry an operator status. The error callback
    /// also names the method involved, for example StopRingingDevice (2) together with
    /// OPERATION_TIMEOUT (65535).
    /// </summary>
    public interface DeviceRingWrapperUI
    {
        public void OnDeviceSupportRing(string device_id, bool device_support_ring, bool package_support, DeviceRingOperatorStatusWrapper ststus);
        public void OnUpdateDeviceRingStatus(string device_id, DeviceRingStatusWrapper status);
        public void OnDeviceRingError(string device_id, DeviceRingMethodWrapper method, DeviceRingOperatorStatusWrapper ststus);
    };

    /* 剪贴板同步 */
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct ClipboardSyncUI
    {
        private void* _unused0;
    }
    /// <summary>
    /// Holds the same seq_id and device_id pair that OnClipboardSyncRequestResult reports alongside
    /// its error type.
    /// </summary>
    public struct ClipboardDeletePairWrapper
    {
        public Int32 seq_id;
        public string device_id;
    };
    public enum ClipboardShortCutKeyInputStatesWrapper
    {
        /// <summary>
        /// The values are 0 and 10 with nothing in between, so 1 to 9 match no member.
        /// </summary>
        kNoneInput = 0,
        kOpenClipboard = 10
    };
    public enum ClipboardSyncDataSourceWrapper
    {
        PC = 0,
        PHONE = 1,
        Pad = 2,
        Tv = 3
    };
    public struct ClipboardThumbnailDataWrapper
    {
        public ThumbnailDataTypeWrapper data_type;
        public string fileName;
        public UInt64 dataSize;
        public string transferData;
        public bool isCompleteData;
    };
    /// <summary>
    /// BOTH_TEXT_HTML (5) is its own value, not a bitwise combination of TEXT (0) and HTML (1).
    /// UNKNOWN is the highest value, 6, not 0, so a default value reads as TEXT.
    /// </summary>
    public enum ClipboardTypeWrapper
    {
        TEXT = 0,
        HTML = 1,
        BITMAP = 2,
        HDROP = 3,
        RTF = 4,
        BOTH_TEXT_HTML = 5,
        UNKNOWN = 6
    };
    /// <summary>
    /// SUCCESS is 0 and NONE is last at 7, so a default-initialised value reads as SUCCESS, not
    /// NONE.
    /// </summary>
    public enum ClipboradSyncErrorTypeWrapper
    {
        SUCCESS = 0,
        FAILED = 1,
        TIMEOUT = 2,
        CANNEL = 3,
        FILENOTEXIST = 4,
        REMOTEDEVICEWIFIOFF = 5,
        REMOTEDEVICEAPINUSE = 6,
        NONE = 7
    };
    public enum CopySourceWrapper
    {
        LOCAL_DATA = 0,
        REMOTE_DATA = 1
    };
    /// <summary>
    /// OnThumbnailDataList takes a concrete List rather than the IEnumerable the other list
    /// callbacks use, so the implementer receives a mutable collection. Dialogs are opened and
    /// closed by PopUpDialogTypeWrapper.
    /// </summary>
    public interface ClrClipboardSyncWrapperUI
    {
        public void OnTransferProgress(UInt64 total_len, UInt64 transferred_len, bool text_show);
        public void OnPopUpClipboardSyncDialog(PopUpDialogTypeWrapper type, string device_name, ClipboardSyncDataSourceWrapper source, bool text_show);
        public void OnCloseClipboardSyncDialog(PopUpDialogTypeWrapper type);
        public void OnThumbnailDataList(List<ThumbnailDataToUIWrapper> list);
        public void OnClipboardSyncRequestResult(Int32 seq_id, string device_id, ClipboradSyncErrorTypeWrapper err_type);
        public void OnShowClipboardWindow();
    };

    /* 投屏桌面管理 */
    public interface CLRDesktopManagerUIInterfaceUI
    {
        /// <summary>
        /// Only OnDeviceScreenShareOpened carries both a state and a device id. Of the rest, only
        /// OnScreenSharePermission (device name) and OnShowRunPinAppTips (tip type) take any
        /// parameters.
        /// </summary>
        public void OnDeviceScreenShareOpened(ScreenShareStatesWrapper state, string device_id);
        public void OnShowRemoteSwitchOffWindow();
        public void OnPhoneAppUninstalled();
        public void OnMaxScreenWarning();
        public void OnUnSupportScreenShare();
        public void OnScreenShareConflict();
        public void OnScreenSharePermission(string device_name);
        public void OnShowPhoneSettingClosedTip();
        public void OnShowAPUsedWindow();
        public void OnShowRunPinAppTips(RunPinAppTipsTypeWrapper type);
    };

    /* 应用接续 */
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct HandoffUI
    {
        private void* _unused0;
    }
    /// <summary>
    /// Progress values here are doubles. UpdateInstallingProgress passes a percent alongside
    /// transferred and total, so the percentage does not need to be derived. The window calls pair
    /// up as show, update and close: ShowProgressWindow, UpdateProgress and HideProgressWindow, and
    /// ShowInstallingWindow, UpdateInstallingProgress and CloseInstallingWindow.
    /// </summary>
    public interface CLRHandoffUIInterfaceUI
    {
        public void ShowProgressWindow();
        public void HideProgressWindow();
        public void UpdateProgress(double transferred, double total);
        public void OnPreemtFailed(Int32 business_type, Int32 reason);
        public void OnScreenAppUpdate(string device_id, string app_name, string icon, bool show);
        public void OnCloseAllMirror();
        public void OnAppLocked(string app_id);
        public void ShowInstallYYBWindow(string device_name, string app_name, bool need_install_yyb);
        public void ShowInstallingWindow(string app_name, string icon);
        public void UpdateInstallingProgress(double transferred, double total, double percent, string status);
        public void CloseInstallingWindow();
    };

    /// <summary>
    /// id is a UInt32, the same type as the device_id in most LanviRaUICLRWrapper callbacks.
    /// send_state and receive_state use the byte enums whose busy values are 0x10 and 0x20.
    /// </summary>
    public struct BleDeviceInfoWrapper
    {
        /// 设备型号
        public string name;
        /// 设备 id
        public UInt32 id;
        /// 设备信号强度
        public Int32 rssi;
        /// 设备的类型 DeviceType
        public DeviceTypeWrapper device_type;
        /// 设备发送状态 DeviceSendingState
        public DeviceSendingStateWrapper send_state;
        /// 设备接收状态 DeviceReceivingState
        public DeviceReceivingStateWrapper receive_state;
        /// 设备是否是发现的
        public bool discovered;
        /// 发现但没有数据传输时，设备是否需要展示（受控家办情况下）
        public bool force_show;
        /// 发现但没有数据传输时，设备是否正忙（正在建立连接等状态）
        public bool busy_with_me;
        public bool can_use_lanvira_2nd;

        /// <summary>
        /// Discovery by broadcast and discovery by service are two independent bools, so any
        /// combination of the two, including both false, can be represented.
        /// </summary>
        public bool found_by_lyra_broadcast;
        public bool found_by_lyra_service;
    };
    /// <summary>
    /// Implicitly numbered: kSend is 0 and kReceive is 1. OnTaskStateChanged takes this enum, while
    /// OnTaskFailed marks direction with a bool instead.
    /// </summary>
    public enum TaskTypeWrapper
    {
        kSend = 0,
        kReceive,
    };
    /// <summary>
    /// Implicitly numbered from kNone at 0 through kFailed at 4, so a default value reads as kNone.
    /// </summary>
    public enum TaskStateWrapper
    {
        kNone = 0,
        kPreparing,
        kInProgress,
        kSuccess,
        kFailed,
    };
    /// <summary>
    /// Explicit codes grouped by hundreds. 1 to 8 are file and task errors, 101 to 105 access-point
    /// and channel errors, 201 and 202 empty file list and network errors, 301 to 304 busy, abort
    /// and timeout, 401 to 404 Lyra channel errors, and 501 other. The hundreds digit names the
    /// group; for example, kChannelOccupied at 103 falls in the 100s.
    /// </summary>
    public enum LanviRaErrorWrapper
    {
        kSuccess = 0,

        kDiskFull = 1,
        kFileDeleted = 2,
        kFileOpenFailed = 3,
        kFileError = 4,
        kFileNameTooLong = 5,
        kClientOnError = 6,
        kServerOnClientNoResponse = 7,
        kServerOnTaskEnd = 8,

        kCreateApFailed = 101,
        kConnectApFailed = 102,
        kChannelOccupied = 103,  // lldp
        kChannelOccupiedByProject = 104,  // project prepare
        kConnectDeviceWlanError = 105,

        kGetFilesEmpty = 201,
        kNetError = 202,

        kOtherBusinessBusy = 301,
        kConnectDeviceBusy = 302,
        kAbort = 303,
        kTimeout = 304,

        kLyraRuntimeStateError = 401,
        kLyraChannelRelease = 402,
        kLyraWiFiTransBreak = 403,
        kLyraChannelCreateFail = 404,
        
        kOther = 501
    };
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct LanviRaUI
    {
        private void* _unused0;
    }
    /// <summary>
    /// Implicitly numbered 0 to 2. OnShowPopDialog passes one of these together with a device_id.
    /// </summary>
    public enum DialogTypeWrapper
    {
        MiracastSet,

        FilePathNotExist,

        OtherBusinessBusy
    };
    /// <summary>
    /// A transfer task is identified by a UInt32 device_id together with a UInt16 task_id.
    /// OnTaskStateChanged adds a TaskTypeWrapper to indicate direction, and OnTaskFailed adds a
    /// bool receive flag. OnUpdateProgress supplies remained_seconds directly instead of leaving it
    /// to be computed.
    /// </summary>
    public interface LanviRaUICLRWrapper
    {
        public void OnDeviceAdded(BleDeviceInfoWrapper info);
        public void OnDeviceRemoved(UInt32 device_id);
        public void OnDeviceUpdated(BleDeviceInfoWrapper info);
        public void OnDeviceRssiChanged(UInt16 device_id, Int32 rssi);
        public void OnRefreshDeviceDiscoveryPage();

        public void OnHWRadioStateChanged(bool on);
        public void OnShowFromMenuWindow(string file_name, UInt32 file_count, bool folder);

        public void OnTaskCreated(TaskInfoWrapper info);
        public void OnTaskArrived(TaskInfoWrapper info, BleDeviceInfoWrapper device_info);
        public void OnTaskSucceeded(TaskInfoWrapper info);
        public void OnTaskStateChanged(TaskStateWrapper state, TaskTypeWrapper type, UInt16 task_id, UInt32 device_id);
        public void OnChangeTaskReceivingStatus(bool recv);

        public void OnNotStartedTaskRemoved(BleDeviceInfoWrapper device_info);

        public void OnTaskFailed(UInt32 device_id, UInt16 task_id, bool receive, LanviRaErrorWrapper error);
        /// <summary>
        /// current_progress and total_progress are UInt64 counters; for example, 750 of 1000 is 75
        /// percent. A total of 0 must be handled before dividing.
        /// </summary>
        public void OnUpdateProgress(UInt32 device_id, UInt16 task_id, UInt64 current_progress, UInt64 total_progress, UInt32 remained_seconds);

        public void OnShowPopDialog(DialogTypeWrapper type, UInt32 device_id);
        
        public void OnUpdateTaskInfo(UInt32 device_id, UInt16 task_id, UInt32 file_count, string file_path);
        public void OnUpdateCurTaskToBoundDevice(TaskInfoWrapper info, TaskStateWrapper state);
        public void OnHideAllTips();
    };

    /* Miracast */
    public delegate void ProcessingCallback(float progress);
    /// <summary>
    /// kSucceed is 0, so a default value reads as success; the others run implicitly 1 to 3.
    /// </summary>
    public enum MiracastVerifyResultWrapper
    {
        kSucceed = 0,
        kWrongCode,
        kTimeOut,
        kUnknown
    };
    /// <summary>
    /// Implicitly numbered: kOthers is 0, so a default value reads as kOthers, and
    /// kSwitchCaptureModeError ends the list at 14.
    /// </summary>
    public enum MiracastFailedReasonWrapper 
    {
        kOthers = 0,
        kSendPayloadError,
        kConnectReject,
        kPhoneCallReject,
        kChannelOccupied,
        kNoDevice,
        kCheckDriverStatus,
        kMultiMonitor,
        kIntelGraphicsNotReady,
        kAmdGraphicsNotReady,
        kNeedModifySetting,
        kNeedUpdateDriver,
        kRecordInitialError,
        kVirtualDeviceError,
        kSwitchCaptureModeError
    };
    /// <summary>
    /// kMirror is 0 through kOthers at 3. OnDeviceConnected and OnSwitchModeResult both report a
    /// mode of this type.
    /// </summary>
    public enum MiracastModeWrapper
    {
        kMirror = 0,
        kExtend,
        kWindow,
        kOthers
    };
    /// <summary>
    /// Devices are keyed by idhash strings. Additions, changes and connections deliver a
    /// TVDeviceInfoWrapper pointer, while removals, verification, failures and name, model or
    /// discovery-type updates pass only the idhash. OnDeviceChange passes old_idhash along with the
    /// new info, so an entry stored under the old key can be found.
    /// </summary>
    public interface IMiracastWrapperUI
    {
        public void OnDevicesGetResult(IEnumerable<TVDeviceInfoWrapper> device_list);
        /// <summary>
        /// A pointer parameter makes a member unsafe. An implementation needs unsafe code enabled
        /// and must dereference device_info to read the struct.
        /// </summary>
        public unsafe void OnDeviceAdded(TVDeviceInfoWrapper* device_info);
        public void OnDeviceRemoved(string idhash);
        public void OnDeviceCleared();
        public unsafe void OnDeviceChange(string old_idhash, TVDeviceInfoWrapper* device_info);
        public void OnDeviceNameUpdate(string idhash, string device_name);

        public void OnConnecting(string idhash);

        public void OnVerify(string idhash);
        public void OnVerifyResult(string idhash, MiracastVerifyResultWrapper res);

        public void OnRejected(string idhash);

        public void OnFailed(string idhash, MiracastFailedReasonWrapper reason);
        public void OnCanceled(string idhash);

        public unsafe void OnDeviceConnected(TVDeviceInfoWrapper* device_info, MiracastModeWrapper mode);

        public void OnDeviceDisconnected(string idhash, bool normally);
        public void OnSwitchModeResult(string idhash, MiracastModeWrapper mode);

        public void OnLanviRaProcessing(ProcessingCallback operation);

        public void OnMafSvrError(bool is_maf_running);

        public void OnWifiBtNotOpen(bool is_open);

        public void OnMonitorPositionChanage(MonitorPositionWrapper pos);
        public void OnUpdateWindowThumbnails(IEnumerable<WindowCaptureInfoWrapper> window_infos);
        public void OnHideSelectWindow(string idhash);
        public void OnShowMiracastList();
        public void OnFirstPictureEvent(bool is_switchmode);


        /// <summary>
        /// dscv_type is a raw UInt32, so no enum in this file constrains its values.
        /// </summary>
        public void OnUpdateDeviceDscvType(string idhash, UInt32 dscv_type);
        public void OnUpdateDeviceModelName(string idhash, string model_name);
    };

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct MiracastUI
    {
        private void* _unused0;
    }
    /// <summary>
    /// Implicitly numbered from kTop at 0 to kRightBottom at 7. Reordering the members changes
    /// every position value after the change.
    /// </summary>
    public enum ExtendPositionWrapper
    {
        kTop = 0,
        kBottom,
        kLeftTop,
        kLeft,
        kLeftBottom,
        kRightTop,
        kRight,
        kRightBottom
    };

    /* 多设备协同（耳机信息） */
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct IEarphoneInfoUIImpl
    {
        private void* _unused0;
    }
    /// <summary>
    /// Every call is keyed by an Int32 local_id. Battery levels and charging flags for left, right
    /// and case each arrive in their own callback. Combining them into one view therefore requires
    /// holding state per local_id.
    /// </summary>
    public interface IEarphoneInfoWrapperUI
    {
        public void OnEarphoneName(Int32 local_id, string name);

        public void OnEarphoneWearError(Int32 local_id, EarphoneError error_code);

        public void OnEarphoneLeftBattery(Int32 local_id, UInt32 battery_level);
        public void OnEarphoneRightBattery(Int32 local_id, UInt32 battery_level);
        public void OnEarphoneBoxBattery(Int32 local_id, UInt32 battery_level);

        public void OnEarphoneMode(Int32 local_id, EarphoneModeWrapper mod);

        public void OnDevicePageClose(Int32 local_id);

        public void OnEarphoneLeftCharging(Int32 local_id, bool charging);
        public void OnEarphoneRightCharging(Int32 local_id, bool charging);
        public void OnEarphoneBoxCharging(Int32 local_id, bool charging);
    };

    /* 多设备协同（耳机管理UI） */
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct IEarphoneDevicesUIImpl
    {
        private void* _unused0;
    }
    /// <summary>
    /// OnDeviceAdded passes an EarphoneDeviceInfoWrapper pointer and, being unsafe, needs unsafe
    /// code in the implementer. The other callbacks are keyed by an Int32 local_id. The two flow
    /// callbacks carry a FlowReusltDetailsInfoWrapper describing the outcome.
    /// </summary>
    public interface IEarphoneDevicesWrapperUI
    {
        public unsafe void OnDeviceAdded(EarphoneDeviceInfoWrapper* device_info);

        public void OnDeviceRemove(Int32 local_id);

        public void OnEarphoneName(Int32 local_id, string name);

        public void OnConnectState(Int32 local_id, ConnectStateWrapper connect_state);

        public void OnMmaStatusChanged(Int32 local_id, EarphoneMmaStateWrapper state);

        public void OnEarphoneControlChanged();

        public void OnAutoFlowAskWhetherConnect(Int32 local_id, string pod_name, FlowReusltDetailsInfoWrapper info);
        public void OnFlowStatusChanged(Int32 local_id, string pod_name, FlowStatusWrapper flow_status, FlowReusltDetailsInfoWrapper info);
        public void OnFlowPodDoubleConnectSwitchOff();
    };

    /* 多设备协同（耳机管理弹框) */
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct IEarphonePopupUIImpl
    {
        private void* _unused0;
    }
    /// <summary>
    /// Every callback is keyed by local_id. OnPopupReceived carries name, same-account flag and
    /// picture path at once, while the later calls each update a single aspect.
    /// </summary>
    public interface IEarphonePopupWrapperUI
    {
        public void OnPopupReceived(Int32 local_id, string name, bool same_account_device, string pic_path);
        public void OnEarphoneName(Int32 local_id, string name);
        public void OnConnectState(Int32 local_id, ConnectStateWrapper connect_state);
        public void OnSameAccountDevice(Int32 local_id, bool same_account_device);
        public void OnPopupClose(Int32 local_id);
    };

    /// <summary>
    /// Battery levels for case, left and right are UInt32 values with separate charging flags.
    /// device_type is a raw Int32 rather than one of the device enums. There are six *_anim
    /// strings, one for each stage named in its field.
    /// </summary>
    public struct EarphoneDeviceInfoWrapper
    {
        public UInt32 device_id;
        public UInt64 remote_address;
        public bool paired;
        public bool same_account_device;
        public UInt32 box_battery;
        public UInt32 left_battery;
        public UInt32 right_battery;
        public bool left_charging;
        public bool right_charging;
        public bool box_charging;
        public string pod_name;
        public EarphoneModeWrapper mod;
        public Int32 device_type;

        public string discovery_anim;
        public string waitpair_anim;
        public string connecting_anim;
        public string connect_anim;
        public string connectfailed_anim;
        public string disconnect_anim;
    };

    /// <summary>
    /// kNone is 0, so a default value means no sound type was selected.
    /// </summary>
    public enum FlowSoundTypeWrapper
    {
        kNone = 0, //没有选择
        kPhoneType = 1, //通话音
        kMediaType = 2 //媒体音
    };

    public enum FlowCaseTypeWrapper
    {
        kAuto = 0, //自动连接耳机成功
        kClick_After_Tip = 1, //询问过用户的手动连接成功
        kManual = 2 //手动连接成功
    };

    public struct FlowReusltDetailsInfoWrapper
    {
        public bool success; //成功判断
        public bool pod_paired; //设备是否配对
        public string failed_reason; //失败原因
        public string local_device_sound_app_name; //本端设备正在响铃的应用名字
        public string pod_mac; //耳机mac地址
        public FlowSoundTypeWrapper local_devcie_sound_status; //本端设备响铃类型
        public FlowCaseTypeWrapper flow_type; //本次流转的类型
        public UInt64 connect_time_cast; //如果连接成功则为连接成功耗时，如果连接失败则为失败耗时
    };

    public struct EarphoneSupportWrapper
    {
        public Int32 pod_type;
        public bool paired_flow;
        public bool unpaired_flow;
        public bool show_battery;
        public bool enable_anti;
        public bool enable_transparent;
        public string wear_type;
    };

    public enum EarphoneMmaStateWrapper
    {
        kDisconnect = 0, //未握手
        kConnectSuccess = 1, //握手连接
        kConnectFailed = 2, //握手失败
        kAuthedFailed = 3, //鉴权就失败了
        kAuthedSuccess = 4 //流转成功
    };

    /// <summary>
    /// kUnKnown is 0 here, so a default value reads as unknown. In ConnectStateWrapper, unknown is
    /// instead the last value, 10.
    /// </summary>
    public enum FlowStatusWrapper
    {
        kUnKnown = 0, //默认值
        kConnecting = 1, //mma正在连接过程中
        kConnectSuccess = 2, //mma连接成功
        kConnectFailed = 3, //mma连接失败
        kDisconnectByOther = 4 //mma已经连接却被对端设备断开
    };

    /// <summary>
    /// kOrigin is 0, so a default value reads as kOrigin, not unknown. The values run explicitly
    /// from 0 to kUnKnown at 10.
    /// </summary>
    public enum ConnectStateWrapper
    {
        kOrigin = 0, // 适用于 耳机 未被链接过的状态
        kDisconnect = 1, // 耳机和设备 连接中断
        kRequestConnect = 2, // 正在请求连接
        kConnecting = 3, // 连接阶段
        kConnectSuccess = 4, // 连接成功
        kConnectFailed = 5, // 连接失败
        kTimeOut = 6, // 连接超时
        kPaired = 7, // 配对成功
        kPairedFailed = 8, // 配对失败
        kUnPaired = 9, // 配不成功
        kUnKnown = 10 // 未知
    };

    /// <summary>
    /// kNoError is -1, so a default value of 0 is kMmaDisconnect, not "no error". Connect-stage
    /// codes start at 0 and connected-stage codes at 256 (0x100). The two groups stay apart as long
    /// as connect-stage values remain below 256.
    /// </summary>
    public enum EarphoneError
    {
        kNoError = -1,

        /* connect stage error */
        kMmaDisconnect = 0,
        kMmaAuthedFailed = 1,

        /* connected stage error */
        kPodsNotWearing = 256, // 耳机未佩戴
        kPodsNotSingleWearing = 257 // 单耳佩戴
    };
    /// <summary>
    /// kAntiUnknow is -1, so a default value of 0 reads as kAntiClose. kAntiNoise and kTransparent
    /// follow implicitly as 1 and 2.
    /// </summary>
    public enum EarphoneModeWrapper
    {
        kAntiUnknow = -1,
        kAntiClose = 0,
        kAntiNoise,
        kTransparent,
    };


    /* 多设备协同（私密通话、验证码） */
    public interface ITelephoneCooperationWrapperUI
    {
        /// <summary>
        /// Calls are keyed by a device_id string. OnPhoneToastShow and OnContactNameUpdate also
        /// pass an address, and OnTeleTimeUpdate sends time as separate UInt32 minutes and seconds.
        /// </summary>
        public void OnPhoneToastShow(string device_id, string address, string device_name, bool is_answered);
        public void OnTeleActive(string device_id);
        public void OnTeleToast(string device_id, TeleExceptionId exception_id);
        public void OnContactNameUpdate(string device_id, string address, string contactName);
        public void OnTeleTimeUpdate(string device_id, UInt32 minutes, UInt32 seconds);

        public void OnPhoneToastClose(string device_id);
    };

    /* 多设备协同（私密通话、验证码）C#包装层错误码 */
    public enum TeleExceptionId
    {
        /// <summary>
        /// kNONE is 0 and the rest count up implicitly, so kRPC_INVOKE_ERROR is 10 and
        /// REMOTE_AI_PARSE_FAIL is 17. Members after kRPC_INVOKE_ERROR drop the k prefix, but their
        /// numbering continues unchanged.
        /// </summary>
        kNONE = 0,
        // 远程可设置认证未开启
        kAUTHENTICATION_CLOSE,
        // 首次远程通话确认对方授权
        kAUTHENTICATION_NOT_SET,
        // 授权不通过
        kAUTHENTICATION_VERIFY_FAIL,
        // 屏幕已锁定
        kSCREEN_IS_LOCK,
        // 远程通话取消成功
        kCANCEL_SUCCESS,
        // 远程通话取消失败
        kCANCEL_FAILED,
        // 远程通话答复错误
        kANSWER_FAILED,
        // 远程通话挂断错误
        kHANGUP_FAILED,
        // rpc接口无返回值
        kRPC_NO_RESPONSE,
        // rpc接口调用失败
        kRPC_INVOKE_ERROR,
        // 本机处于通话状态
        SELF_IS_CALLING,
        // 远程设备处于通话状态
        REMOTE_IS_CALLING,
        // 远程通话忙线中
        REMOTE_CALL_BUSY,
        // 远程设备opencount过大
        REMOTE_COUNT_OVERFLOW,
        // 对端设备从漫画锁升级到小爱授权(对端设备低版本)
        REMOTE_COMIC_TO_AI,
        // 对端设备小爱授权时长按死亡(对端设备低版本)
        REMOTE_AI_LONG_PRESS,
        // 对端设备通话授权小爱协议解析失败(对端设备低版本)
        REMOTE_AI_PARSE_FAIL
    };

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct FirewallUI
    {
        private void* _unused0;
    }
    public interface IFirewallWrapperUI
    {
        /// <summary>
        /// A single callback covers both showing and hiding the prompt, selected by the show flag.
        /// </summary>
        public void OnPromptRepair(bool show);
    };

    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct DistFileUI
    {
        private void* _unused0;
    }
    public interface DistFileUICLRWrapper
    {
        /// <summary>
        /// device_type here is CDeviceTypeWrapper2, which stops at kPad (2). The value 3, which is
        /// kCar in CDeviceTypeWrapper, has no name in this enum.
        /// </summary>
        public void OnShowToast(Int32 id, string title, string content, CDeviceTypeWrapper2 device_type, string dev_id);
        public void OnShowP2PConflictToast(string device_name, BusinessType type);
    };

    /// <summary>
    /// Shares 0 to 2 with CDeviceTypeWrapper2 and adds kCar as 3. Casting a CDeviceTypeWrapper
    /// value to CDeviceTypeWrapper2 keeps the integer, so kCar becomes an unnamed 3.
    /// </summary>
    public enum CDeviceTypeWrapper
    {
        kUnknown = 0,
        kPhone = 1,
        kPad = 2,
        kCar = 3
    };
    public enum CDeviceTypeWrapper2
    {
        kUnknown = 0,
        kPhone = 1,
        kPad = 2
    };
    /// <summary>
    /// kNone is 0, so a default value reads as no business. OnShowP2PConflictToast passes one of
    /// these values to name the conflicting feature.
    /// </summary>
    public enum BusinessType  /* 和 dist_file_ui_clr_impl.cc 保持一致 */
    {
        kNone = 0,
        kLanviRa = 1,
        kCameraShare = 2,
        kNetCollab = 3,
        kClipboardSync = 4,
        kQuickDraw = 5
    };

    /*智血快打动效UI*/
    [StructLayout(LayoutKind.Sequential, Size = 8)]
    [NativeCppClass]
    unsafe struct QuickBloodBarUIImpl
    {
        private void* _unused0;
    };


    /*应用侧联动*/
    public interface IApplicationSideActionUIWrapper
    {
        /// <summary>
        /// All three members return void, so they report nothing back to their caller through
        /// return values.
        /// </summary>
        public void ExecuteAction(IEnumerable<TargetInputWrapper> target_inputs);
        public void IsSupportAction();
        public void HandleActionChanged();
    };


    /*系统通知*/
    public interface IRelayMessageWrapperUI
    {
        /// <summary>
        /// Both clipboard messages pass is_pad along with the text. OnCloseAllMsg names no message,
        /// so it applies to all of them.
        /// </summary>
        public void OnShowClipBoardMsg(string msg_content, bool is_pad);
        public void OnShowSmartClipBoardMsg(string msg_content, bool is_pad);
        public void OnCloseAllMsg();
    };

    /*系统通知(主动侧弹+下拉列表通知)*/
    public interface ISysNotificationWrapperUI
    {
        public void OnAddDeviceMsg();
        /// <summary>
        /// Both identifiers are passed as DeviceNameText pointers, which makes the member unsafe.
        /// Implementers need unsafe code enabled to dereference them.
        /// </summary>
        public unsafe void OnDeleteDeviceMsg(DeviceNameText* group_id, DeviceNameText* id);
        public void OnClearAllMsg();
    };
}
