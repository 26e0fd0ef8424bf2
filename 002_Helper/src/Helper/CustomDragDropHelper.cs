/*
 * Turns a clip item in a list into a drag source whose drop pastes the clip instead of handing
 * data to the target. Mouse events on the source start a drag once the pointer passes the system
 * drag distance. StartDrag then finds the RadioButton and its ClipDataModel, builds a DataObject
 * of placeholder formats, shows a DragWindow that follows the cursor and runs DoDragDrop. On
 * left-button release the query handler cancels the drag and records whether a paste is wanted;
 * App.TryPasteClipboardAsync is called only after cleanup. _canDrag blocks a second drag while one
 * runs, and a finally block tears down the window, handlers and topmost changes.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TalneLin.Models;
using TalneLin.Views;

namespace TalneLin.Helper
{
    /// <summary>
    /// Per-drag state lives in fields, so one instance serves one source element and one drag at a
    /// time.
    /// </summary>
    class CustomDragDropHelper : DependencyObject
    {
        #region Fields

        /// <summary>
        /// Element whose mouse events start drags; it is also the source passed to DoDragDrop, and
        /// it is set to null by Detach.
        /// </summary>
        private UIElement _dragSource;
        private bool _isDragging = false;
        /// <summary>
        /// _dragCanceled and _dropRequested are set by the query handler during a drag; StartDrag
        /// resets both before each drag and pastes only when a drop was requested and the drag was
        /// not canceled.
        /// </summary>
        private bool _dragCanceled = false;
        private bool _dropRequested = false;
        /// <summary>
        /// Last effect the drop target reported through GiveFeedback; it stays None until a target
        /// answers.
        /// </summary>
        private DragDropEffects _dropEffects = DragDropEffects.None;

        DragDropEffects _effects;
        DragDropEffects _resultEffects;
        IDataObject _data;
        /// <summary>
        /// _startPoint and _isStartDrag form a small state machine that each mouse press resets; a
        /// start point of (0,0) means "not yet recorded".
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// Handle of the window that held the source at construction; a zero handle makes
        /// IsDropInsideClipboardWindow return false.
        /// </summary>
        private IntPtr _mainHandle;
        private bool _isStartDrag = false;
        private Window _dragdropWindow;
        private Window _ownerWindow;
        /// <summary>
        /// Owner window's Topmost value before the drag, kept so it can be restored; null when
        /// there is nothing to restore.
        /// </summary>
        private bool? _ownerWindowOriginalTopmost;
        /// <summary>
        /// sb_Completed keeps a null value null and resets any other value to false.
        /// </summary>
        private bool? _isVirtualDrop = null;

        protected bool _mouseLeftScope;

        private System.Windows.Media.Color colorBackTransparent;
        /// <summary>
        /// Copy and Move by default, so a drag without modifier keys resolves to Move in
        /// GetDragDropEffects.
        /// </summary>
        protected DragDropEffects _allowedEffects = DragDropEffects.Copy | DragDropEffects.Move;
        /// <summary>
        /// Re-entry guard that is false from the start of StartDrag until its cleanup ends.
        /// </summary>
        private bool _canDrag = true;
        #endregion

        #region Constructors
        /// <summary>
        /// The window handle is looked up only once here; if the element has no presentation source
        /// yet, _mainHandle stays zero for the life of this helper.
        /// </summary>
        public CustomDragDropHelper(UIElement source)
        {
            _dragSource = source;
            WireEvents(source);
            colorBackTransparent = new Color();
            colorBackTransparent.A = 1;

            //find main handle
            HwndSource hwndSource = PresentationSource.FromVisual(source) as HwndSource;
            if (hwndSource != null)
            {
                _mainHandle = hwndSource.Handle;
            }

        }

        #endregion

        #region Initialization code
        /// <summary>
        /// Preview events tunnel, so the helper sees the mouse input before the element's own
        /// handlers do.
        /// </summary>
        private void WireEvents(UIElement uie)
        {
            if (uie != null)
            {
                uie.PreviewMouseMove += new MouseEventHandler(DragSource_PreviewMouseMove);
                uie.PreviewMouseDown += new MouseButtonEventHandler(Uie_PreviewMouseButtonDown);
            }
        }


        /// <summary>
        /// Any button press resets the sequence, so the drag distance is measured from a point
        /// taken after the press.
        /// </summary>
        private void Uie_PreviewMouseButtonDown(object sender, MouseButtonEventArgs e)
        {
            //点击但未移动
            _isStartDrag = false;
            _startPoint = new Point(0, 0);
        }

        /// <summary>
        /// A drag needs three moves with the left button held: the first only arms, the second
        /// records the start point, and later moves compare the distance. Example: with a start of
        /// (100, 50) and a minimum horizontal distance of 4, a move to (105, 50) gives 5 &gt; 4 and
        /// starts the drag, while a move to (104, 50) does not.
        /// </summary>
        private void DragSource_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!_isStartDrag)
                {
                    _isStartDrag = true;
                    return;
                }

                // (0,0) stands for "unset", so a pointer sitting exactly at (0,0) is recorded
                // again on the next move.
                if (_isStartDrag && _startPoint.X == 0 && _startPoint.Y == 0)
                {
                    _startPoint = e.GetPosition(null);
                    return;
                }

                if (IsDragging == false)
                {
                    Point position = e.GetPosition(null);

                    // One axis over its system minimum is enough; a distance equal to the minimum
                    // does not start a drag.
                    if (Math.Abs(position.X - _startPoint.X) >
                            SystemParameters.MinimumHorizontalDragDistance ||
                        Math.Abs(position.Y - _startPoint.Y) >
                            SystemParameters.MinimumVerticalDragDistance)
                    {
                        StartDrag(e);
                    }
                }
            }
        }
        #endregion

        #region Public properties
        public bool? IsVirtualDrop
        {
            get { return _isVirtualDrop; }
            set { _isVirtualDrop = value; }
        }

        /// <summary>
        /// The setter also drives the RadioButton's checked state and raises the owner window to
        /// Topmost for the length of the drag.
        /// </summary>
        protected bool IsDragging
        {
            get { return _isDragging; }
            set
            {
                _isDragging = value;
                //设置选项卡是否选中
                if (_dragSource is RadioButton rb)
                {
                    rb.IsChecked = _isDragging;
                    try
                    {
                        // The original Topmost is saved each time true is set; it is restored only
                        // when a saved value exists, and both fields are then cleared, so a second
                        // false does nothing.
                        if (_isDragging)
                        {
                            _ownerWindow = Window.GetWindow(rb);
                            if (_ownerWindow != null)
                            {
                                _ownerWindowOriginalTopmost = _ownerWindow.Topmost;
                                _ownerWindow.Topmost = true;
                            }
                        }
                        else if (_ownerWindow != null && _ownerWindowOriginalTopmost.HasValue)
                        {
                            _ownerWindow.Topmost = _ownerWindowOriginalTopmost.Value;
                            _ownerWindow = null;
                            _ownerWindowOriginalTopmost = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and not rethrown, so the drag and its cleanup carry
                        // on.
                        LogHelper.Debug(
                            nameof(CustomDragDropHelper),
                            $"Set owner window topmost failed, exType:{ex.GetType().Name}, exMsg:{LogHelper.MaskMessage(ex.Message)}");
                    }

                }
            }
        }

        public DragDropEffects AllowedEffects
        {
            get { return _allowedEffects; }
            set { _allowedEffects = value; }
        }

        /// <summary>
        /// Each Allows property tests a single bit of AllowedEffects.
        /// </summary>
        protected bool AllowsLink
        {
            get { return (AllowedEffects & DragDropEffects.Link) > 0; }
        }

        protected bool AllowsMove
        {
            get { return (AllowedEffects & DragDropEffects.Move) > 0; }
        }

        protected bool AllowsCopy
        {
            get { return (AllowedEffects & DragDropEffects.Copy) > 0; }
        }

        #endregion

        #region Drag methods
        /// <summary>
        /// Runs on the UI thread from a mouse move and blocks inside DoDragDrop until the drag
        /// ends; the paste starts only after that.
        /// </summary>
        private void StartDrag(System.Windows.Input.MouseEventArgs args)
        {
            // One trace id ties together every log line of this drag and of the paste it may
            // start.
            string pasteTraceId = App.CreatePasteTraceId();
            LogHelper.Debug(
                nameof(CustomDragDropHelper),
                $"StartDrag, pasteTraceId:{pasteTraceId}, canDrag:{_canDrag}");
            // While a drag is already running, this call only closes any leftover window and
            // returns.
            if (!_canDrag)
            {
                sb_Completed(null, null);
                return;
            }

            // Every early return below first sets _canDrag back to true; once inside the try, the
            // finally block does so.
            _canDrag = false;

            //close old
            sb_Completed(null, null);
            // Clears the previous drag's data, so a start that fails leaves none behind.
            _data = null;

            // The event source may be a child inside the item's template, so the nearest
            // RadioButton ancestor is used.
            FrameworkElement element = args.Source as FrameworkElement;
            if (element is not RadioButton)
            {
                element = FindParent<RadioButton>(element);
            }
            if (element == null)
            {
                _canDrag = true;
                return;
            }
            // Items whose DataContext is not a ClipDataModel cannot be dragged.
            if (element.DataContext is not ClipDataModel dataModel)
            {
                LogHelper.Warn(
                    nameof(CustomDragDropHelper),
                    $"Drag start aborted, pasteTraceId:{pasteTraceId}, reason:dataModel-null");
                _canDrag = true;
                return;
            }

            _data = CreateDragData(dataModel);
            if (_data == null)
            {
                LogHelper.Warn(
                    nameof(CustomDragDropHelper),
                    $"Drag start aborted, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                    $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}, reason:drag-data-null");
                _canDrag = true;
                return;
            }

            // The handlers are kept in locals so the same instances can be removed in finally.
            QueryContinueDragEventHandler queryHandler = new(onQueryContinueDrag);
            GiveFeedbackEventHandler feedbackHandler = new(onGiveFeedback);

            // _effects holds the modifier-based effect, while DoDragDrop below is called with Copy
            // only.
            _effects = GetDragDropEffects();
            _dragCanceled = false;
            _dropRequested = false;
            _dropEffects = DragDropEffects.None;
            // The preview query handler runs inside DoDragDrop's loop and decides when the drag
            // ends.
            DragDrop.AddPreviewQueryContinueDragHandler(_dragSource, queryHandler);
            DragDrop.AddGiveFeedbackHandler(_dragSource, feedbackHandler);

            bool shouldPaste = false;
            try
            {
                // Set before the window is created, so the item is checked and its window is
                // topmost while the drag window shows.
                IsDragging = true;

                // On false, the return still passes through finally, which closes the window that
                // was created.
                bool isReady = CreateDragDropWindow(element);
                LogHelper.Debug(
                    nameof(CustomDragDropHelper),
                    $"StartDrag isReady:{isReady}");
                if (!isReady)
                {
                    return;
                }
                // The window was created at opacity 0; it is shown, laid out and moved under the
                // cursor before it becomes visible, so it first appears at the cursor.
                _dragdropWindow.Show();
                _dragdropWindow.UpdateLayout();
                UpdateWindowLocation();

                _dragdropWindow.Opacity = 1;

                try
                {
                    // Only Copy is offered. The target's reaction is captured by the feedback and
                    // query handlers, because the query handler cancels the drag when the button
                    // is released.
                    _resultEffects = DragDrop.DoDragDrop(_dragSource, _data, DragDropEffects.Copy);
                    // Example: a release over a target that reported Copy, outside the source's
                    // window and without Escape, gives requested true and canceled false, so the
                    // paste runs.
                    shouldPaste = _dropRequested && !_dragCanceled;
                    LogHelper.Debug(
                        nameof(CustomDragDropHelper),
                        $"Drag finished, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                        $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}, dropRequested:{_dropRequested}, " +
                        $"dragCanceled:{_dragCanceled}, dropEffects:{_dropEffects}, shouldPaste:{shouldPaste}");
                }
                catch (Exception ex)
                {
                    // An exception from DoDragDrop counts as no drop, so nothing is pasted.
                    _resultEffects = DragDropEffects.None;
                    shouldPaste = false;
                    LogHelper.Error(
                        nameof(CustomDragDropHelper),
                        $"DoDragDrop failed, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                        $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}, dataType:{dataModel.DataType}, " +
                        $"exType:{ex.GetType().Name}, exMsg:{LogHelper.MaskMessage(ex.Message)}");
                }
            }
            finally
            {
                //close always normally
                DestroyDragDropWindow();
                // Cleanup order: the window is closed, the handlers are removed, then setting
                // IsDragging to false unchecks the item and restores the owner's Topmost; _canDrag
                // is freed last.
                DragDrop.RemovePreviewQueryContinueDragHandler(_dragSource, queryHandler);
                DragDrop.RemoveGiveFeedbackHandler(_dragSource, feedbackHandler);

                IsDragging = false;
                DragFinished();
                _canDrag = true;
            }

            // The paste starts only after cleanup, when the drag window is gone and the source is
            // unlocked.
            if (shouldPaste)
            {
                LogHelper.Info(
                    nameof(CustomDragDropHelper),
                    $"Drag paste interface requested, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                    $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}, " +
                    $"isLocal:{dataModel.CopySource == CopySource.LOCAL_DATA}");
                // The task is not awaited; its outcome is only logged by a continuation on a
                // thread-pool thread.
                _ = App.TryPasteClipboardAsync(
                        dataModel.SeqId,
                        dataModel.DeviceId,
                        dataModel.CopySource == CopySource.LOCAL_DATA,
                        nameof(CustomDragDropHelper),
                        pasteTraceId)
                    .ContinueWith(t =>
                {
                    // Result is read only after the canceled and faulted cases are excluded, so
                    // reading it does not throw here.
                    if (t.IsCanceled)
                    {
                        LogHelper.Warn(
                            nameof(CustomDragDropHelper),
                            $"Drag paste canceled, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                            $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                    }
                    else if (t.IsFaulted)
                    {
                        LogHelper.Warn(
                            nameof(CustomDragDropHelper),
                            $"Drag paste failed, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                            $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}, " +
                            $"exType:{t.Exception?.GetBaseException().GetType().Name}, " +
                            $"exMsg:{LogHelper.MaskMessage(t.Exception?.GetBaseException().Message)}");
                    }
                    else if (!t.Result)
                    {
                        LogHelper.Warn(
                            nameof(CustomDragDropHelper),
                            $"Drag paste returned false, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                            $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                    }
                    else
                    {
                        LogHelper.Info(
                            nameof(CustomDragDropHelper),
                            $"Drag paste succeeded, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                            $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}");
                    }
                }, TaskScheduler.Default);
                return;
            }

            LogHelper.Debug(
                nameof(CustomDragDropHelper),
                $"Drag paste interface skipped, pasteTraceId:{pasteTraceId}, seqId:{dataModel.SeqId}, " +
                $"deviceId:{LogHelper.MaskDeviceId(dataModel.DeviceId)}, dropRequested:{_dropRequested}, " +
                $"dragCanceled:{_dragCanceled}, dropEffects:{_dropEffects}");
        }

        /// <summary>
        /// Priority: Shift+Ctrl gives Link, Ctrl alone gives Copy, and otherwise Move, each only if
        /// allowed. With the default Copy|Move, Shift+Ctrl falls through to the Ctrl branch and
        /// yields Copy; with nothing allowed the result is None.
        /// </summary>
        private DragDropEffects GetDragDropEffects()
        {
            DragDropEffects effects = DragDropEffects.None;

            //判断是否按下左边shift或control
            bool shiftKeyDown = Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
            bool ctrlKeyDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);

            if (shiftKeyDown && ctrlKeyDown && AllowsLink)
            {
                effects |= DragDropEffects.Link;
            }
            else if (ctrlKeyDown && AllowsCopy)
            {
                effects |= DragDropEffects.Copy;
            }
            else if (AllowsMove)
            {
                effects |= DragDropEffects.Move;
            }
            return effects;
        }

        /// <summary>
        /// Called repeatedly as the pointer moves; it keeps the latest effect the target reported,
        /// which the release check reads.
        /// </summary>
        private void onGiveFeedback(object sender, GiveFeedbackEventArgs args)
        {
            _dropEffects = args.Effects;
            args.UseDefaultCursors = false;
            args.Handled = true;
        }

        /// <summary>
        /// The checks run in order, so Escape wins over a release, and a release always ends the
        /// drag with Cancel.
        /// </summary>
        private void onQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            if (e.EscapePressed)
            {
                _dragCanceled = true;
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
            else if ((e.KeyStates & System.Windows.DragDropKeyStates.LeftMouseButton) == 0)
            {
                // Only the Copy bit matters, since Copy is the only effect offered to DoDragDrop.
                bool targetAcceptsCopy = (_dropEffects & DragDropEffects.Copy) != 0;
                bool insideClipboardWindow = IsDropInsideClipboardWindow();
                // A release back over the source's own window does not count as a drop.
                _dropRequested = targetAcceptsCopy && !insideClipboardWindow;
                LogHelper.Debug(
                    nameof(CustomDragDropHelper),
                    $"Drag release detected, dropEffects:{_dropEffects}, " +
                    $"targetAcceptsCopy:{targetAcceptsCopy}, " +
                    $"insideClipboardWindow:{insideClipboardWindow}, " +
                    $"dropRequested:{_dropRequested}");
                // Canceling instead of dropping means the target never receives the placeholder
                // data; the real content is pasted afterwards through the app.
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
            else if (e.Action == DragAction.Cancel)
            {
                // A cancel set elsewhere in the event chain also marks the drag as canceled and so
                // blocks the paste.
                _dragCanceled = true;
            }
            // Runs on every query, so the drag window keeps following the cursor.
            UpdateWindowLocation();
        }

        /// <summary>
        /// Builds placeholder data: formats that let targets decide whether to accept the drag,
        /// with empty or dummy content, since the real content is pasted later.
        /// </summary>
        private static IDataObject CreateDragData(ClipDataModel dataModel)
        {
            DataObject data = new DataObject();
            // A custom format named after the data type is always added, so types outside the
            // switch still carry it.
            data.SetData(dataModel.DataType.ToString(), string.Empty);

            switch (dataModel.DataType)
            {
                case DataTypes.TextType:
                case DataTypes.MixedType:
                    data.SetData(DataFormats.UnicodeText, string.Empty);
                    break;
                // Images offer both a bitmap and a file, so a target that accepts either format
                // responds.
                case DataTypes.ImageType:
                    data.SetData(DataFormats.Bitmap, CreateTransparentBitmapProbe());
                    SetFileDropProbe(data, ".png");
                    break;
                case DataTypes.FileType:
                    SetFileDropProbe(data, ".tmp");
                    break;
                case DataTypes.VideoType:
                    SetFileDropProbe(data, ".mp4");
                    break;
            }

            return data;
        }

        /// <summary>
        /// Makes a 1×1 Bgra32 image at 96 dpi; four zero bytes give one fully transparent pixel,
        /// and the stride is 4 bytes for that pixel. Freeze makes the image read-only and usable
        /// from other threads.
        /// </summary>
        private static BitmapSource CreateTransparentBitmapProbe()
        {
            // Target apps only inspect format availability during dragenter/dragover.
            BitmapSource image = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
            image.Freeze();
            return image;
        }

        /// <summary>
        /// The listed path is a new GUID-named path in the temp folder with the given extension;
        /// nothing here creates the file, only its name is offered.
        /// </summary>
        private static void SetFileDropProbe(DataObject data, string extension)
        {
            StringCollection files = new StringCollection
            {
                Path.Combine(Path.GetTempPath(), $"TalneLinDragProbe-{Guid.NewGuid():N}{extension}")
            };
            data.SetFileDropList(files);
        }

        private bool IsDropInsideClipboardWindow()
        {
            // Returns false when the handle is zero or either Win32 call fails. The right and
            // bottom edges are exclusive: with Left 100 and Right 500, x 499 is inside and x 500
            // is outside.
            return _mainHandle != IntPtr.Zero &&
                   WindowExtends.GetCursorPos(out WindowExtends.POINT cursorPoint) &&
                   WindowExtends.TryGetWindowRect(_mainHandle, out WindowExtends.RECT windowRect) &&
                   cursorPoint.X >= windowRect.Left && cursorPoint.X < windowRect.Right &&
                   cursorPoint.Y >= windowRect.Top && cursorPoint.Y < windowRect.Bottom;
        }

        #region drag window
        /// <summary>
        /// destroy the drag window and asociated resources
        /// </summary>
        protected void DestroyDragDropWindow()
        {
            if (_dragdropWindow != null)
            {
                sb_Completed(null, null);
            }
        }

        /// <summary>
        /// Serves as the general close: it closes the drag window if one is open and leaves the
        /// window alone when none is.
        /// </summary>
        private void sb_Completed(object sender, EventArgs e)
        {
            if (_dragdropWindow != null)
            {
                _dragdropWindow.Close();
                _dragdropWindow = null;
            }
            _isVirtualDrop = _isVirtualDrop == null ? null : false;
        }

        /// <summary>
        /// The window stays at opacity 0 until StartDrag has positioned it. The result reports
        /// whether the drag visual could be prepared; the window is kept in the field either way,
        /// so cleanup closes it.
        /// </summary>
        protected bool CreateDragDropWindow(FrameworkElement dragElement)
        {
            //prepare drag visual window
            DragWindow dragWindow = new DragWindow(dragElement);
            _dragdropWindow = dragWindow;

            _dragdropWindow.Opacity = 0;
            return dragWindow.PrepareDragVisual();
        }

        /// <summary>
        /// update the drag adorner location using an API call
        /// </summary>
        protected void UpdateWindowLocation()
        {
            if (_dragdropWindow != null)
            {
                //get mouse position
                if (!WindowExtends.GetCursorPos(out WindowExtends.POINT mousePos))
                {
                    return;
                }

                // The handle is zero until the window has been shown, and in that case nothing
                // moves.
                IntPtr dragWindowHandle = new WindowInteropHelper(_dragdropWindow).Handle;

                if (dragWindowHandle == IntPtr.Zero || !WindowExtends.TryGetWindowRect(dragWindowHandle, out WindowExtends.RECT windowRect))
                {
                    return;
                }
                // Centers the window on the cursor in screen pixels: a 200×80 window with the
                // cursor at (1000, 500) goes to (900, 460).
                int w = windowRect.Right - windowRect.Left;
                int h = windowRect.Bottom - windowRect.Top;
                int x = mousePos.X - w / 2;
                int y = mousePos.Y - h / 2;

                WindowExtends.SetWindowPositionWithoutActivation(dragWindowHandle, x, y);
                _dragdropWindow.Topmost = true;
            }
        }
        #endregion


        /// <summary>
        /// protected method for doing clean-up on the drag source when the drag/drop operation has finished
        /// </summary>
        protected void DragFinished()
        {
            // Releases any mouse capture. In StartDrag this runs after IsDragging is already
            // false, so the window there was closed by the earlier DestroyDragDropWindow call.
            Mouse.Capture(null);
            if (IsDragging)
            {
                DestroyDragDropWindow();
            }
            IsDragging = false;
        }
        #endregion

        #region Detach

        /// <summary>
        /// Removing new delegate instances works because delegates compare equal by target and
        /// method; after this the helper no longer reacts to the element.
        /// </summary>
        internal void Detach()
        {
            if (_dragSource != null)
            {
                _dragSource.PreviewMouseDown -= new MouseButtonEventHandler(Uie_PreviewMouseButtonDown);
                _dragSource.PreviewMouseMove -= new MouseEventHandler(DragSource_PreviewMouseMove);
                _dragSource = null;
            }
        }

        /// <summary>
        /// 根据当前元素一直向上查找父类的
        /// </summary>
        private T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // The walk starts from the parent, so the child itself is never returned, and the
            // result is null once the walk passes the root.
            if (child == null)
            {
                return default(T);
            }

            DependencyObject parentObject = VisualTreeHelper.GetParent(child);
            if (parentObject is T parent)
            {
                return parent;
            }
            else
            {
                return FindParent<T>(parentObject);
            }
        }
        #endregion
    }
}
