/*
 * Wraps the platform open-file and open-folder dialogs, returning the chosen path or paths, or a
 * null or empty result when the user cancels.
 */
using System.IO;
using Microsoft.Win32;

namespace BioSortAI.Services;

/// Small wrapper around the native file/folder dialogs so the ViewModel stays UI-toolkit-free.
public static class DialogService
{
    public static string? PickModel()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select an Ultralytics YOLO model",
            Filter = "YOLO models (*.pt;*.onnx;*.engine)|*.pt;*.onnx;*.engine|PyTorch (*.pt)|*.pt|ONNX (*.onnx)|*.onnx|All files (*.*)|*.*",
            CheckFileExists = true,
        };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public static string? PickFolder(string title, string? initial)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = false };
        // The starting folder is applied only when it names an existing directory; otherwise the
        // dialog picks its own default.
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
        {
            dialog.InitialDirectory = initial;
        }
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    public static IReadOnlyList<string> PickFolders(string title, string? initial)
    {
        var dialog = new OpenFolderDialog { Title = title, Multiselect = true };
        if (!string.IsNullOrWhiteSpace(initial) && Directory.Exists(initial))
        {
            dialog.InitialDirectory = initial;
        }
        // Cancel yields an empty list rather than null, so callers can iterate the result
        // directly.
        return dialog.ShowDialog() == true ? dialog.FolderNames : Array.Empty<string>();
    }
}
