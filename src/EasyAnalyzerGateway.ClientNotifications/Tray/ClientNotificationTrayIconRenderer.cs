using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace EasyAnalyzerGateway.ClientNotifications.Tray
{
    /// <summary>
    /// Рисует значок 16x16 для трея: круг цвета состояния сервера и оранжевая метка непрочитанных уведомлений.
    /// </summary>
    public static class ClientNotificationTrayIconRenderer
    {
        /// <summary>Создаёт новый значок; освобождает его вызывающий код.</summary>
        public static Icon CreateTrayIcon(ClientNotificationTrayServerStatus status, bool hasUnread)
        {
            var fill = status == ClientNotificationTrayServerStatus.Online ? Color.FromArgb(40, 170, 60)
                : status == ClientNotificationTrayServerStatus.Offline ? Color.FromArgb(210, 40, 40)
                : Color.FromArgb(140, 140, 140);

            using (var bitmap = new Bitmap(16, 16, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.Clear(Color.Transparent);
                    using (var brush = new SolidBrush(fill))
                        g.FillEllipse(brush, 1, 1, 13, 13);
                    using (var pen = new Pen(Color.FromArgb(fill.R * 2 / 3, fill.G * 2 / 3, fill.B * 2 / 3)))
                        g.DrawEllipse(pen, 1, 1, 13, 13);
                    if (hasUnread)
                    {
                        // Метка непрочитанных уведомлений — правый верхний угол.
                        g.FillEllipse(Brushes.Orange, 9, 0, 7, 7);
                        g.DrawEllipse(Pens.White, 9, 0, 6, 6);
                    }
                }

                var handle = bitmap.GetHicon();
                try
                {
                    // Клон владеет своими данными и не зависит от исходного дескриптора.
                    using (var temporary = Icon.FromHandle(handle))
                        return (Icon)temporary.Clone();
                }
                finally
                {
                    // Под Mono (Linux) дескриптор — не HICON, и user32 нет.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        DestroyIcon(handle);
                }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr handle);
    }
}
