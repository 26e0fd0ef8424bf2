/*
 * Three values that choose which subtitle zones show: origin only, translation only, or
 * kShowBotnZones.
 */
using Microsoft.UI.Xaml.Controls;
using SubtitleTranscription.Utils;

namespace SubtitleTranscription.UserControls
{
    public enum SubtitleZoneType
    {
        kOnlyShowOriginZone,
        kOnlyShowTranslationZone,
        kShowBotnZones
    }
}
