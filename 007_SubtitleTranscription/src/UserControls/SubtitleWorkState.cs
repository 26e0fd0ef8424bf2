/*
 * Lists the subtitle work states, with separate network and microphone error states.
 */
namespace SubtitleTranscription.UserControls
{
    public enum SubtitleWorkState
    {
        kListening,
        kSuspend,
        kWorking,
        kNetError,
        kMicError
    }
}
