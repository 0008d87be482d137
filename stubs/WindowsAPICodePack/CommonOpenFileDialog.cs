// Stand-in for the Windows API Code Pack's folder picker (Microsoft.WindowsAPICodePack.Dialogs, not
// served): hands on to System.Windows.Forms.FolderBrowserDialog.
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    /// <summary>
    /// Always shows a folder browser, as IsFolderPicker is ignored here, unlike the Code Pack,
    /// which picks files when it is false.
    /// </summary>
    public enum CommonFileDialogResult
    {
        None,
        Ok,
        Cancel
    }

    public class CommonOpenFileDialog : IDisposable
    {
        readonly FolderBrowserDialog _dialog = new FolderBrowserDialog();

        public bool IsFolderPicker { get; set; }

        public string InitialDirectory { get; set; }

        public string FileName => _dialog.SelectedPath;

        public CommonFileDialogResult ShowDialog(Window owner)
        {
            _dialog.SelectedPath = InitialDirectory ?? "";
            var handle = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
            return _dialog.ShowDialog(new Win32Window(handle)) == DialogResult.OK ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }

        public void Dispose() => _dialog.Dispose();

        class Win32Window : System.Windows.Forms.IWin32Window
        {
            public Win32Window(IntPtr handle) => Handle = handle;

            public IntPtr Handle { get; }
        }
    }
}
