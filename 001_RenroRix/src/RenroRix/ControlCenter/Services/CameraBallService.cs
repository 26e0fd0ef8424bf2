/*
 * Receives camera-cooperation events from the host as an event name plus a JSON payload, queues
 * each one onto the WPF UI dispatcher, and routes it by name to a private handler that
 * deserializes a small payload class. The handlers keep the shared DeviceService device list in
 * step: one lazily created camera-ball entry with the fixed id "camera_ball", plus distributed
 * camera entries that are added, updated, removed or cleared. Camera selection is tracked through
 * each entry's CameraSynthesis sub-work state, and host state updates are checked against that
 * state before they are applied. Exception events become one prompt notification at a time, with
 * repeats inside a five-second window suppressed, and listeners are told of prompt, open/close and
 * exception-close changes through events.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using RenroRix.ControlCenter.Models;
using RenroRix.Notifications;
using RenroRix.Resources;
using RenroRix.Services.SmartShare;

namespace RenroRix.ControlCenter.Services
{
    /// <summary>
    /// Every private handler is called only from inside a dispatcher callback queued by HandleEvent
    /// or ReplaceDistributedCameras, so the mutable fields below are changed on the UI thread.
    /// </summary>
    public class CameraBallService
    {
        private static readonly AppLogger Log = AppLog.For<CameraBallService>();
        /// <summary>
        /// Case-insensitive matching lets camelCase host JSON such as "open" or "exceptionId" bind
        /// to the PascalCase properties of the payload classes; without it those properties would
        /// keep their defaults.
        /// </summary>
        private static readonly JsonSerializerOptions PayloadJsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Assigned only by EnsureCameraBall and never set back to null, so the same instance is
        /// reused across show and hide cycles, even after it has been removed from DeviceService.
        /// </summary>
        private DeviceCameraModel? _cameraBall;
        /// <summary>
        /// Given the exception id, device name and current time, it decides whether a toast repeats
        /// one shown within the last five seconds; HandleException consults it before building any
        /// text.
        /// </summary>
        private readonly CameraExceptionToastDeduplicator _exceptionToastDeduplicator =
            new(TimeSpan.FromSeconds(5));
        /// <summary>
        /// The exception prompt being shown, if any. At most one is tracked: showing a new one
        /// closes the previous one, and the field is cleared by an explicit close or by the item's
        /// OnClosed callback.
        /// </summary>
        private NotificationItem? _cameraExceptionNotification;

        // 事件
        public event Action<string, bool>? CombinedPromptStateChanged;
        /// <summary>
        /// Raised with the device id and the open flag after every openClose event, including when
        /// no phone with that id is found.
        /// </summary>
        public event Action<string, bool>? CameraOpenCloseChanged;
        /// <summary>
        /// Raised after the tracked exception notification has been closed, so listeners already
        /// see no current prompt.
        /// </summary>
        public event Action? ExceptionPromptClosed;

        /// <summary>
        /// Null until a handler that calls EnsureCameraBall has run; callers can read it but not
        /// replace it.
        /// </summary>
        public DeviceCameraModel? CameraBall => _cameraBall;

        /// <summary>
        /// 处理主机转发的事件
        /// </summary>
        public void HandleEvent(string eventName, string payload)
        {
            // Application.Current is null outside a running WPF app, and work posted to a
            // dispatcher that is shutting down would not run, so the event is logged and dropped.
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null ||
                dispatcher.HasShutdownStarted ||
                dispatcher.HasShutdownFinished)
            {
                Log.Warn(
                    "CameraBall event ignored: UI dispatcher unavailable, " +
                    $"eventName={AppLog.MaskMessage(eventName)}");
                return;
            }

            // BeginInvoke queues the work and returns at once; the discarded DispatcherOperation
            // means the caller never sees results or exceptions, which is why both are caught
            // inside the callback.
            _ = dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Names are matched exactly and case-sensitively; an unknown name matches no
                    // case and is dropped without a log entry.
                    switch (eventName)
                    {
                        case "cameraCooperation.event.showCameraBall":
                            HandleShowCameraBall(payload);
                            break;
                        case "cameraCooperation.event.showCombinedPrompt":
                            HandleShowCombinedPrompt(payload);
                            break;
                        case "cameraCooperation.event.closeCombinedPrompt":
                            HandleCloseCombinedPrompt();
                            break;
                        case "cameraCooperation.event.exception":
                            HandleException(payload);
                            break;
                        case "cameraCooperation.event.closeExceptionPrompt":
                            HandleCloseExceptionPrompt();
                            break;
                        case "cameraCooperation.event.openClose":
                            HandleOpenClose(payload);
                            break;
                        case "cameraCooperation.event.firstUsed":
                            // This event only logs; its payload is not read.
                            Log.Info("Camera firstUsed callback");
                            break;
                        case "cameraCooperation.event.addLocalCamera":
                            HandleAddLocalCamera(payload);
                            break;
                        case "cameraCooperation.event.addDistributedCamera":
                            HandleAddDistributedCamera(payload);
                            break;
                        case "cameraCooperation.event.removeDistributedCamera":
                            HandleRemoveDistributedCamera(payload);
                            break;
                        case "cameraCooperation.event.clearDistributedCamera":
                            HandleClearDistributedCamera();
                            break;
                        case "cameraCooperation.event.updateCameraBallState":
                            HandleUpdateCameraBallState(payload);
                            break;
                        case "cameraCooperation.event.resetSelectItem":
                            HandleResetSelectItem(payload);
                            break;
                    }
                }
                catch (JsonException exception)
                {
                    // Malformed JSON fails in a handler's first statement, before any state is
                    // touched, so an invalid payload leaves devices and notifications unchanged.
                    Log.Warn(
                        "CameraBall event ignored: invalid JSON, " +
                        $"eventName={AppLog.MaskMessage(eventName)}, " +
                        $"errorType={exception.GetType().Name}, " +
                        $"error={AppLog.MaskMessage(exception.Message)}");
                }
                catch (Exception exception)
                {
                    // Any other failure, for example from DeviceService or the notification layer,
                    // is logged with a masked message and does not propagate into the dispatcher.
                    Log.Warn(
                        "CameraBall event handling failed, " +
                        $"eventName={AppLog.MaskMessage(eventName)}, " +
                        $"errorType={exception.GetType().Name}, " +
                        $"error={AppLog.MaskMessage(exception.Message)}");
                }
            });
        }

        /// <summary>
        /// Makes the distributed cameras match the given list: entries missing from it are removed,
        /// then each listed camera is inserted or updated. The camera ball is excluded from removal
        /// by its fixed id.
        /// </summary>
        internal void ReplaceDistributedCameras(
            IReadOnlyList<CameraCooperationCameraInfo> cameras)
        {
            // The list is copied on the calling thread before queuing, so later changes the caller
            // makes to it do not alter what the UI thread applies.
            CameraCooperationCameraInfo[] snapshot = cameras.ToArray();
            Dispatcher? dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null ||
                dispatcher.HasShutdownStarted ||
                dispatcher.HasShutdownFinished)
            {
                Log.Warn("Camera list ignored: UI dispatcher unavailable");
                return;
            }

            _ = dispatcher.BeginInvoke(() =>
            {
                try
                {
                    // Ordinal comparison treats ids that differ only in letter case as different
                    // cameras; duplicate ids in the snapshot collapse into one set entry.
                    HashSet<string> cameraIds = new(
                        snapshot.Select(camera => camera.CameraId),
                        StringComparer.Ordinal);
                    // ToList collects the stale ids before anything is removed, so Devices is not
                    // modified while it is being enumerated. Example: devices {camera_ball, A, B}
                    // and snapshot {B, C} remove A; the loop below then updates B and adds C.
                    foreach (string staleCameraId in DeviceService.Instance.Devices
                                 .OfType<DeviceCameraModel>()
                                 .Where(camera =>
                                     camera.Id != "camera_ball" &&
                                     !cameraIds.Contains(camera.Id))
                                 .Select(camera => camera.Id)
                                 .ToList())
                    {
                        DeviceService.Instance.RemoveDevice(staleCameraId);
                    }

                    // Fields from the snapshot are passed as given, with no empty-id check and no
                    // facing fallback.
                    foreach (CameraCooperationCameraInfo camera in snapshot)
                    {
                        UpsertDistributedCamera(
                            camera.CameraId,
                            camera.DeviceName,
                            camera.CameraType,
                            camera.Facing);
                    }

                    // The logged count is the snapshot length, duplicates included.
                    Log.Info($"Camera list synchronized: count={snapshot.Length}");
                }
                catch (Exception exception)
                {
                    Log.Warn(
                        "Camera list synchronization failed, " +
                        $"errorType={exception.GetType().Name}, " +
                        $"error={AppLog.MaskMessage(exception.Message)}");
                }
            });
        }

        #region 事件处理

        /// <summary>
        /// A payload of JSON null deserializes to null, which is treated as open = false and hides
        /// the ball.
        /// </summary>
        private void HandleShowCameraBall(string payload)
        {
            ShowCameraBallPayload? data = JsonSerializer.Deserialize<ShowCameraBallPayload>(payload, PayloadJsonOptions);
            bool open = data?.Open ?? false;

            // The ball is created on the hide path too, so the disconnect step always receives a
            // non-null ball model.
            DeviceCameraModel cameraBall = EnsureCameraBall();
            if (open)
            {
                cameraBall.IsShowCameraBall = true;
                DeviceService.Instance.UpsertDevice(cameraBall);
            }
            else
            {
                // The selection is reset with no specific camera before the ball is flagged hidden
                // and removed from the device list.
                CameraSelectionStateCoordinator.ApplyDisconnected(null, cameraBall);
                cameraBall.IsShowCameraBall = false;
                DeviceService.Instance.RemoveDevice(cameraBall.Id);
            }
        }

        private void HandleShowCombinedPrompt(string payload)
        {
            // A missing app name becomes an empty string in the raised event.
            ShowCombinedPromptPayload? data = JsonSerializer.Deserialize<ShowCombinedPromptPayload>(payload, PayloadJsonOptions);
            string appName = data?.AppName ?? string.Empty;

            DeviceCameraModel cameraBall = EnsureCameraBall();
            // Only the flag changes; the ball is not upserted into DeviceService here, so a hidden
            // ball stays out of the list.
            cameraBall.IsCombined = true;
            CombinedPromptStateChanged?.Invoke(appName, true);
        }

        private void HandleCloseCombinedPrompt()
        {
            // _cameraBall may still be null here because this handler does not create it. The
            // selection is reset first, then every distributed camera is dropped, and listeners
            // are told last with an empty name and false.
            CameraSelectionStateCoordinator.ApplyDisconnected(null, _cameraBall);
            ClearDistributedCameras();
            CombinedPromptStateChanged?.Invoke(string.Empty, false);
        }

        private void HandleException(string payload)
        {
            ExceptionPayload? data = JsonSerializer.Deserialize<ExceptionPayload>(payload, PayloadJsonOptions);
            // A missing payload maps to id 0, which GetExceptionText gives the generic title and
            // content.
            int exceptionId = data?.ExceptionId ?? 0;
            string deviceName = data?.DeviceName ?? string.Empty;

            Log.Info($"Camera exception: id={exceptionId}, " +
                     $"device={AppLog.MaskMessage(deviceName)}");

            // UTC keeps the five-second window free of local clock shifts such as daylight-saving
            // changes.
            DateTime now = DateTime.UtcNow;
            // A suppressed event returns before any text is built, leaving the prompt already
            // shown in place.
            if (_exceptionToastDeduplicator.ShouldSuppress(exceptionId, deviceName, now))
            {
                Log.Info(
                    "Camera exception deduplicated: " +
                    $"id={exceptionId}, device={AppLog.MaskMessage(deviceName)}");
                return;
            }

            (string title, string content) = GetExceptionText(exceptionId, deviceName);
            // Text and presentation are resolved separately from the same id; the presentation
            // supplies the icon, button label choice, timeout and whether Device Manager opens.
            CameraExceptionNotificationPresentation presentation =
                CameraExceptionNotificationPolicy.Resolve(exceptionId);

            ShowCameraExceptionNotification(title, content, presentation);
        }

        private void HandleCloseExceptionPrompt()
        {
            Log.Info("Camera closeExceptionPrompt");
            // Closing first means listeners of ExceptionPromptClosed see
            // _cameraExceptionNotification already null.
            CloseCameraExceptionNotification();
            ExceptionPromptClosed?.Invoke();
        }

        /// <summary>
        /// Closes any earlier prompt first, so at most one camera exception notification is tracked
        /// and shown by this service.
        /// </summary>
        private void ShowCameraExceptionNotification(
            string title,
            string content,
            CameraExceptionNotificationPresentation presentation)
        {
            CloseCameraExceptionNotification();

            // The variable is declared before it is assigned so the button lambda can capture it
            // and close this same notification when clicked.
            NotificationItem? item = null;
            item = new NotificationItem
            {
                Type = NotificationType.Prompt,
                Title = title,
                Content = content,
                Icon = presentation.IconFileName,
                RightButtonText = presentation.Button == CameraExceptionNotificationButton.GotIt
                    ? Strings.CameraException_GotIt
                    : Strings.CameraException_Confirm,
                RightButtonCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
                {
                    // Device Manager is opened before the notification is closed.
                    if (presentation.OpensDeviceManager)
                    {
                        OpenDeviceManager();
                    }

                    // The variable is always assigned by the time a click can run; the check only
                    // satisfies nullability.
                    if (item != null)
                    {
                        NotificationService.Instance.Close(item);
                    }
                }),
                TimeoutSeconds = presentation.TimeoutSeconds
            };

            // The field is cleared only if it still refers to this item. Example: prompt A is
            // replaced by B; if A's OnClosed runs after B was stored, the field keeps B.
            item.OnClosed = () =>
            {
                if (ReferenceEquals(_cameraExceptionNotification, item))
                {
                    _cameraExceptionNotification = null;
                }
            };

            // Stored before Show so that an OnClosed raised during or after showing finds the
            // current item.
            _cameraExceptionNotification = item;
            NotificationService.Instance.Show(item);
        }

        private void CloseCameraExceptionNotification()
        {
            NotificationItem? notification = _cameraExceptionNotification;
            if (notification is null)
            {
                return;
            }

            // Clearing the field before Close makes this item's OnClosed reference check fail
            // harmlessly, so the item is not closed twice.
            _cameraExceptionNotification = null;
            NotificationService.Instance.Close(notification);
        }

        /// <summary>
        /// devmgmt.msc is the Windows Device Manager snap-in; UseShellExecute is required to launch
        /// a .msc file through its file association. A start failure is logged rather than thrown.
        /// </summary>
        private static void OpenDeviceManager()
        {
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "devmgmt.msc",
                    UseShellExecute = true
                });
            }
            catch (Exception exception)
            {
                Log.Warn(
                    "Open Device Manager failed: " +
                    AppLog.MaskMessage(exception.Message));
            }
        }

        /// <summary>
        /// Maps host exception codes to localized title and content pairs. Codes 4, 7 and 8 insert
        /// the device name into the content with string.Format; any other code, negative ones
        /// included, falls back to the generic pair also used for 0.
        /// </summary>
        private static (string title, string content) GetExceptionText(int exceptionId, string deviceName)
        {
            // 错误码对应描述
            return exceptionId switch
            {
                0 => (GetString("CameraException_Title"), GetString("CameraException_Content")),
                1 => (GetString("CameraException_Title"), GetString("CameraException_PreemptFailed")),
                2 => (GetString("CameraException_LocalCameraInitErrorTitle"), GetString("CameraException_LocalCameraInitError")),
                3 => (GetString("CameraException_LocalCameraDisabledTitle"), GetString("CameraException_LocalCameraDisabled")),
                4 => (GetString("CameraException_Title"), string.Format(GetString("CameraException_PermissionPrompt"), deviceName)),
                5 => (GetString("CameraException_Title"), GetString("CameraException_Content")),
                6 => (GetString("CameraException_Title"), GetString("CameraException_CheckBleAndWifi")),
                7 or 8 => (GetString("CameraException_Title"), string.Format(GetString("CameraException_PermissionDenied"), deviceName)),
                9 => (GetString("CameraException_Title"), GetString("CameraException_CheckBleAndWifi")),
                10 => (GetString("CameraException_Title"), GetString("CameraException_RemoteWifiApUsed")),
                11 => (GetString("CameraException_Title"), GetString("CameraException_Content")),
                12 => (GetString("CameraException_Title"), GetString("CameraException_CheckBleAndWifi")),
                13 => (GetString("CameraException_Title"), GetString("CameraException_Content")),
                14 => (GetString("CameraException_DisconnectedTitle"), GetString("CameraException_CheckBleAndWifi")),
                15 => (GetString("CameraException_Title"), GetString("CameraException_WithoutWhiteName")),
                16 => (GetString("CameraException_Title"), GetString("CameraException_MiJiaDeviceOffline")),
                17 => (GetString("CameraException_Title"), GetString("CameraException_MiJiaDeviceSleep")),
                18 => (GetString("CameraException_Title"), GetString("CameraException_MiJiaServerNotAvailable")),
                19 => (GetString("CameraException_Title"), GetString("CameraException_MiJiaDeviceUpdate")),
                20 => (GetString("CameraException_MiJiaDeviceCallingTitle"), GetString("CameraException_MiJiaDeviceCalling")),
                21 => (GetString("CameraException_RemoteCameraCloseTitle"), GetString("CameraException_RemoteCameraClose")),
                _ => (GetString("CameraException_Title"), GetString("CameraException_Content"))
            };
        }

        private void HandleOpenClose(string payload)
        {
            OpenClosePayload? data = JsonSerializer.Deserialize<OpenClosePayload>(payload, PayloadJsonOptions);
            // A missing id becomes an empty string, which matches no device and takes the warning
            // path.
            string deviceId = data?.DeviceId ?? string.Empty;
            bool open = data?.Open ?? false;

            Log.Info($"Camera openClose: deviceId={AppLog.MaskMessage(deviceId)}, open={open}");

            // Only a device of type Phone gets its PhoneCamera sub-state set, Opened on open and
            // Normal on close.
            DeviceModel? device = DeviceService.Instance.Devices.FirstOrDefault(item => item.Id == deviceId);
            if (device?.DeviceType == DeviceType.Phone)
            {
                DeviceService.Instance.UpdateDeviceSynergyState(
                    deviceId,
                    DeviceSynergyState.PhoneCamera,
                    open ? DeviceSubWorkState.Opened : DeviceSubWorkState.Normal);
            }
            else
            {
                Log.Warn(
                    "Camera openClose ignored: phone not found, " +
                    $"deviceId={AppLog.MaskDeviceId(deviceId)}");
            }

            // Raised whether or not the phone was found.
            CameraOpenCloseChanged?.Invoke(deviceId, open);
        }

        private void HandleAddLocalCamera(string payload)
        {
            AddLocalCameraPayload? data = JsonSerializer.Deserialize<AddLocalCameraPayload>(payload, PayloadJsonOptions);
            string deviceName = data?.DeviceName ?? string.Empty;

            Log.Info($"Camera addLocalCamera: {AppLog.MaskMessage(deviceName)}");

            DeviceCameraModel cameraBall = EnsureCameraBall();
            // A blank name keeps the ball's current name, which starts as the default set in
            // EnsureCameraBall.
            if (!string.IsNullOrWhiteSpace(deviceName))
            {
                cameraBall.Name = deviceName;
            }

            cameraBall.IsShowCameraBall = true;
            // Unlike showCombinedPrompt, this path puts the ball back into the device list and
            // makes it visible.
            DeviceService.Instance.UpsertDevice(cameraBall);
        }

        private void HandleAddDistributedCamera(string payload)
        {
            AddDistributedCameraPayload? data = JsonSerializer.Deserialize<AddDistributedCameraPayload>(payload, PayloadJsonOptions);
            // A missing payload or camera list means nothing to add.
            if (data?.Cameras == null) return;

            Log.Info($"Camera addDistributedCamera: {data.Cameras.Count} cameras");

            foreach (CameraInfo camera in data.Cameras)
            {
                // Entries without an id are skipped, which also guarantees a non-null id for the
                // upsert.
                if (string.IsNullOrEmpty(camera.CameraId)) continue;

                // A facing given in the payload wins; otherwise it is derived from the camera id
                // by the protocol helper.
                string resolvedFacing = string.IsNullOrWhiteSpace(camera.Facing)
                    ? CameraCooperationProtocol.ResolveFacing(camera.CameraId)
                    : camera.Facing!;
                UpsertDistributedCamera(
                    camera.CameraId,
                    camera.DeviceName ?? string.Empty,
                    camera.CameraType,
                    resolvedFacing);
            }
        }

        /// <summary>
        /// An existing entry with the same id is updated in place, so the same model object stays
        /// in the list; only an unknown id creates a new non-ball model.
        /// </summary>
        private static void UpsertDistributedCamera(
            string cameraId,
            string deviceName,
            int cameraType,
            string facing)
        {
            DeviceCameraModel? existing = DeviceService.Instance.Devices
                .OfType<DeviceCameraModel>()
                .FirstOrDefault(camera => camera.Id == cameraId);
            if (existing is not null)
            {
                existing.UpdateCameraMetadata(deviceName, cameraType, facing);
                // Forces the entry out of ball mode, which also keeps it eligible for
                // ClearOtherCameraSelections, since that skips entries with the flag set.
                existing.IsShowCameraBall = false;
                return;
            }

            DeviceService.Instance.UpsertDevice(new DeviceCameraModel(
                cameraId,
                deviceName,
                isCameraBall: false,
                cameraType,
                facing));
        }

        private void HandleRemoveDistributedCamera(string payload)
        {
            RemoveDistributedCameraPayload? data = JsonSerializer.Deserialize<RemoveDistributedCameraPayload>(payload, PayloadJsonOptions);
            string deviceId = data?.DeviceId ?? string.Empty;

            Log.Info($"Camera removeDistributedCamera: {AppLog.MaskMessage(deviceId)}");
            // Every id the protocol helper derives from the device id is removed, so one device
            // can drop more than one camera entry.
            foreach (string cameraId in CameraCooperationProtocol.GetCameraIdsForRemoval(deviceId))
            {
                DeviceService.Instance.RemoveDevice(cameraId);
            }
        }

        private void HandleClearDistributedCamera()
        {
            Log.Info("Camera clearDistributedCamera");
            ClearDistributedCameras();
        }

        /// <summary>
        /// 清除除 camera_ball 外的所有摄像头条目
        /// </summary>
        private static void ClearDistributedCameras()
        {
            // Matches by DeviceType.Camera rather than model class and excludes the ball by its
            // fixed id; ToList lets removal proceed without modifying the collection being
            // enumerated.
            var toRemove = DeviceService.Instance.Devices
                .Where(d => d.DeviceType == DeviceType.Camera && d.Id != "camera_ball")
                .ToList();
            foreach (var device in toRemove)
            {
                DeviceService.Instance.RemoveDevice(device.Id);
            }
        }

        private void HandleUpdateCameraBallState(string payload)
        {
            UpdateCameraBallStatePayload? data = JsonSerializer.Deserialize<UpdateCameraBallStatePayload>(payload, PayloadJsonOptions);
            string deviceId = data?.DeviceId ?? string.Empty;
            string facing = data?.Facing ?? string.Empty;
            bool isCombined = data?.IsCombined ?? false;

            Log.Info(
                $"Camera updateCameraBallState: deviceId={AppLog.MaskMessage(deviceId)}, " +
                $"facing={facing}, isCombined={isCombined}");

            // The lookup finds the entry only if this composed id equals the id the camera was
            // added with.
            string cameraId = CameraCooperationProtocol.ComposeCameraId(deviceId, facing);
            DeviceCameraModel? camera = DeviceService.Instance.Devices
                .OfType<DeviceCameraModel>()
                .FirstOrDefault(item => item.Id == cameraId);
            if (camera is not null)
            {
                DeviceSubWorkState currentState = camera.CurDeviceSynergyStage
                    .GetSubWorkState(DeviceSynergyState.CameraSynthesis);

                // The host update is applied only when the transition helper accepts it for the
                // current state; otherwise the handler returns without touching the camera or the
                // ball.
                if (!CameraSelectionStateTransition.CanApplyHostUpdate(currentState, isCombined))
                {
                    Log.Info(
                        "Camera positive state update ignored: " +
                        $"camera is not pending, cameraId={AppLog.MaskDeviceId(cameraId)}, " +
                        $"state={currentState}");
                    return;
                }

                // Other distributed cameras whose selection is still active are reset before this
                // one is marked, so the selection moves rather than being added alongside.
                if (isCombined)
                {
                    ClearOtherCameraSelections(camera);
                }

                if (isCombined)
                {
                    // 被选中 → 显示预览
                    camera.ConnectState = DeviceConnectState.Connected;
                    // The status text is a fixed literal rather than a resource string.
                    camera.StatusText = "已连接";
                    camera.CurDeviceSynergyStage.SetSubWorkState(
                        DeviceSynergyState.CameraSynthesis,
                        DeviceSubWorkState.Opened);

                    // The ball mirrors the selection only if it already exists; this handler does
                    // not create it.
                    if (_cameraBall is not null)
                    {
                        _cameraBall.IsCombined = true;
                        _cameraBall.CurDeviceSynergyStage.SetSubWorkState(
                            DeviceSynergyState.CameraSynthesis,
                            DeviceSubWorkState.Opened);
                    }
                }
                else
                {
                    // Deselection goes through the shared coordinator with both the camera and the
                    // ball, which may be null.
                    CameraSelectionStateCoordinator.ApplyDisconnected(
                        camera,
                        _cameraBall);
                }
            }
            else
            {
                Log.Warn(
                    "Camera state update ignored: camera not found, " +
                    $"cameraId={AppLog.MaskDeviceId(cameraId)}");
            }
        }

        /// <summary>
        /// Resets every other active selection to Disconnected, empty status and Normal; ball-mode
        /// entries and the selected camera itself are skipped.
        /// </summary>
        private static void ClearOtherCameraSelections(DeviceCameraModel selectedCamera)
        {
            foreach (DeviceCameraModel camera in DeviceService.Instance.Devices
                         .OfType<DeviceCameraModel>()
                         .Where(item =>
                             !item.IsShowCameraBall &&
                             item.Id != selectedCamera.Id &&
                             CameraSelectionStateTransition.IsSelectionActive(
                                 item.CurDeviceSynergyStage.GetSubWorkState(
                                     DeviceSynergyState.CameraSynthesis))))
            {
                Log.Info(
                    "Camera stale selection cleared: " +
                    $"cameraId={AppLog.MaskDeviceId(camera.Id)}, " +
                    $"selectedCameraId={AppLog.MaskDeviceId(selectedCamera.Id)}");
                camera.ConnectState = DeviceConnectState.Disconnected;
                camera.StatusText = string.Empty;
                camera.CurDeviceSynergyStage.SetSubWorkState(
                    DeviceSynergyState.CameraSynthesis,
                    DeviceSubWorkState.Normal);
            }
        }

        private void HandleResetSelectItem(string payload)
        {
            ResetSelectItemPayload? data = JsonSerializer.Deserialize<ResetSelectItemPayload>(payload, PayloadJsonOptions);
            // An empty or unknown id yields a null camera, and the coordinator is still called
            // with the ball.
            string cameraId = data?.CameraId ?? string.Empty;

            Log.Info($"Camera resetSelectItem: {AppLog.MaskMessage(cameraId)}");

            DeviceCameraModel? camera = DeviceService.Instance.Devices
                .OfType<DeviceCameraModel>()
                .FirstOrDefault(item => item.Id == cameraId);
            CameraSelectionStateCoordinator.ApplyDisconnected(camera, _cameraBall);
        }

        #endregion

        /// <summary>
        /// Creates the ball once with id "camera_ball", type 0 and no facing; that id must stay
        /// equal to the literal that ReplaceDistributedCameras and ClearDistributedCameras exclude.
        /// </summary>
        private DeviceCameraModel EnsureCameraBall()
        {
            return _cameraBall ??= new DeviceCameraModel(
                "camera_ball",
                "摄像头",
                isCameraBall: true,
                0,
                null);
        }

        #region Payload 数据结构

        /// <summary>
        /// Payload classes bind through the case-insensitive options; absent properties keep their
        /// defaults, false, 0 or null.
        /// </summary>
        private class ShowCameraBallPayload
        {
            public bool Open { get; set; }
        }

        private class ShowCombinedPromptPayload
        {
            public string? AppName { get; set; }
        }

        private class ExceptionPayload
        {
            public int ExceptionId { get; set; }
            public string? DeviceName { get; set; }
        }

        private class OpenClosePayload
        {
            public string? DeviceId { get; set; }
            public bool Open { get; set; }
        }

        private class AddLocalCameraPayload
        {
            public string? DeviceName { get; set; }
        }

        /// <summary>
        /// CameraType defaults to 0 when the host omits it, and it is passed on unchanged.
        /// </summary>
        private class CameraInfo
        {
            public string? CameraId { get; set; }
            public string? DeviceName { get; set; }
            public int CameraType { get; set; }
            public string? Facing { get; set; }
        }

        private class AddDistributedCameraPayload
        {
            public List<CameraInfo>? Cameras { get; set; }
        }

        private class RemoveDistributedCameraPayload
        {
            public string? DeviceId { get; set; }
        }

        private class UpdateCameraBallStatePayload
        {
            public string? DeviceId { get; set; }
            public string? Facing { get; set; }
            public bool IsCombined { get; set; }
        }

        private class ResetSelectItemPayload
        {
            public string? CameraId { get; set; }
        }

        #endregion

        /// <summary>
        /// Looks the key up for the current Strings culture and falls back to the key itself, so a
        /// missing resource shows its key name instead of null.
        /// </summary>
        private static string GetString(string key) =>
            Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;
    }
}
