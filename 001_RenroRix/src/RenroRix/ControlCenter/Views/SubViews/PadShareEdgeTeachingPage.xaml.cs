/*
 * Shows exactly one of two arrows: LeftArrow when fromLeft is true, otherwise RightArrow.
 */
using System.Windows.Controls;

namespace RenroRix.ControlCenter.Views.SubViews;

public partial class PadShareEdgeTeachingPage : UserControl
{
    public PadShareEdgeTeachingPage(bool fromLeft)
    {
        InitializeComponent();

        LeftArrow.Visibility = fromLeft ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        RightArrow.Visibility = fromLeft ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
    }
}
