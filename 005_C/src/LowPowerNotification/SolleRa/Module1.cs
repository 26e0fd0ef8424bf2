/*
 * Bridges native UI callbacks into managed listeners. Each Forward method takes a native interface
 * pointer plus native text, enum or number arguments, converts text into managed strings through
 * gow (wide characters) or gpl (narrow bytes), and calls the matching method on listeners fetched
 * from a singleton business wrapper. Device-info callbacks go to one wrapper that may be null,
 * handoff callbacks go to one UI object, and the rest walk a listener list by index. No forwarding
 * method reads its self pointer; the only state shared between calls lives in those singletons.
 * Small helpers copy 8-byte handles and pointers and do placement allocation by returning the
 * address they are given.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using Concurrency.details.bj.__l34;
using Concurrency.details.br.__l5;
using concurrent_session;
using SolleRa;
using smart_share;
using std;

internal partial class Module1
{
    /// <summary>
    /// MethodImplOptions.Unmanaged marks the body as native code. This overload passes the byte
    /// size along with the pointer, in the manner of C++ sized deallocation, so the size given
    /// should match the size that was allocated.
    /// </summary>
    [MethodImpl(MethodImplOptions.Unmanaged | MethodImplOptions.PreserveSig)]
    [SuppressUnmanagedCodeSecurity]
    internal static extern unsafe void delete(void* pointer, ulong size);

    /// <summary>
    /// Copies the handle as a single 8-byte word and returns target so the call can be chained like
    /// an assignment. Bytes past the first eight are not touched, so this copy is complete only
    /// while the handle is exactly one word wide.
    /// </summary>
    [SpecialName]
    internal static unsafe NativeHandle* CopyNativeHandle(NativeHandle* target, NativeHandle* source)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    /// <summary>
    /// Makes the same raw 8-byte copy for state handles. Nothing is counted or released here, so
    /// afterwards both handles hold identical bits, and the caller must decide which one owns what
    /// they refer to.
    /// </summary>
    [SpecialName]
    internal static unsafe NativeStateHandle* CopyNativeStateHandle(NativeStateHandle* target, NativeStateHandle* source)
    {
        *(long*)target = *(long*)source;
        return target;
    }

    /// <summary>
    /// Returns its argument unchanged, so a pointer-to-pointer can be passed where a call
    /// expression is required.
    /// </summary>
    internal static unsafe void** PassThroughPointer(void** _Arg)
    {
        return _Arg;
    }

    /// <summary>
    /// Writes the pointer value stored at source into the slot at _Ptr as one 8-byte copy. Only the
    /// pointer moves; the memory it points to is neither copied nor released.
    /// </summary>
    internal static unsafe void CopyPointerValue(NativeAbi* allocator, void** _Ptr, void** source)
    {
        *(long*)_Ptr = *(long*)source;
    }

    /// <summary>
    /// This is the counterpart of placement allocation. The memory behind the pointer was supplied
    /// by the caller, so there is nothing to free here.
    /// </summary>
    internal static unsafe void delete(void* pointer, void* place, aw.__clr_placement_new_t tag)
    {
    }

    /// <summary>
    /// Placement allocation obtains no memory and returns _Where unchanged, so the object is built
    /// at the caller's address. Size is ignored, which means the caller must make sure _Where has
    /// room for size bytes.
    /// </summary>
    internal static unsafe void* AllocatePlacement(ulong size, void* _Where, aw.__clr_placement_new_t tag)
    {
        return _Where;
    }

    internal static unsafe void NotifyDeviceInfoUpdated(IDeviceInfoUI* self, DeviceInfo* info)
    {
    }

    internal static unsafe void NotifyDeviceModelImage(IDeviceInfoUI* self, std.DeviceNameText* landetia_image_path)
    {
    }

    internal static unsafe void NotifyPhoneBatteryLevel(IDeviceInfoUI* self, byte battery_level, byte power_status, DeviceIdText* idhash)
    {
    }

    internal static unsafe void NotifyDeviceInfoLoaded(IDeviceInfoUI* self, DeviceInfo* info)
    {
    }

    internal static unsafe void NotifyPhoneLockState(IDeviceInfoUI* self, [MarshalAs(UnmanagedType.U1)] bool locked)
    {
    }

    internal static unsafe void NotifyPhoneName(IDeviceInfoUI* self, DeviceIdText* phone_name)
    {
    }

    internal static unsafe void NotifyActiveAppInfo(IDeviceInfoUI* self, ActiveAppInfo* info)
    {
    }

    internal static unsafe void NotifyNfcUsage(IDeviceInfoUI* self, DeviceIdText* device_id, [MarshalAs(UnmanagedType.U1)] bool show)
    {
    }

    internal static unsafe void NotifyDeviceInfoPageClosed(IDeviceInfoUI* self)
    {
    }

    internal static unsafe void ForwardDeviceModelImage(DeviceInfoShareUI* self, std.DeviceNameText* landetia_image_path)
    {
        // The device-info UI wrapper is optional. When GetDeviceInfoUICLRWrapperPtr returns null,
        // the event is dropped before any native text is converted.
        DeviceInfoUICLRWrapper dI = DeviceInfoBusinessCLRWrapper.GetInstance().GetDeviceInfoUICLRWrapperPtr();
        if (dI != null)
        {
            // new string(char*) copies characters up to the first null, so the buffer returned by
            // gow must be null-terminated. The managed copy stays valid after the native text is
            // gone.
            char* value = gow((NativeWChars*)landetia_image_path);
            dI.OnDisplayDeviceModelImage(new string(value));
        }
    }

    internal static unsafe void ForwardPhoneBatteryLevel(DeviceInfoShareUI* self, byte battery_level, byte power_status, DeviceIdText* idhash)
    {
        DeviceInfoUICLRWrapper dI = DeviceInfoBusinessCLRWrapper.GetInstance().GetDeviceInfoUICLRWrapperPtr();
        if (dI != null)
        {
            // new string(sbyte*) decodes the null-terminated bytes from gpl with the platform
            // default encoding, so any non-ASCII bytes in the id depend on that encoding. The
            // battery level and power status bytes are passed on without conversion.
            sbyte* value = gpl((NarrowTextSource*)idhash);
            dI.OnGetPhoneBatteryLevelResult(battery_level, power_status, new string(value));
        }
    }

    /// <summary>
    /// MarshalAs U1 makes locked a one-byte native bool. Any nonzero byte arrives as true.
    /// </summary>
    internal static unsafe void ForwardPhoneLockState(DeviceInfoShareUI* self, [MarshalAs(UnmanagedType.U1)] bool locked)
    {
        DeviceInfoUICLRWrapper dI = DeviceInfoBusinessCLRWrapper.GetInstance().GetDeviceInfoUICLRWrapperPtr();
        if (dI != null)
        {
            dI.OnPhoneLockStateChange(locked);
        }
    }

    internal static unsafe void ForwardPhoneName(DeviceInfoShareUI* self, DeviceIdText* phone_name)
    {
        DeviceInfoUICLRWrapper dI = DeviceInfoBusinessCLRWrapper.GetInstance().GetDeviceInfoUICLRWrapperPtr();
        if (dI != null)
        {
            // The phone name arrives as narrow text, the same type as the device ids, so it goes
            // through gpl rather than gow.
            sbyte* value = gpl((NarrowTextSource*)phone_name);
            dI.OnGetPhoneInfoResult(new string(value));
        }
    }

    internal static unsafe void ForwardNfcUsage(DeviceInfoShareUI* self, DeviceIdText* device_id, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        DeviceInfoUICLRWrapper dI = DeviceInfoBusinessCLRWrapper.GetInstance().GetDeviceInfoUICLRWrapperPtr();
        if (dI != null)
        {
            // The device id is decoded as narrow text, and the show flag is passed on as received.
            sbyte* value = gpl((NarrowTextSource*)device_id);
            dI.OnShowNFCUsage(new string(value), show);
        }
    }

    internal static unsafe void ForwardBatteryLevelUpdate(DeviceInfoShareUI* self)
    {
        DeviceInfoUICLRWrapper dI = DeviceInfoBusinessCLRWrapper.GetInstance().GetDeviceInfoUICLRWrapperPtr();
        if (dI != null)
        {
            // This event carries no payload; it only prompts the wrapper to refresh the battery
            // level.
            dI.OnUpdateBatteryLevel();
        }
    }

    internal static unsafe void* AllocatePlacement(ulong size, void* _Where, q.__clr_placement_new_t tag)
    {
        return _Where;
    }

    internal static unsafe void ForwardShowToast(DistFileUI* self, int id, DeviceNameText* title, DeviceNameText* content, DeviceType device_type, DeviceIdText* device_id)
    {
        // The if followed by do-while acts as an ordinary index loop: with zero listeners the body
        // never runs. Count is read again after each call, so the loop bound follows the list if a
        // callback changes its size. The list itself is used without a null check, so it must
        // exist.
        int num = 0;
        var distFileUI = DistFileBusinessCLRWrapper.GetInstance().GetDistFileUICLRWrapperPtr();
        if (num < distFileUI.Count)
        {
            do
            {
                // The three texts are converted again for each listener, so every listener
                // receives its own string instances. With N listeners, each native text is read N
                // times.
                var distFileUICLRWrapper = distFileUI[num];
                sbyte* value = gpl((NarrowTextSource*)device_id);
                char* value2 = gow((NativeWChars*)content);
                char* value3 = gow((NativeWChars*)title);
                // Title goes first and content second, even though they are converted in the
                // reverse order. The device_type cast keeps the numeric value, so the native and
                // wrapper enums must keep matching numbers.
                distFileUICLRWrapper.OnShowToast(id, new string(value3), new string(value2), (CDeviceTypeWrapper2)device_type, new string(value));
                num++;
            } while (num < distFileUI.Count);
        }
    }

    internal static unsafe void ForwardP2PConflictToast(DistFileUI* self, DeviceNameText* device_name, SessionType type)
    {
        // conflictType starts at kNone, so any SessionType without a case below reaches listeners
        // as kNone. For example, kCameraShare maps to BusinessType.kCameraShare, while an unlisted
        // session type maps to kNone.
        BusinessType conflictType = BusinessType.kNone;
        switch (type)
        {
            case SessionType.kLanviRa:
                conflictType = BusinessType.kLanviRa;
                break;
            case SessionType.kCameraShare:
                conflictType = BusinessType.kCameraShare;
                break;
            case SessionType.kNetCollab:
                conflictType = BusinessType.kNetCollab;
                break;
            case SessionType.kClipboardSync:
                conflictType = BusinessType.kClipboardSync;
                break;
            case SessionType.kQuickDraw:
                conflictType = BusinessType.kQuickDraw;
                break;
        }
        int num = 0;
        var distFileUI = DistFileBusinessCLRWrapper.GetInstance().GetDistFileUICLRWrapperPtr();
        if (num < distFileUI.Count)
        {
            do
            {
                var distFileUICLRWrapper = distFileUI[num];
                // The device name is wide text and is converted inside the loop, once for each
                // listener.
                char* value = gow((NativeWChars*)device_name);
                distFileUICLRWrapper.OnShowP2PConflictToast(new string(value), conflictType);
                num++;
            } while (num < distFileUI.Count);
        }
    }

    internal static unsafe void NotifyDistFileUIDestroyed(DistFileUI* self)
    {
    }

    internal static unsafe void NotifyDistFileUIDestroyedInterface(IDistFileUI* self)
    {
    }

    internal static unsafe void ForwardEarphoneDeviceRemoved(IEarphoneDevicesUIImpl* self, int local_id)
    {
        int num = 0;
        var earphoneDevicesUI = EarphoneBusinessWrapper.GetInstance().GetDevicesUI();
        if (num < earphoneDevicesUI.Count)
        {
            do
            {
                // local_id is already an int and is passed on unchanged.
                earphoneDevicesUI[num].OnDeviceRemove(local_id);
                num++;
            } while (num < earphoneDevicesUI.Count);
        }
    }

    internal static unsafe void ForwardEarphoneDeviceName(IEarphoneDevicesUIImpl* self, uint id, DeviceNameText* name)
    {
        int num = 0;
        var earphoneDevicesUI = EarphoneBusinessWrapper.GetInstance().GetDevicesUI();
        if (num < earphoneDevicesUI.Count)
        {
            do
            {
                var iEarphoneDevicesWrapperUI = earphoneDevicesUI[num];
                char* value = gow((NativeWChars*)name);
                // The cast from uint to int reinterprets the bits in the default unchecked
                // context, so ids above int.MaxValue arrive negative. For example, 4294967295
                // becomes -1 and 2147483648 becomes -2147483648.
                iEarphoneDevicesWrapperUI.OnEarphoneName((int)id, new string(value));
                num++;
            } while (num < earphoneDevicesUI.Count);
        }
    }

    internal static unsafe void NotifyEarphoneSameAccount(IEarphoneDevicesUIImpl* self, uint id, [MarshalAs(UnmanagedType.U1)] bool same_account_device)
    {
    }

    internal static unsafe void NotifyEarphoneDevicePicPath(IEarphoneDevicesUIImpl* self, uint id, DeviceNameText* pic_path)
    {
    }

    internal static unsafe void ForwardEarphoneControlChanged(IEarphoneDevicesUIImpl* self)
    {
        int num = 0;
        var earphoneDevicesUI = EarphoneBusinessWrapper.GetInstance().GetDevicesUI();
        if (num < earphoneDevicesUI.Count)
        {
            do
            {
                // This is a payload-free notification sent to each listener on the devices list.
                earphoneDevicesUI[num].OnEarphoneControlChanged();
                num++;
            } while (num < earphoneDevicesUI.Count);
        }
    }

    internal static unsafe void ForwardInfoEarphoneName(IEarphoneInfoUIImpl* self, uint id, DeviceNameText* name)
    {
        int num = 0;
        // Info callbacks use the list from GetInfoUI, which is separate from the devices list, so
        // a name reported here reaches only info listeners. ForwardEarphoneDeviceName serves the
        // devices list.
        var infoUI = EarphoneBusinessWrapper.GetInstance().GetInfoUI();
        if (num < infoUI.Count)
        {
            do
            {
                var iEarphoneInfoWrapperUI = infoUI[num];
                char* value = gow((NativeWChars*)name);
                iEarphoneInfoWrapperUI.OnEarphoneName((int)id, new string(value));
                num++;
            } while (num < infoUI.Count);
        }
    }

    internal static unsafe void ForwardInfoLeftBattery(IEarphoneInfoUIImpl* self, uint id, uint battery_level)
    {
        int num = 0;
        var infoUI = EarphoneBusinessWrapper.GetInstance().GetInfoUI();
        if (num < infoUI.Count)
        {
            do
            {
                // battery_level stays a uint, while id is narrowed to int in the same way as the
                // name callbacks.
                infoUI[num].OnEarphoneLeftBattery((int)id, battery_level);
                num++;
            } while (num < infoUI.Count);
        }
    }

    internal static unsafe void ForwardInfoRightBattery(IEarphoneInfoUIImpl* self, uint id, uint battery_level)
    {
        int num = 0;
        var infoUI = EarphoneBusinessWrapper.GetInstance().GetInfoUI();
        if (num < infoUI.Count)
        {
            do
            {
                // The right-earbud battery is forwarded in the same pattern as the left.
                infoUI[num].OnEarphoneRightBattery((int)id, battery_level);
                num++;
            } while (num < infoUI.Count);
        }
    }

    internal static unsafe void ForwardInfoBoxBattery(IEarphoneInfoUIImpl* self, uint id, uint battery_level)
    {
        int num = 0;
        var infoUI = EarphoneBusinessWrapper.GetInstance().GetInfoUI();
        if (num < infoUI.Count)
        {
            do
            {
                // The box battery level is passed on without scaling or range checks.
                infoUI[num].OnEarphoneBoxBattery((int)id, battery_level);
                num++;
            } while (num < infoUI.Count);
        }
    }

    internal static unsafe void NotifyInfoPicPath(IEarphoneInfoUIImpl* self, uint id, DeviceNameText* pic_path)
    {
    }

    internal static unsafe void ForwardInfoPageClose(IEarphoneInfoUIImpl* self, uint id)
    {
        int num = 0;
        var infoUI = EarphoneBusinessWrapper.GetInstance().GetInfoUI();
        if (num < infoUI.Count)
        {
            do
            {
                // Listeners receive the id of the page that closed, narrowed to int.
                infoUI[num].OnDevicePageClose((int)id);
                num++;
            } while (num < infoUI.Count);
        }
    }

    internal static unsafe void ForwardInfoLeftCharging(IEarphoneInfoUIImpl* self, uint id, [MarshalAs(UnmanagedType.U1)] bool charging)
    {
        int num = 0;
        var infoUI = EarphoneBusinessWrapper.GetInstance().GetInfoUI();
        if (num < infoUI.Count)
        {
            do
            {
                // The charging flag arrives as a one-byte native bool and is forwarded as is.
                infoUI[num].OnEarphoneLeftCharging((int)id, charging);
                num++;
            } while (num < infoUI.Count);
        }
    }

    internal static unsafe void ForwardInfoRightCharging(IEarphoneInfoUIImpl* self, uint id, [MarshalAs(UnmanagedType.U1)] bool charging)
    {
        int num = 0;
        var infoUI = EarphoneBusinessWrapper.GetInstance().GetInfoUI();
        if (num < infoUI.Count)
        {
            do
            {
                // This mirrors the left-charging path for the right side.
                infoUI[num].OnEarphoneRightCharging((int)id, charging);
                num++;
            } while (num < infoUI.Count);
        }
    }

    internal static unsafe void ForwardInfoBoxCharging(IEarphoneInfoUIImpl* self, uint id, [MarshalAs(UnmanagedType.U1)] bool charging)
    {
        int num = 0;
        var infoUI = EarphoneBusinessWrapper.GetInstance().GetInfoUI();
        if (num < infoUI.Count)
        {
            do
            {
                // This mirrors the left-charging path for the charging box.
                infoUI[num].OnEarphoneBoxCharging((int)id, charging);
                num++;
            } while (num < infoUI.Count);
        }
    }

    internal static unsafe void ForwardPopupReceived(IEarphonePopupUIImpl* self, uint id, DeviceNameText* name, DeviceNameText* connect_state, [MarshalAs(UnmanagedType.U1)] bool same_account_device, DeviceNameText* pic_path)
    {
        int num = 0;
        var popupUI = EarphoneBusinessWrapper.GetInstance().GetPopupUI();
        if (num < popupUI.Count)
        {
            do
            {
                var iEarphonePopupWrapperUI = popupUI[num];
                // pic_path is converted before name, and both are rebuilt for each listener. The
                // call receives id, name, the same-account flag, and then the picture path.
                char* value = gow((NativeWChars*)pic_path);
                var text = new string(value);
                char* value2 = gow((NativeWChars*)name);
                iEarphonePopupWrapperUI.OnPopupReceived((int)id, new string(value2), same_account_device, text);
                num++;
            } while (num < popupUI.Count);
        }
    }

    internal static unsafe void ForwardPopupEarphoneName(IEarphonePopupUIImpl* self, uint id, DeviceNameText* name)
    {
        int num = 0;
        var popupUI = EarphoneBusinessWrapper.GetInstance().GetPopupUI();
        if (num < popupUI.Count)
        {
            do
            {
                var iEarphonePopupWrapperUI = popupUI[num];
                char* value = gow((NativeWChars*)name);
                // The popup list is separate from the info and devices lists, so this name update
                // reaches only popup listeners.
                iEarphonePopupWrapperUI.OnEarphoneName((int)id, new string(value));
                num++;
            } while (num < popupUI.Count);
        }
    }

    internal static unsafe void ForwardPopupSameAccount(IEarphonePopupUIImpl* self, uint id, [MarshalAs(UnmanagedType.U1)] bool same_account_device)
    {
        int num = 0;
        var popupUI = EarphoneBusinessWrapper.GetInstance().GetPopupUI();
        if (num < popupUI.Count)
        {
            do
            {
                // The same-account flag goes out with the id narrowed to int; no text conversion
                // is needed.
                popupUI[num].OnSameAccountDevice((int)id, same_account_device);
                num++;
            } while (num < popupUI.Count);
        }
    }

    internal static unsafe void NotifyPopupPicPath(IEarphonePopupUIImpl* self, uint id, DeviceNameText* pic_path)
    {
    }

    internal static unsafe void ForwardPopupClose(IEarphonePopupUIImpl* self, uint id)
    {
        int num = 0;
        var popupUI = EarphoneBusinessWrapper.GetInstance().GetPopupUI();
        if (num < popupUI.Count)
        {
            do
            {
                // Each popup listener is told which id closed.
                popupUI[num].OnPopupClose((int)id);
                num++;
            } while (num < popupUI.Count);
        }
    }

    internal static unsafe void ReleaseEarphoneDevicesUI(IEarphoneDevicesUIImpl* self)
    {
    }

    internal static unsafe void ReleaseEarphoneDevicesUIInterface(IEarphoneDevicesUI* self)
    {
    }

    internal static unsafe void ReleaseEarphoneInfoUI(IEarphoneInfoUIImpl* self)
    {
    }

    internal static unsafe void ReleaseEarphoneInfoUIInterface(IEarphoneInfoUI* self)
    {
    }

    internal static unsafe void ReleaseEarphonePopupUI(IEarphonePopupUIImpl* self)
    {
    }

    internal static unsafe void ReleaseEarphonePopupUIInterface(IEarphonePopupUI* self)
    {
    }

    internal static unsafe void ForwardHidePopDialog(ConnectionUI* self)
    {
        int num = 0;
        // Connection callbacks fan out over the list returned by ConnectionClrWrapper.GetUI, in
        // index order.
        var connectionUI = ConnectionClrWrapper.GetInstance().GetUI();
        if (num < connectionUI.Count)
        {
            do
            {
                connectionUI[num].OnHidePopDialog();
                num++;
            } while (num < connectionUI.Count);
        }
    }

    internal static unsafe void ForwardConnectionDeviceRemoved(ConnectionUI* self, DeviceIdText* idhash)
    {
        int num = 0;
        var connectionUI = ConnectionClrWrapper.GetInstance().GetUI();
        if (num < connectionUI.Count)
        {
            do
            {
                var connectionUIWrapper = connectionUI[num];
                // The removed device's id is narrow text and is decoded once for each listener.
                sbyte* value = gpl((NarrowTextSource*)idhash);
                connectionUIWrapper.OnDeviceRemoved(new string(value));
                num++;
            } while (num < connectionUI.Count);
        }
    }

    internal static unsafe void ForwardAllDeviceCleared(ConnectionUI* self)
    {
        int num = 0;
        var connectionUI = ConnectionClrWrapper.GetInstance().GetUI();
        if (num < connectionUI.Count)
        {
            do
            {
                // This clear-all notification carries no argument.
                connectionUI[num].OnAllDeviceCleared();
                num++;
            } while (num < connectionUI.Count);
        }
    }

    internal static unsafe void ForwardDeviceCleared(ConnectionUI* self, [MarshalAs(UnmanagedType.U1)] bool idm)
    {
        int num = 0;
        var connectionUI = ConnectionClrWrapper.GetInstance().GetUI();
        if (num < connectionUI.Count)
        {
            do
            {
                // The idm flag is passed straight through; choosing which devices to clear is left
                // to the listener.
                connectionUI[num].OnDeviceCleared(idm);
                num++;
            } while (num < connectionUI.Count);
        }
    }

    internal static unsafe void ForwardIdmDeviceClearedExcept(ConnectionUI* self, DeviceIdText* idhash)
    {
        int num = 0;
        var connectionUI = ConnectionClrWrapper.GetInstance().GetUI();
        if (num < connectionUI.Count)
        {
            do
            {
                var connectionUIWrapper = connectionUI[num];
                sbyte* value = gpl((NarrowTextSource*)idhash);
                // Listeners receive the one id that is excluded from the clear.
                connectionUIWrapper.OnIDMDeviceClearedExcept(new string(value));
                num++;
            } while (num < connectionUI.Count);
        }
    }

    internal static unsafe void ForwardDisplayFeatureUpdate(ConnectionUI* self, DeviceIdText* device_id, DisplayFeatureType type, [MarshalAs(UnmanagedType.U1)] bool available)
    {
        int num = 0;
        var connectionUI = ConnectionClrWrapper.GetInstance().GetUI();
        if (num < connectionUI.Count)
        {
            do
            {
                var connectionUIWrapper = connectionUI[num];
                sbyte* value = gpl((NarrowTextSource*)device_id);
                // The feature type is cast through int, so its number is kept as is. For example,
                // a native value of 2 arrives as DisplayFeatureTypeWrapper value 2, so both enums
                // must number their members the same way.
                connectionUIWrapper.OnDeviceDisplayedFeatureUpdate(new string(value), (DisplayFeatureTypeWrapper)(int)type, available);
                num++;
            } while (num < connectionUI.Count);
        }
    }

    internal static unsafe void ForwardDeviceToBeConfirmed(ConnectionUI* self)
    {
        int num = 0;
        var connectionUI = ConnectionClrWrapper.GetInstance().GetUI();
        if (num < connectionUI.Count)
        {
            do
            {
                // This is a payload-free prompt telling listeners that a device is waiting for
                // confirmation.
                connectionUI[num].OnDeviceToBeConfirm();
                num++;
            } while (num < connectionUI.Count);
        }
    }

    internal static unsafe void ForwardConnectRejected(ConnectionUI* self)
    {
        int num = 0;
        var connectionUI = ConnectionClrWrapper.GetInstance().GetUI();
        if (num < connectionUI.Count)
        {
            do
            {
                // The rejection carries no device id or reason.
                connectionUI[num].OnConnectRejected();
                num++;
            } while (num < connectionUI.Count);
        }
    }

    internal static unsafe void ForwardDeviceDisconnected(ConnectionUI* self, DeviceIdText* device_id)
    {
        int num = 0;
        var connectionUI = ConnectionClrWrapper.GetInstance().GetUI();
        if (num < connectionUI.Count)
        {
            do
            {
                var connectionUIWrapper = connectionUI[num];
                sbyte* value = gpl((NarrowTextSource*)device_id);
                // The device id is decoded from narrow text, once for each listener.
                connectionUIWrapper.OnDeviceDisconnected(new string(value));
                num++;
            } while (num < connectionUI.Count);
        }
    }

    internal static unsafe DeviceInfo* GetNativeDeviceInfo(DeviceInfoBase* self)
    {
        // Reads the first 8-byte field of the object at self and returns it as a DeviceInfo
        // pointer. self must point to memory whose first field holds that pointer.
        return *(DeviceInfo**)(long*)self;
    }

    internal static unsafe DeviceInfo* PassThroughDeviceInfo(DeviceInfo* _Ptr)
    {
        // Returns the pointer unchanged; nothing is copied or validated.
        return _Ptr;
    }

    /// <summary>
    /// This overload follows the same placement rule: the caller's address is returned and size is
    /// ignored.
    /// </summary>
    internal static unsafe void* AllocatePlacement(ulong size, void* _Where, ag.__clr_placement_new_t tag)
    {
        return _Where;
    }

    internal static unsafe void ForwardFirewallPrompt(FirewallUI* self, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        int num = 0;
        var ui = FirewallWrapper.GetInstance().GetUI();
        if (num < ui.Count)
        {
            do
            {
                // The show flag is forwarded as the argument to OnPromptRepair for each firewall
                // listener.
                ui[num].OnPromptRepair(show);
                num++;
            } while (num < ui.Count);
        }
    }

    internal static unsafe void ForwardShowProgressWindow(HandoffUI* self)
    {
        // Handoff has a single UI object rather than a list, and it is used without a null check,
        // so GetUI must return an object before any handoff callback arrives.
        CLRHandoffWrapper.GetInstance().GetUI().ShowProgressWindow();
    }

    internal static unsafe void ForwardHideProgressWindow(HandoffUI* self)
    {
        CLRHandoffWrapper.GetInstance().GetUI().HideProgressWindow();
    }

    internal static unsafe void ForwardUpdateProgress(HandoffUI* self, double transferred, double total)
    {
        // transferred and total are passed on as raw doubles. Any ratio is computed by the
        // receiver, so a total of 0 is not guarded here.
        CLRHandoffWrapper.GetInstance().GetUI().UpdateProgress(transferred, total);
    }

    internal static unsafe void ForwardPreemptFailed(HandoffUI* self, int business_type, int reason)
    {
        // business_type and reason stay plain ints, with no enum mapping on this side.
        CLRHandoffWrapper.GetInstance().GetUI().OnPreemtFailed(business_type, reason);
    }

    internal static unsafe void ForwardScreenAppUpdate(HandoffUI* self, DeviceNameText* device_id, DeviceNameText* app_name, DeviceNameText* icon, [MarshalAs(UnmanagedType.U1)] bool show)
    {
        var cLRHandoffUIInterfaceUI = CLRHandoffWrapper.GetInstance().GetUI();
        // Here the device id is wide text, unlike in the connection callbacks. The texts are
        // converted in the order icon, app name, device id, but the call takes device id, app
        // name, icon, and then show.
        char* value = gow((NativeWChars*)icon);
        var text = new string(value);
        char* value2 = gow((NativeWChars*)app_name);
        var text2 = new string(value2);
        char* value3 = gow((NativeWChars*)device_id);
        cLRHandoffUIInterfaceUI.OnScreenAppUpdate(new string(value3), text2, text, show);
    }

    internal static unsafe void ForwardCloseAllMirror(HandoffUI* self)
    {
        CLRHandoffWrapper.GetInstance().GetUI().OnCloseAllMirror();
    }

    internal static unsafe void ForwardAppLocked(HandoffUI* self, DeviceNameText* app_id)
    {
        var cLRHandoffUIInterfaceUI = CLRHandoffWrapper.GetInstance().GetUI();
        // The app id is wide text and is converted with gow before the call.
        char* value = gow((NativeWChars*)app_id);
        cLRHandoffUIInterfaceUI.OnAppLocked(new string(value));
    }

    internal static unsafe void ForwardShowInstallYybWindow(HandoffUI* self, DeviceNameText* device_name, DeviceNameText* app_name, [MarshalAs(UnmanagedType.U1)] bool need_install_yyb)
    {
        var cLRHandoffUIInterfaceUI = CLRHandoffWrapper.GetInstance().GetUI();
        // The app name is converted before the device name. The call receives device name, app
        // name, and then need_install_yyb.
        char* value = gow((NativeWChars*)app_name);
        var text = new string(value);
        char* value2 = gow((NativeWChars*)device_name);
        cLRHandoffUIInterfaceUI.ShowInstallYYBWindow(new string(value2), text, need_install_yyb);
    }

    internal static unsafe void ForwardShowInstallingWindow(HandoffUI* self, DeviceNameText* app_name, DeviceNameText* icon)
    {
        var cLRHandoffUIInterfaceUI = CLRHandoffWrapper.GetInstance().GetUI();
        char* value = gow((NativeWChars*)icon);
        var text = new string(value);
        char* value2 = gow((NativeWChars*)app_name);
        // The app name goes first and the icon second, even though the icon is converted first.
        cLRHandoffUIInterfaceUI.ShowInstallingWindow(new string(value2), text);
    }

    internal static unsafe void ForwardUpdateInstallingProgress(HandoffUI* self, double transferred, double total, double percent, DeviceNameText* status)
    {
        var cLRHandoffUIInterfaceUI = CLRHandoffWrapper.GetInstance().GetUI();
        char* value = gow((NativeWChars*)status);
        // percent is passed alongside transferred and total, so the receiver gets both the raw and
        // the precomputed values. Nothing here checks that they agree.
        cLRHandoffUIInterfaceUI.UpdateInstallingProgress(transferred, total, percent, new string(value));
    }

    internal static unsafe void ForwardCloseInstallingWindow(HandoffUI* self)
    {
        // This closes the installing window opened by ForwardShowInstallingWindow, with no
        // arguments.
        CLRHandoffWrapper.GetInstance().GetUI().CloseInstallingWindow();
    }

    internal static unsafe void ForwardDeviceSupportRing(DeviceRingUI* self, DeviceIdText* device_id, [MarshalAs(UnmanagedType.U1)] bool device_support_ring, [MarshalAs(UnmanagedType.U1)] bool package_support, DeviceRingOperatorStatus status)
    {
        int num = 0;
        var ui = DeviceRingWrapper.GetInstance().GetUI();
        if (num < ui.Count)
        {
            do
            {
                var deviceRingWrapperUI = ui[num];
                sbyte* value = gpl((NarrowTextSource*)device_id);
                // status is cast through int to the wrapper enum, so its numeric value is kept.
                // The two support flags are passed on as received.
                deviceRingWrapperUI.OnDeviceSupportRing(new string(value), device_support_ring, package_support, (DeviceRingOperatorStatusWrapper)(int)status);
                num++;
            } while (num < ui.Count);
        }
    }

    internal static unsafe void ForwardUpdateDeviceRingStatus(DeviceRingUI* self, DeviceIdText* device_id, DeviceRingStatus status)
    {
        int num = 0;
        var ui = DeviceRingWrapper.GetInstance().GetUI();
        if (num < ui.Count)
        {
            do
            {
                var deviceRingWrapperUI = ui[num];
                sbyte* value = gpl((NarrowTextSource*)device_id);
                // The ring status keeps its number across the enum cast, for example native 1
                // becomes wrapper 1.
                deviceRingWrapperUI.OnUpdateDeviceRingStatus(new string(value), (DeviceRingStatusWrapper)(int)status);
                num++;
            } while (num < ui.Count);
        }
    }

    internal static unsafe void ForwardDeviceRingError(DeviceRingUI* self, DeviceIdText* device_id, DeviceRingMethod method, DeviceRingOperatorStatus status)
    {
        int num = 0;
        var ui = DeviceRingWrapper.GetInstance().GetUI();
        if (num < ui.Count)
        {
            do
            {
                var deviceRingWrapperUI = ui[num];
                sbyte* value = gpl((NarrowTextSource*)device_id);
                // Both method and status are cast through int, so each wrapper enum must mirror
                // the numbering of its native enum.
                deviceRingWrapperUI.OnDeviceRingError(new string(value), (DeviceRingMethodWrapper)(int)method, (DeviceRingOperatorStatusWrapper)(int)status);
                num++;
            } while (num < ui.Count);
        }
    }

    internal static unsafe void ForwardLowPowerNotification(LowPowerNotificationUI* self, DeviceNameText* device_name, int level, int time)
    {
        int num = 0;
        var lowPowerNotificationUI = LowPowerNotificationBusinessCLRWrapper.GetInstance().GetLowPowerNotificationUICLRWrapperPtr();
        if (num < lowPowerNotificationUI.Count)
        {
            do
            {
                var lowPowerNotificationUICLRWrapper = lowPowerNotificationUI[num];
                char* value = gow((NativeWChars*)device_name);
                // The device name is wide text and is converted for each listener. level and time
                // are passed on as ints, without range checks or unit conversion.
                lowPowerNotificationUICLRWrapper.OnLowPowerNotificationArrived(new string(value), level, time);
                num++;
            } while (num < lowPowerNotificationUI.Count);
        }
    }
}
