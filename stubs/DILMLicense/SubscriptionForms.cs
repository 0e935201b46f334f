// Stand-in for the maker's DILMLicense subscription and registration dialogs: plain forms. The subscription
// form takes an order id and email and looks them up through the stand-in WooCommerceSubscriptionManager,
// which never finds a paid subscription; the registrations form lists nothing and changes nothing.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DILMLicense
{
    public class SubscriptionForm : Form
    {
        private readonly TextBox txtOrderId;
        private readonly TextBox txtOrderEmail;
        private readonly Label lblStatus;
        private readonly Button btnOK;
        private readonly Button btnCancel;

        public int OrderId { get; set; }
        public string OrderEmail { get; set; }
        public string OrderName { get; set; }

        /// <summary>The expiry date of the subscription found, as text; empty when none was found.</summary>
        public string OrderExpirationDate { get; set; }

        public string SubscriptionStatus { get; set; }
        public WooSubscription Subscription { get; set; }
        public string LookupProductName { get; set; }
        public Icon FormIcon { get; set; }
        public Guid? ProductRegistrationGuid { get; set; }

        public SubscriptionForm()
        {
            Text = "Subscription";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 150);

            Controls.Add(new Label { Text = "Order ID:", Location = new Point(12, 15), AutoSize = true });
            txtOrderId = new TextBox { Location = new Point(100, 12), Width = 248 };
            Controls.Add(txtOrderId);

            Controls.Add(new Label { Text = "Order email:", Location = new Point(12, 45), AutoSize = true });
            txtOrderEmail = new TextBox { Location = new Point(100, 42), Width = 248 };
            Controls.Add(txtOrderEmail);

            lblStatus = new Label { Location = new Point(12, 75), Size = new Size(336, 30) };
            Controls.Add(lblStatus);

            btnOK = new Button { Text = "OK", Location = new Point(192, 112), Width = 75 };
            btnOK.Click += btnOK_Click;
            Controls.Add(btnOK);

            btnCancel = new Button { Text = "Cancel", Location = new Point(273, 112), Width = 75, DialogResult = DialogResult.Cancel };
            Controls.Add(btnCancel);

            AcceptButton = btnOK;
            CancelButton = btnCancel;
            Load += SubscriptionForm_Load;
        }

        private void SubscriptionForm_Load(object sender, EventArgs e)
        {
            if (FormIcon != null)
            {
                Icon = FormIcon;
            }
            txtOrderId.Text = OrderId > 0 ? OrderId.ToString() : "";
            txtOrderEmail.Text = OrderEmail ?? "";
            lblStatus.Text = Subscription != null ? "Subscription status: " + Subscription.Status : "No subscription.";
        }

        private async void btnOK_Click(object sender, EventArgs e)
        {
            int orderId;
            OrderId = int.TryParse(txtOrderId.Text.Trim(), out orderId) ? orderId : 0;
            OrderEmail = txtOrderEmail.Text.Trim();

            btnOK.Enabled = false;
            lblStatus.Text = "Looking up the subscription...";

            // The stand-in manager needs no credentials: it never finds a paid subscription.
            WooCommerceSubscriptionManager manager = new WooCommerceSubscriptionManager(null, null, null);
            SubscriptionLookupResult result = await manager.GetSubscriptionByParentOrderAndEmailAsync(OrderId, OrderEmail, LookupProductName);
            Subscription = result?.Subscription;

            OrderName = "";
            OrderExpirationDate = Subscription != null ? Subscription.NextPaymentDate ?? "" : "";
            SubscriptionStatus = Subscription != null ? Subscription.Status : "none";
            ProductRegistrationGuid = null;

            DialogResult = DialogResult.OK;
            Close();
        }
    }

    public class ManageRegistrationsForm : Form
    {
        /// <summary>True when a registration was removed; the stand-in has none to remove.</summary>
        public bool RegistrationsModified { get; private set; }

        public ManageRegistrationsForm(string productName, int parentOrderId, string email, Icon icon)
        {
            Text = "Manage Registrations";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(400, 230);
            if (icon != null)
            {
                Icon = icon;
            }

            Controls.Add(new Label
            {
                Text = "Registrations of " + productName + " for order " + parentOrderId + " (" + email + "):",
                Location = new Point(12, 12),
                Size = new Size(376, 30)
            });

            ListBox lstRegistrations = new ListBox { Location = new Point(12, 45), Size = new Size(376, 135) };
            Controls.Add(lstRegistrations);

            Button btnClose = new Button { Text = "Close", Location = new Point(313, 195), Width = 75, DialogResult = DialogResult.Cancel };
            Controls.Add(btnClose);
            AcceptButton = btnClose;
            CancelButton = btnClose;
        }
    }
}
