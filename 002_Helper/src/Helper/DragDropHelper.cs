/*
 * Exposes an EnableDragDrop attached property. Setting it to true on a UIElement creates a
 * CustomDragDropHelper for that element and stores the instance in a private attached property;
 * setting it back to false detaches that helper and clears the stored value.
 */
using System.Windows;

namespace TalneLin.Helper
{
    public static class DragDropHelper
    {
        public static readonly DependencyProperty EnableDragDropProperty =
           DependencyProperty.RegisterAttached(
               "EnableDragDrop",
               typeof(bool),
               typeof(DragDropHelper),
               new PropertyMetadata(false, OnEnableDragDropChanged));

        /// <summary>
        /// Kept private so only this class reads and clears the helper; the element holding it also
        /// keeps the instance reachable.
        /// </summary>
        private static readonly DependencyProperty DragDropHelperInstanceProperty =
            DependencyProperty.RegisterAttached(
                "DragDropHelperInstance",
                typeof(CustomDragDropHelper),
                typeof(DragDropHelper),
                new PropertyMetadata(null));

        public static void SetEnableDragDrop(UIElement element, bool value)
        {
            element.SetValue(EnableDragDropProperty, value);
        }

        public static bool GetEnableDragDrop(UIElement element)
        {
            return (bool)element.GetValue(EnableDragDropProperty);
        }

        private static void OnEnableDragDropChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement uiElement)
            {
                // The callback runs only when the value actually changes, so setting true twice
                // does not create a second helper.
                if ((bool)e.NewValue)
                {
                    var helper = new CustomDragDropHelper(uiElement);
                    uiElement.SetValue(DragDropHelperInstanceProperty, helper);
                }
                else
                {
                    var helper = (CustomDragDropHelper)uiElement.GetValue(DragDropHelperInstanceProperty);
                    if (helper != null)
                    {
                        helper.Detach();
                        uiElement.ClearValue(DragDropHelperInstanceProperty);
                    }
                }
            }
        }
    }
}
