// Stand-in for the maker's DILMNotification controls: a status-bar badge (a bell with the count of unread
// notifications; a click raises BadgeClicked) and a panel that lists notifications with Mark as read,
// an action button and Dismiss.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DILMNotification
{
    public class NotificationBadge : Control
    {
        private int unreadCount;

        public event EventHandler BadgeClicked;

        public NotificationBadge()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            Size = new Size(28, 20);
            Cursor = Cursors.Hand;
        }

        /// <summary>Shows the number of unread notifications in the list.</summary>
        public void UpdateFromNotifications(IEnumerable<Notification> notifications)
        {
            unreadCount = notifications == null ? 0 : notifications.Count(n => n != null && !n.IsRead);
            Invalidate();
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            BadgeClicked?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            // The bell: a dome, its body, the rim and the clapper.
            int x = (Width - 12) / 2 - 2;
            int y = (Height - 14) / 2;
            using (Brush bell = new SolidBrush(unreadCount > 0 ? Color.DimGray : Color.Gray))
            {
                g.FillEllipse(bell, x + 1, y + 1, 10, 9);
                g.FillRectangle(bell, x + 1, y + 5, 10, 6);
                g.FillRectangle(bell, x - 1, y + 10, 14, 2);
                g.FillEllipse(bell, x + 4, y + 11, 4, 4);
                g.FillRectangle(bell, x + 5, y, 2, 2);
            }

            if (unreadCount > 0)
            {
                string count = unreadCount > 9 ? "9+" : unreadCount.ToString();
                Rectangle dot = new Rectangle(Width - 13, 0, 12, 12);
                g.FillEllipse(Brushes.Red, dot);
                using (Font font = new Font(Font.FontFamily, 6.5f, FontStyle.Bold))
                {
                    TextRenderer.DrawText(g, count, font, dot, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }
    }

    public class NotificationPanel : UserControl
    {
        private readonly FlowLayoutPanel list;
        private List<Notification> notifications = new List<Notification>();

        public event EventHandler<Notification> NotificationDismissed;
        public event EventHandler<Notification> NotificationMarkedAsRead;
        public event EventHandler<Notification> ActionClicked;

        public NotificationPanel()
        {
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = SystemColors.Window;

            list = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true
            };
            Controls.Add(list);
            Controls.Add(new Label
            {
                Text = "Notifications",
                Dock = DockStyle.Top,
                Height = 24,
                Font = new Font(Font, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(6, 0, 0, 0)
            });
            Fill();
        }

        public bool HasNotifications
        {
            get { return notifications.Count > 0; }
        }

        public void SetNotifications(IEnumerable<Notification> items)
        {
            notifications = items == null ? new List<Notification>() : items.Where(n => n != null).ToList();
            Fill();
        }

        private void Fill()
        {
            list.SuspendLayout();
            foreach (Control c in list.Controls.Cast<Control>().ToList())
            {
                c.Dispose();
            }

            int width = Math.Max(100, Width - SystemInformation.VerticalScrollBarWidth - 12);
            if (notifications.Count == 0)
            {
                list.Controls.Add(new Label { Text = "No notifications.", AutoSize = true, Margin = new Padding(6) });
            }
            foreach (Notification n in notifications)
            {
                list.Controls.Add(CreateItem(n, width));
            }
            list.ResumeLayout();
        }

        private Control CreateItem(Notification n, int width)
        {
            Panel item = new Panel { Width = width, Margin = new Padding(3, 3, 3, 6) };

            Label title = new Label
            {
                Text = n.Title ?? "",
                Font = new Font(Font, n.IsRead ? FontStyle.Regular : FontStyle.Bold),
                Location = new Point(3, 3),
                Size = new Size(width - 6, 18)
            };
            item.Controls.Add(title);

            string messageText = n.Message ?? "";
            int messageHeight = TextRenderer.MeasureText(messageText, Font, new Size(width - 6, 0), TextFormatFlags.WordBreak).Height + 4;
            Label message = new Label { Text = messageText, Location = new Point(3, 23), Size = new Size(width - 6, messageHeight) };
            item.Controls.Add(message);

            int x = 3;
            int y = message.Bottom + 3;
            if (!n.IsRead)
            {
                x = AddButton(item, "Mark as read", x, y, () => MarkAsRead(n));
            }
            if (!string.IsNullOrEmpty(n.ActionUrl))
            {
                x = AddButton(item, "Open", x, y, () => Act(n));
            }
            AddButton(item, "Dismiss", x, y, () => Dismiss(n));

            item.Height = y + 28;
            return item;
        }

        private int AddButton(Panel item, string text, int x, int y, Action onClick)
        {
            Button button = new Button { Text = text, Location = new Point(x, y), AutoSize = true, Height = 24 };
            // Run after the click is done: the handler rebuilds the list and so disposes the button.
            button.Click += (s, e) => BeginInvoke(onClick);
            item.Controls.Add(button);
            return x + button.PreferredSize.Width + 6;
        }

        private void MarkAsRead(Notification n)
        {
            n.IsRead = true;
            Fill();
            NotificationMarkedAsRead?.Invoke(this, n);
        }

        private void Dismiss(Notification n)
        {
            notifications.Remove(n);
            Fill();
            NotificationDismissed?.Invoke(this, n);
        }

        private void Act(Notification n)
        {
            if (n.ActionUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || n.ActionUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    Process.Start(n.ActionUrl);
                }
                catch (Exception)
                {
                    // No browser: nothing opens.
                }
            }
            ActionClicked?.Invoke(this, n);
        }
    }
}
