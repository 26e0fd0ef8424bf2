/*
 * Single shared view model for the dialog UI, holding the export path and a checked flag, with
 * change notifications raised through BindableBase's Set. OpenDirectoryCommand shows a folder
 * picker tied to the dialog window handle taken from UIManager. When a folder is chosen, its path
 * is written to both ExportPath and LocalSettingsHelper.ExportFilePath.
 */
using System;
using System.Windows.Input;
using Microsoft.UI.Xaml;
using SubtitleTranscription.UIManager;
using SubtitleTranscription.Utils;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace SubtitleTranscription.DialogManager
{
    public class ContentDialogViewModel : BindableBase
    {

        private static ContentDialogViewModel instance = null;

        public static ContentDialogViewModel GetInstance()
        {
            if (instance == null)
            {
                instance = new ContentDialogViewModel();
            }
            return instance;
        }

        private String exportPath;
        private bool controlContentChecked;

        private bool canExecute = true;

        public String ExportPath
        {
            get
            {
                return exportPath;
            }
            set
            {
                Set<String>(ref exportPath, value);
            }
        }

        public bool ControlContentChecked
        {
            get
            {
                return controlContentChecked;
            }
            set
            {
                Set<bool>(ref controlContentChecked, value);
            }
        }

        public ICommand OpenDirectoryCommand
        {
            get
            {
                // Each read of the property builds a new ButtonCommand, but all of them share the
                // one canExecute field.
                return new ButtonCommand(async e =>
                {
                    // The can-execute check returns false from here until the picker closes; it is
                    // reset to true whether or not a folder was picked.
                    canExecute = false;

                    // Create a file picker
                    var folderPicker = new Windows.Storage.Pickers.FolderPicker
                    {
                        FileTypeFilter = { "*" }
                    };

                    // Associate the picker with the dialog window handle (HWND).
                    InitializeWithWindow.Initialize(folderPicker, UIManager.UIManager.GetInstance().ContentDialogHandle);

                    // Open the picker for the user to pick a folder
                    StorageFolder folder = await folderPicker.PickSingleFolderAsync();
                    // The picker returns null when nothing is chosen, and the current path is then
                    // left unchanged.
                    if (folder != null)
                    {
                        ExportPath = folder.Path;
                        // The setter has already assigned exportPath, so the setting receives the
                        // new folder path.
                        LocalSettingsHelper.ExportFilePath = exportPath;
                    }
                    canExecute = true;
                }, e =>
                {
                    return canExecute;
                });
            }
        }
    }
}
