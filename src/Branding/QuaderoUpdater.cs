/*
 * Fetches a version string from the settings' update URL, compares it with this assembly's version
 * and shows the result in a message box owned by the given form. Connection failures become a
 * message too; any other exception propagates to the caller.
 */
using System;
using System.Net;
using System.Windows.Forms;

namespace MpvNet.Windows.WinForms.Branding
{
    /// <summary>Asks the release feed (the settings' UpdateUrl) for the latest version.</summary>
    public static class QuaderoUpdater
    {
        public static void CheckManual(Form? owner)
        {
            var current = typeof(QuaderoUpdater).Assembly.GetName().Version;
            string message;
            try
            {
                string body;
                // The body is trimmed, so a trailing newline does not make the parse fail.
                using (var web = new WebClient())
                    body = web.DownloadString(Global.App.Settings.UpdateUrl).Trim();
                if (!Version.TryParse(body, out var latest))
                    message = $"检查更新失败：更新服务器返回的不是版本号（{body}）";
                else if (latest > current)
                    message = $"有新版本 {latest}，当前版本 {current.ToString(3)}";
                else
                    message = $"已是最新版本（{current.ToString(3)}）";
            }
            catch (WebException e)
            {
                message = $"检查更新失败：无法连接更新服务器（{e.Message}）";
            }
            MessageBox.Show(owner, message, "Quadero");
        }
    }
}
