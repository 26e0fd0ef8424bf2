/*
 * Returns the string stored under a key in the app's "Resources" resource subtree, or an empty
 * string when no candidate matches.
 */
using Windows.ApplicationModel.Resources.Core;

namespace SubtitleTranscription.ResourcesManager
{
    public class ResourcesManager
    {
        /// <summary>
        /// 获取program.resw中的字符
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public static string Resources(string key) 
        {
            // A view-independent context needs no window, so this lookup can run off the UI
            // thread.
            ResourceContext resourceContext = ResourceContext.GetForViewIndependentUse();
            var candidate = ResourceManager.Current
            .MainResourceMap
            .GetSubtree("Resources")
            .GetValue(key, resourceContext);

            if (candidate != null)
            {
                return candidate.ValueAsString;
            }
            else
            {
                // A missing key yields an empty string rather than null.
                return "";
            }
        }
    }
}
