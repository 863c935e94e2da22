/*
 * Caches the data context as an OpsOperateViewModel and opens a single-folder picker whose chosen
 * folder's local path is handed to that view model on the UI thread.
 */
using System;
using System.IO;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using NorraTia.Core.Interfaces;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Views
{
    public partial class OpsOperateConsoleView : UserControl
    {
        private OpsOperateViewModel? _vm;

        public OpsOperateConsoleView()
        {
            InitializeComponent();
        }

        protected override void OnDataContextChanged(EventArgs e)
        {
            base.OnDataContextChanged(e);
            // Null for any other DataContext type, so later folder choices are dropped.
            _vm = DataContext as OpsOperateViewModel;
        }

        internal void RequestDirectoryPicker()
        {
            // The provider is null while the control isn't attached to a window, and then no
            // picker opens.
            var storageProvider = TopLevel.GetTopLevel(this)?.StorageProvider;
            if (storageProvider is null) return;

            storageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
            {
                Title        = "Select Source Directory (RenvaTor)",
                AllowMultiple = false
            }).ContinueWith(t =>
            {
                // Faulted or cancelled tasks and an empty result are ignored. The continuation can
                // run off the UI thread, hence the Post.
                if (t.IsCompletedSuccessfully && t.Result.Count > 0)
                    Dispatcher.UIThread.Post(() => _vm?.SelectDirectory(t.Result[0].Path.LocalPath));
            });
        }
    }
}
