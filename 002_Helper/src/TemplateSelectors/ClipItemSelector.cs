/*
 * Chooses the WPF data template for a clipboard list item from the DataType of its ClipDataModel,
 * and logs every call. The five template properties are assigned by whoever declares the selector,
 * and a property left unset gives matching items a null template.
 */
using System.Windows;
using System.Windows.Controls;
using TalneLin.Helper;
using TalneLin.Models;
using TalneLin.Properties;

namespace TalneLin.TemplateSelectors
{
    public class ClipItemSelector : DataTemplateSelector
    {
        public DataTemplate TextTemplate { get; set; }
        public DataTemplate PictureTemplate { get; set; }
        public DataTemplate VideoTemplate { get; set; }
        public DataTemplate FileTemplate { get; set; }
        public DataTemplate MixedTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            LogHelper.Info("ClipItemSelector", "SelectTemplate called, item: " + (item?.GetType().Name ?? "null") + ", container: " + (container?.GetType().Name ?? "null"), nameof(SelectTemplate), 29);
            // A null item gets no template at all, not the base selector's result.
            if (item == null)
            {
                LogHelper.Error("ClipItemSelector", "Item is null!", nameof(SelectTemplate), 33);
                return null;
            }

            // A container that is not a FrameworkElement falls back to the base
            // DataTemplateSelector.
            if (container is not FrameworkElement element || item == null)
            {
                LogHelper.Error("ClipItemSelector", "Container is null or item is not ClipDataModel: " + item?.GetType().Name, nameof(SelectTemplate), 62);
                return base.SelectTemplate(item, container);
            }

            if (item is ClipDataModel clipInfo)
            {
                LogHelper.Info("ClipItemSelector", $"DataType: {clipInfo.DataType}", nameof(SelectTemplate), 42);
                switch (clipInfo.DataType)
                {
                    case DataTypes.TextType:
                        return TextTemplate;
                    case DataTypes.FileType:
                        return FileTemplate;
                    case DataTypes.ImageType:
                        return PictureTemplate;
                    case DataTypes.MixedType:
                        return MixedTemplate;
                    case DataTypes.VideoType:
                        return VideoTemplate;
                    // Any DataType not listed above renders with the text template.
                    default:
                        return TextTemplate;
                }
            }
            // Reached only for non-null items that are not ClipDataModel; these get the base
            // selector's result.
            LogHelper.Error("ClipItemSelector", "Container is null or item is not ClipDataModel: " + item?.GetType().Name, nameof(SelectTemplate), 62);
            return base.SelectTemplate(item, container);
        }
    }
}
