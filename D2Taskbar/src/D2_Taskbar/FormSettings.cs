/*
 * Lets the user manage the service's subscriptions from a window. The list is filled from
 * GetSubscriptions when the form loads, and selecting a row copies its values into the text boxes.
 * Each button passes the box values through Call, which uses a new D2RemoteControlClient for that
 * one request and reports an unreachable service in the status label. Remove and Run Now send only
 * the Flow URL box, so they act on whatever URL is typed there, not on the selected row.
 */
namespace D2_Taskbar
{
    using System;
    using System.Drawing;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// Settings: lists the service's subscriptions and adds or updates, removes, tests and runs one,
    /// each through its own D2RemoteControlClient call.
    /// </summary>
    class FormSettings : Form
    {
        /// <summary>
        /// Because MultiSelect is false, SelectedItems[0] in ShowSelected is always the one
        /// selected row.
        /// </summary>
        internal readonly ListView subscriptionList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
        internal readonly TextBox flowUrlBox = new TextBox { Width = 260 };
        internal readonly TextBox userBox = new TextBox { Width = 260 };
        internal readonly TextBox passwordBox = new TextBox { Width = 260, UseSystemPasswordChar = true };
        internal readonly TextBox parametersBox = new TextBox { Width = 260 };
        internal readonly Label statusLabel = new Label { AutoSize = true };

        public FormSettings()
        {
            Text = "DMan Settings";
            Size = new Size(640, 420);
            subscriptionList.Columns.Add("Flow URL", 220);
            subscriptionList.Columns.Add("Database User", 120);
            subscriptionList.Columns.Add("Parameters", 200);
            // SelectedIndexChanged also fires when the selection is cleared. ShowSelected returns
            // early in that case, leaving the boxes as they are.
            subscriptionList.SelectedIndexChanged += (sender, e) => ShowSelected();

            var fields = new TableLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, ColumnCount = 2 };
            AddField(fields, "Flow URL", flowUrlBox);
            AddField(fields, "Database User", userBox);
            AddField(fields, "Database Password", passwordBox);
            AddField(fields, "Database Parameters", parametersBox);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            buttons.Controls.Add(MakeButton("Add / Update", (sender, e) => AddUpdate()));
            buttons.Controls.Add(MakeButton("Remove", (sender, e) => Remove()));
            buttons.Controls.Add(MakeButton("Test Database", (sender, e) => TestDatabase()));
            buttons.Controls.Add(MakeButton("Run Now", (sender, e) => RunNow()));
            buttons.Controls.Add(statusLabel);

            // Controls added later dock first. The buttons therefore take the bottom edge, the
            // fields sit above them, and the list fills the space left over.
            Controls.Add(subscriptionList);
            Controls.Add(fields);
            Controls.Add(buttons);
            // The list is fetched when the form loads, and again after each successful save or
            // remove.
            Load += (sender, e) => RefreshList();
        }

        private static void AddField(TableLayoutPanel panel, string caption, Control box)
        {
            panel.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
            panel.Controls.Add(box);
        }

        private static Button MakeButton(string text, EventHandler click)
        {
            var button = new Button { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        private void ShowSelected()
        {
            if (subscriptionList.SelectedItems.Count == 0) return;
            // Tag holds the SubscriptionItem that RefreshList attached to the row.
            var item = (D2RemoteService.SubscriptionItem)subscriptionList.SelectedItems[0].Tag;
            flowUrlBox.Text = item.FlowUrl;
            userBox.Text = item.DatabaseUser;
            passwordBox.Text = item.DatabasePassword;
            parametersBox.Text = item.DatabaseParameters;
        }

        /// <summary>
        /// Runs one call on a new client; a service that cannot be reached is reported in the status line.
        /// </summary>
        private T Call<T>(Func<D2RemoteService.D2RemoteControlClient, T> call, T failed)
        {
            // Each call gets a new client, because a WCF client that has been closed or aborted
            // cannot be opened again.
            var client = new D2RemoteService.D2RemoteControlClient();
            try
            {
                // On a pool thread: Mono's WCF client can wait for this window's message loop,
                // which the call itself blocks.
                T result = Task.Run(() =>
                {
                    client.Open();
                    T answer = call(client);
                    client.Close();
                    return answer;
                }).GetAwaiter().GetResult();
                return result;
            }
            catch (Exception ex)
            {
                // Abort discards the channel even when it is faulted, where Close would throw.
                client.Abort();
                statusLabel.Text = "The DMan service did not answer: " + ex.Message;
                // The caller picks the failure value. RefreshList passes null and then keeps its
                // current rows; the actions pass false and skip their success message.
                return failed;
            }
        }

        internal void RefreshList()
        {
            // A failed call and a null reply both leave the list unchanged.
            var items = Call(client => client.GetSubscriptions(), null);
            if (items == null) return;
            // The rows are rebuilt from scratch, and each row keeps its SubscriptionItem in Tag
            // for ShowSelected.
            subscriptionList.Items.Clear();
            foreach (var item in items)
            {
                subscriptionList.Items.Add(new ListViewItem(new[] { item.FlowUrl, item.DatabaseUser, item.DatabaseParameters }) { Tag = item });
            }
        }

        internal void AddUpdate()
        {
            // If the service answers false, the status label stays as it was; only a call that
            // fails writes to it, through Call.
            if (Call(client => client.AddUpdateSubscription(flowUrlBox.Text, userBox.Text, passwordBox.Text, parametersBox.Text), false))
            {
                statusLabel.Text = "Saved " + flowUrlBox.Text;
                RefreshList();
            }
        }

        internal void Remove()
        {
            if (Call(client => client.RemoveSubscription(flowUrlBox.Text), false))
            {
                statusLabel.Text = "Removed " + flowUrlBox.Text;
                RefreshList();
            }
        }

        internal void TestDatabase()
        {
            // A service that does not answer also ends in the "failed" text, which replaces the
            // message Call wrote.
            bool ok = Call(client => client.TestDatabase(flowUrlBox.Text, userBox.Text, passwordBox.Text, parametersBox.Text), false);
            statusLabel.Text = ok ? "The database login works" : "The database login failed";
        }

        internal void RunNow()
        {
            // RunNow returns nothing, so the lambda returns true to tell a completed call apart
            // from the false failure value.
            if (Call(client => { client.RunNow(flowUrlBox.Text); return true; }, false))
            {
                statusLabel.Text = "Running every agent of " + flowUrlBox.Text;
            }
        }
    }
}
