/*
 * Declares subtitle work operations: starting, restarting and stopping work, controlling capture,
 * setting audio source and language, switching translation, and exporting or cancelling an export.
 */
using SubtitleTranscription.Utils;
using System;
using static SubtitleTranscription.Utils.DllHelper;

namespace SubtitleTranscription.WorkManager
{
    public interface IBusiness
    {
        void StartSubtitleWork();
        void ReStartSubtitleWork();

        void StopSubtitleWork();

        bool CaptureStart(FuncType type);

        bool CaptureResume();

        bool CaptureSuspend();

        bool CaptureStop();

        bool AudioSourceSet(FuncType type);

        bool AudioLanguageSet(DllHelper.LanguageType type);

        /// <summary>
        /// destFile is passed as a native pointer, and the outcome comes back as an ExportResult
        /// value instead of a bool.
        /// </summary>
        DllHelper.ExportResult SubtitleExport(string destDir, bool exportAudio, IntPtr destFile);

        bool SubtitleTranslationSwitch(bool isChecked);

        void CancelSubtitleExport();
    }
}
