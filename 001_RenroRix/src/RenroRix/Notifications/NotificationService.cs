/*
 * Keeps one process-wide stack of toast notifications. At most five are shown in VisibleItems,
 * newest at index 0, and any pushed out of that list wait in a first-in, first-out queue until a
 * visible one closes. Public calls are sent to the WPF dispatcher thread through EnsureUIThread,
 * so the collection, the queue and each item's DispatcherTimer are changed there. Showing,
 * promoting or closing an item moves it between the list and the queue and starts or stops its
 * one-second countdown. The NotificationWindow is created on the first show, bound to
 * VisibleItems, and hidden once the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using RenroRix.Logging;

namespace RenroRix.Notifications
{
    /// <summary>
    /// Global notification (toast) service. Thread-safe.
    /// Notifications are displayed from the bottom-right corner.
    /// </summary>
    public sealed class NotificationService
    {
        /// <summary>
        /// Created on first access to Instance; Lazy's default mode makes that creation
        /// thread-safe, and the private constructor prevents any other instance.
        /// </summary>
        private static readonly Lazy<NotificationService> _instance = new(() => new NotificationService());
        private static readonly AppLogger _log = AppLog.For<NotificationService>();
        public static NotificationService Instance => _instance.Value;

        /// <summary>
        /// Cap on VisibleItems; showing a sixth item moves the bottom one (index 4) into _overflow.
        /// </summary>
        private const int MaxVisible = 5;

        // ── Visible items (UI collection) ─────────────────────────

        public System.Collections.ObjectModel.ObservableCollection<NotificationItem> VisibleItems { get; } = [];

        // Items queued when VisibleItems is full.
        private readonly Queue<NotificationItem> _overflow = new();

        // ── Window ────────────────────────────────────────────────

        private NotificationWindow? _window;
        /// <summary>
        /// Pending hide request, kept so several collection changes in one dispatcher pass queue
        /// only one hide.
        /// </summary>
        private DispatcherOperation? _hideWhenEmptyOperation;

        // ── Constructor ───────────────────────────────────────────

        private NotificationService()
        {
            // Every add, remove or move checks whether the list has just become empty and, if so,
            // schedules the window hide.
            VisibleItems.CollectionChanged += (_, _) => ScheduleHideWhenEmpty();
        }

        // ── Public API ────────────────────────────────────────────

        /// <summary>Shows a notification (Progress / Prompt / Toast / Common).</summary>
        public NotificationItem Show(NotificationItem item)
        {
            // Null is rejected here on the caller's thread; when there is no Application or
            // dispatcher, EnsureUIThread does nothing and the item is returned without being
            // shown.
            ArgumentNullException.ThrowIfNull(item);
            EnsureUIThread(() => ShowInternal(item));
            return item;
        }

        /// <summary>Closes a notification.</summary>
        public void Close(NotificationItem item)
        {
            // Null items are ignored here, unlike Show, which throws on them.
            if (item is null) return;
            EnsureUIThread(() => CloseInternal(item));
        }

        /// <summary>Promotes a visible or queued notification to the top of the notification stack.</summary>
        public void BringToFront(NotificationItem item)
        {
            if (item is null) return;
            EnsureUIThread(() => BringToFrontInternal(item));
        }

        /// <summary>Updates notification properties.</summary>
        public void Update(NotificationItem item, Action<NotificationItem> updater)
        {
            if (item is null || updater is null) return;
            // The updater runs on the UI thread, so its property changes reach the bindings there.
            EnsureUIThread(() => updater(item));
        }

        /// <summary>
        /// Replaces an existing notification with a new one (e.g., Common → Progress).
        /// </summary>
        public void Replace(NotificationItem oldItem, NotificationItem newItem)
        {
            EnsureUIThread(() =>
            {
                // CloseInternal runs before ShowInternal, so the old item's slot or queue place
                // and its OnClosed callback are dealt with before the new item is inserted at
                // index 0.
                StopTimer(oldItem);
                CloseInternal(oldItem);
                ShowInternal(newItem);
            });
        }

        /// <summary>
        /// Replaces an existing notification with a new one in-place (no visual flicker).
        /// Copies all display properties from newItem onto oldItem so bindings update smoothly.
        /// </summary>
        public void ReplaceWithoutFlicker(NotificationItem oldItem, NotificationItem newItem)
        {
            EnsureUIThread(() =>
            {
                // The old item keeps its place in VisibleItems and only its properties change, so
                // the collection raises no change event and the window keeps the same entry.
                StopTimer(oldItem);

                // Copy display properties from newItem to oldItem for smooth transition
                Update(oldItem, i =>
                {
                    i.Type = newItem.Type;
                    i.Title = newItem.Title;
                    i.Content = newItem.Content;
                    i.OpenPageCommand = newItem.OpenPageCommand;
                    i.Icon = newItem.Icon;
                    i.IconSourceOverride = newItem.IconSourceOverride;
                    i.IconBadgeSource = newItem.IconBadgeSource;
                    i.LeftButtonText = newItem.LeftButtonText;
                    i.LeftButtonCommand = newItem.LeftButtonCommand;
                    i.RightButtonText = newItem.RightButtonText;
                    i.RightButtonCommand = newItem.RightButtonCommand;
                    i.EndButtonText = newItem.EndButtonText;
                    i.EndButtonCommand = newItem.EndButtonCommand;
                    i.CloseCommand = newItem.CloseCommand;
                    i.ShowCloseButton = newItem.ShowCloseButton;
                    i.ShowProgress = newItem.ShowProgress;
                    i.ProgressValue = newItem.ProgressValue;
                    i.ProgressMaximum = newItem.ProgressMaximum;
                    i.ProgressText = newItem.ProgressText;
                    i.TimeoutSeconds = newItem.TimeoutSeconds;
                    i.OnTimeout = newItem.OnTimeout;
                    i.AutoCloseOnTimeout = newItem.AutoCloseOnTimeout;
                    i.PauseOnHover = newItem.PauseOnHover;
                    i.OnClosed = newItem.OnClosed;
                    i.ExtraData = newItem.ExtraData;
                });

                // Start a new timer on the updated item
                if (oldItem.TimeoutSeconds is > 0)
                {
                    StartTimer(oldItem);
                }
            });
        }

        /// <summary>
        /// Recalculates the notification window position.
        /// </summary>
        public void Reposition()
        {
            EnsureUIThread(() => _window?.Reposition());
        }

        /// <summary>
        /// Has the notification been shown (and not yet closed)?
        /// </summary>
        public bool IsVisible(NotificationItem? item)
        {
            if (item is null) return false;
            // With no application dispatcher nothing can be shown, so false is returned.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null) return false;
            if (dispatcher.CheckAccess())
                return VisibleItems.Contains(item);
            // From other threads the lookup blocks until the UI thread answers, because
            // VisibleItems is only read there.
            return dispatcher.Invoke(() => VisibleItems.Contains(item), DispatcherPriority.Normal);
        }

        // ── Shortcut methods ──────────────────────────────────────

        /// <summary>Common toast.</summary>
        public NotificationItem ShowToast(
            string title, string content,
            string? icon = null,
            string? leftBtn = null, Action? onLeft = null,
            string? rightBtn = null, Action? onRight = null,
            int? timeout = null)
        {
            // Button actions become commands that do not close the toast, while ShowPrompt's
            // buttons also close it.
            var item = new NotificationItem
            {
                Type = NotificationType.Common,
                Title = title,
                Content = content,
                Icon = icon,
                LeftButtonText = leftBtn,
                LeftButtonCommand = onLeft != null ? new RelayCommand(onLeft) : null,
                RightButtonText = rightBtn,
                RightButtonCommand = onRight != null ? new RelayCommand(onRight) : null,
                TimeoutSeconds = timeout,
            };
            return Show(item);
        }

        /// <summary>Prompt notification, waits user action.</summary>
        public NotificationItem ShowPrompt(
            string title, string content,
            string? iconPath = null,
            string? leftButtonText = null, Action? leftButtonCommand = null,
            string? rightButtonText = null, Action? rightButtonCommand = null,
            int? timeoutSeconds = null,
            bool pauseOnHover = false,
            bool showCloseButton = true)
        {
            var item = new NotificationItem
            {
                Type = NotificationType.Prompt,
                Title = title,
                Content = content,
                Icon = iconPath,
                LeftButtonText = leftButtonText,
                RightButtonText = rightButtonText,
                TimeoutSeconds = timeoutSeconds,
                PauseOnHover = pauseOnHover,
                ShowCloseButton = showCloseButton,
            };
            // A command is created only when the button has text; each click runs the caller's
            // action and then Close, which does nothing if the prompt is already closed.
            if (!string.IsNullOrEmpty(leftButtonText))
                item.LeftButtonCommand = new RelayCommand(() => { leftButtonCommand?.Invoke(); Close(item); });
            if (!string.IsNullOrEmpty(rightButtonText))
                item.RightButtonCommand = new RelayCommand(() => { rightButtonCommand?.Invoke(); Close(item); });
            return Show(item);
        }

        /// <summary>Progress notification.</summary>
        public NotificationItem ShowProgress(string title, string content, double maximum = 100)
        {
            // Progress starts at 0 of maximum and has no timeout, so the toast stays until it is
            // closed or replaced; UpdateProgress moves the bar.
            var item = new NotificationItem
            {
                Type = NotificationType.Progress,
                Title = title,
                Content = content,
                ShowProgress = true,
                ProgressMaximum = maximum,
                ProgressValue = 0,
            };
            return Show(item);
        }

        /// <summary>Updates progress value.</summary>
        public void UpdateProgress(NotificationItem item, double value, string? text = null)
        {
            Update(item, i =>
            {
                i.ProgressValue = value;
                // A null text keeps the previous ProgressText, so callers can change only the
                // value.
                if (text != null) i.ProgressText = text;
            });
        }

        // ── Internal implementation ───────────────────────────────

        private void ShowInternal(NotificationItem item)
        {
            // Overflow check
            if (VisibleItems.Count >= MaxVisible)
            {
                // When five items are already shown, the bottom one loses its slot and its
                // countdown stops while it waits in the queue.
                var overflow = VisibleItems[^1];
                VisibleItems.RemoveAt(VisibleItems.Count - 1);
                StopTimer(overflow);
                _overflow.Enqueue(overflow);
                _log.Debug("Notification overflow: {Title}", overflow.Title);
            }

            // New items go on top at index 0; StartTimer returns early when there is no positive
            // timeout.
            VisibleItems.Insert(0, item);
            StartTimer(item);

            // The window is built on the first show; Reposition then shows it and moves it to the
            // bottom-right.
            EnsureWindow();
            _window?.Reposition();
            _log.Debug("Notification shown: {Title}", item.Title);
        }

        private void BringToFrontInternal(NotificationItem item)
        {
            // A visible item moves to index 0 and its countdown restarts in full.
            var index = VisibleItems.IndexOf(item);
            if (index >= 0)
            {
                StopTimer(item);
                if (index > 0)
                    VisibleItems.Move(index, 0);
                StartTimer(item);
                EnsureWindow();
                _window?.Reposition();
                _log.Debug("Visible notification brought to front: {Title}", item.Title);
                return;
            }

            // An item found in neither the list nor the queue, such as one already closed, is left
            // alone.
            if (!RemoveFromOverflow(item))
            {
                _log.Debug("Notification bring-to-front ignored because item is not queued: {Title}", item.Title);
                return;
            }

            // Promoting a queued item into a full list swaps it with the bottom item, which goes
            // to the back of the queue.
            if (VisibleItems.Count >= MaxVisible)
            {
                var demoted = VisibleItems[^1];
                VisibleItems.RemoveAt(VisibleItems.Count - 1);
                StopTimer(demoted);
                _overflow.Enqueue(demoted);
                _log.Debug("Notification overflowed while promoting another item: {Title}", demoted.Title);
            }

            VisibleItems.Insert(0, item);
            StartTimer(item);
            EnsureWindow();
            _window?.Reposition();
            _log.Debug("Overflow notification brought to front: {Title}", item.Title);
        }

        private void CloseInternal(NotificationItem item)
        {
            // The timer is stopped whether or not the item is found, so its countdown cannot fire
            // after a close.
            StopTimer(item);

            bool wasVisible = VisibleItems.Remove(item);
            if (wasVisible)
            {
                _log.Debug("Notification closed: {Title}", item.Title);
                // The head of the queue, the item that has waited longest, fills the freed slot at
                // the bottom of the list with a fresh countdown.
                if (_overflow.Count > 0)
                {
                    var next = _overflow.Dequeue();
                    VisibleItems.Add(next);
                    StartTimer(next);
                }
            }
            else
            {
                wasVisible = RemoveFromOverflow(item);
                if (wasVisible)
                {
                    _log.Debug("Overflow notification closed: {Title}", item.Title);
                }
            }

            // Only an item this call actually removed is disposed and gets its callback, so
            // closing an item twice runs OnClosed once.
            if (!wasVisible) return;

            // Invoke OnClosed callback
            item.Dispose();
            // Exceptions reported by InvokeClosedCallback are logged through this delegate.
            item.InvokeClosedCallback(ex =>
                _log.Error(ex, "Notification close callback failed: {Title}", item.Title));

            // Reposition the remaining notifications
            if (VisibleItems.Count > 0)
            {
                // When the list has become empty, the CollectionChanged handler hides the window
                // instead.
                _window?.Reposition();
            }
        }

        private void ScheduleHideWhenEmpty()
        {
            // Skipped while items remain or a hide is already pending, so a burst of removals
            // queues one callback.
            if (VisibleItems.Count != 0 || _hideWhenEmptyOperation?.Status == DispatcherOperationStatus.Pending)
            {
                return;
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                return;
            }

            // Deferred to Render priority and checked again when it runs, because a show in the
            // same pass may refill the list; the field is cleared first so later changes can
            // schedule again.
            _hideWhenEmptyOperation = dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                _hideWhenEmptyOperation = null;
                if (VisibleItems.Count == 0)
                {
                    HideWindow();
                }
            }));
        }

        private bool RemoveFromOverflow(NotificationItem item)
        {
            if (_overflow.Count == 0)
            {
                return false;
            }

            // A Queue cannot remove from the middle, so each entry is dequeued once and
            // re-enqueued except the first reference match; removing B from [A, B, C] gives [A, C]
            // with the order kept.
            var removed = false;
            var count = _overflow.Count;
            for (var i = 0; i < count; i++)
            {
                var queued = _overflow.Dequeue();
                if (!removed && ReferenceEquals(queued, item))
                {
                    removed = true;
                    continue;
                }

                _overflow.Enqueue(queued);
            }

            return removed;
        }

        private void StartTimer(NotificationItem item)
        {
            // Stopping first means a restart never leaves two timers counting down the same item.
            StopTimer(item);
            if (item.TimeoutSeconds is null or <= 0) return;

            // TimeoutSeconds 5 gives five one-second ticks, so OnTimeout fires about 5 s after the
            // start, or later if hovering paused it.
            item.RemainingTimeoutSeconds = item.TimeoutSeconds.Value;
            var timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            timer.Tick += (_, _) =>
            {
                // While the item is hovered with PauseOnHover set, ticks leave the count
                // unchanged, so the countdown resumes where it stopped.
                if (item.PauseOnHover && item.IsHovering) return;

                item.RemainingTimeoutSeconds--;
                if (item.RemainingTimeoutSeconds <= 0)
                {
                    // OnTimeout runs even when AutoCloseOnTimeout is false; the item then stays
                    // shown with its timer stopped.
                    timer.Stop();
                    item.OnTimeout?.Invoke();
                    if (item.AutoCloseOnTimeout)
                        CloseInternal(item);
                }
            };
            // Stored on the item so that StopTimer can find and stop it later.
            item.Timer = timer;
            timer.Start();
        }

        private void StopTimer(NotificationItem item)
        {
            if (item.Timer != null)
            {
                item.Timer.Stop();
                item.Timer = null;
            }
        }

        private void EnsureWindow()
        {
            if (_window != null) return;
            _window = new NotificationWindow(VisibleItems);
        }

        private void HideWindow()
        {
            _window?.HideWindow();
        }

        private static void EnsureUIThread(Action action)
        {
            // If Application.Current or its dispatcher is null, neither branch runs the action and
            // the call is dropped; Invoke blocks the caller until the action finishes.
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
                action();
            else
                Application.Current?.Dispatcher?.Invoke(action, DispatcherPriority.Normal);
        }
    }
}
