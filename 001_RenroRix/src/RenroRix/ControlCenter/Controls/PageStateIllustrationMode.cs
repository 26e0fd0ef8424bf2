/*
 * Two modes for a page-state illustration: a static image, or searching.
 */
namespace RenroRix.ControlCenter.Controls;

public enum PageStateIllustrationMode
{
    Image,
    Searching
}
