/*
 * Keeps one process-wide exit-confirmation flag, read from the store once on first use and written
 * back through it on change. Both the getter and SetShowConfirmation take _sync and call
 * EnsureLoaded first. Changed is raised only after a save succeeds.
 */
using System;
using RenroRix;

namespace RenroRix.Settings
{
    public sealed class ExitConfirmationSettings
    {
        private static readonly Lazy<ExitConfirmationSettings> LazyInstance = new Lazy<ExitConfirmationSettings>(
            () => new ExitConfirmationSettings(new ExitConfirmationSettingsStore()));

        private readonly IExitConfirmationSettingsStore _store;
        private readonly object _sync = new object();
        /// <summary>
        /// Starts as true, and EnsureLoaded also falls back to true, so a setting that cannot be
        /// read still asks before exit.
        /// </summary>
        private bool _showConfirmation = true;
        private bool _isLoaded;

        private ExitConfirmationSettings(IExitConfirmationSettingsStore store)
        {
            _store = store;
        }

        public static ExitConfirmationSettings Instance => LazyInstance.Value;

        public bool ShowConfirmation
        {
            get
            {
                lock (_sync)
                {
                    EnsureLoaded();
                    return _showConfirmation;
                }
            }
        }

        public event Action<bool>? Changed;

        /// <summary>
        /// Returns true when the value already matches (no save, no event) or when the save
        /// succeeded. Returns false if the store throws, and the in-memory value stays as it was.
        /// Handlers run after _sync is released, and their exceptions are logged without changing
        /// the result.
        /// </summary>
        public bool SetShowConfirmation(bool enabled)
        {
            lock (_sync)
            {
                EnsureLoaded();

                if (_showConfirmation == enabled)
                {
                    return true;
                }

                try
                {
                    _store.SaveShowConfirmation(enabled);
                    _showConfirmation = enabled;
                }
                catch (Exception ex)
                {
                    AppLog.Warn($"[ExitConfirmationSettings] save failed: {ex.GetType().Name}");
                    return false;
                }
            }

            try
            {
                Changed?.Invoke(enabled);
            }
            catch (Exception ex)
            {
                AppLog.Warn($"[ExitConfirmationSettings] change notification failed: {ex.GetType().Name}");
            }

            return true;
        }

        /// <summary>
        /// Callers must hold _sync. _isLoaded is set in finally, so a failed load is not retried.
        /// </summary>
        private void EnsureLoaded()
        {
            if (_isLoaded)
            {
                return;
            }

            try
            {
                _showConfirmation = _store.LoadShowConfirmation();
            }
            catch (Exception ex)
            {
                _showConfirmation = true;
                AppLog.Warn($"[ExitConfirmationSettings] load failed, fallback enabled: {ex.GetType().Name}");
            }
            finally
            {
                _isLoaded = true;
            }
        }
    }
}
