using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using Core.Logger;

namespace Launcher
{
    static class ExternalLink
    {
        public static bool SafeOpen(string url)
        {
            if (!IsValid(url))
            {
                LogService.Instance.Warning($"Trying to navigate to bad link: {url ?? "{empty}"}");
                return false;
            }

            try
            {
                LogService.Instance.Info($"User navigated to external link: {url}");
                Process.Start(url);
                return true;
            }
            catch (Win32Exception ex)
            {
                // Operating-system start failures show a localized message with the error code;
                // other exceptions show the raw exception text.
                MessageBox.ShowLocalized("Error.StartProcessLink", url, ex.ErrorCode, ex.Message);
                LogService.Instance.Warning($"Error navigating link: {ex.ErrorCode} - {ex.Message}");
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                LogService.Instance.Warning($"Error navigating link: {ex.Message}");
            }

            return false;
        }

        public static bool IsValid(string url)
        {
            return !String.IsNullOrEmpty(url) && (url.StartsWith("http://") || url.StartsWith("https://"));
        }
    }
}
