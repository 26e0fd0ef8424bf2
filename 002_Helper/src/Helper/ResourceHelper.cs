/*
 * Lazily created singleton that loads one resource dictionary from a pack URI in the TalneLin
 * assembly and looks up its entries by key; a missing key yields null.
 */
using System;
using System.Windows;

namespace TalneLin.Helper
{
    class ResourceHelper
    {
        private static readonly Lazy<ResourceHelper> InstanceLazy = new Lazy<ResourceHelper>(() =>
        {
            return new ResourceHelper();
        });

        public static ResourceHelper Instance => InstanceLazy.Value;

        #region Private Properties
        private ResourceDictionary _iconResources = new ResourceDictionary();
        #endregion


        #region Constructor
        private ResourceHelper()
        {
            // The dictionary loads when Source is set, which happens on the first access to
            // Instance.
            _iconResources.Source = new Uri("pack://Application:,,,/TalneLin;component/Styles/DrawImages.xaml");
        }
        #endregion

        public object FindResource(string resourceName)
        {
            return _iconResources[resourceName];
        }
    }
}
