/*
 * Builds the main window and runs its two actions, each through act_run, which logs on the UI
 * thread. At construction it records whether the OS is XP, loads the endpoint list from
 * endp_bulk.xml beside the program, and resolves the hosts folder. Connect logs ipconfig output
 * and passes both state objects to route_prepare. It then rewrites the hosts file with the
 * endpoints only if route_prepare returned 1. Disconnect calls route_fresh and then strips the
 * endpoints from the hosts file.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace DradaTo.AUtils
{
    /// <summary>
    /// The main window: a log box and the Connect and Disconnect actions. The commands run on the
    /// UI thread, and ANet.ExecuteSilent keeps the form responsive meanwhile.
    /// </summary>
    class FormMain : Form
    {
        public StateApp stsApp = new StateApp();
        public StateNet stsNet = new StateNet();
        public string hostsDir;
        public TextBox tb_log = new TextBox();

        public FormMain()
        {
            // This is set once, before any action runs; the tests overwrite it afterwards to force
            // the XP path.
            stsNet.bOsXp = ANet.IsXp();
            // A missing file makes File.OpenRead throw and malformed XML makes Deserialize throw,
            // so the form cannot be built without a readable endpoint list.
            using (var xreader = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endp_bulk.xml")))
            {
                stsApp.endp_bulk = (ANet_endp_bulk)new XmlSerializer(typeof(ANet_endp_bulk)).Deserialize(xreader);
            }
            // Empty means Windows' own hosts folder.
            var sdir = ConfigurationManager.AppSettings["hosts_dir"];
            // Example: with no hosts_dir setting and SystemDirectory C:\Windows\system32, the
            // result is fifo_dirend of that path followed by drivers\etc\.
            hostsDir = string.IsNullOrEmpty(sdir) ? AOS.fifo_dirend(Environment.SystemDirectory) + @"drivers\etc\" : AOS.fifo_dirend(sdir);

            Text = "AUtils";
            Width = 800;
            Height = 600;
            tb_log.Multiline = true;
            tb_log.ReadOnly = true;
            tb_log.ScrollBars = ScrollBars.Both;
            tb_log.Dock = DockStyle.Fill;
            var bt_disconnect = new Button { Text = "Disconnect", Dock = DockStyle.Top };
            bt_disconnect.Click += (s, e) => act_disconnect();
            var bt_connect = new Button { Text = "Connect", Dock = DockStyle.Top };
            bt_connect.Click += (s, e) => act_connect();
            // WinForms lays out docking from the last-added control back, so Connect takes the top
            // edge, Disconnect sits under it, and the Fill log box gets the remaining area.
            Controls.Add(tb_log);
            Controls.Add(bt_disconnect);
            Controls.Add(bt_connect);
        }

        public void act_connect()
        {
            act_run(sb =>
            {
                ANet.OS_ipconfig(sb);
                // Per the tests, 1 means a route was set up, 3 means there is no default route,
                // and 4 means there is a default route with no gateway.
                int r = ANet.route_prepare(sb, stsApp, stsNet);
                sb.AppendLine("===route_prepare= " + r);
                // Endpoint lines are written only on success; any other result makes
                // HostFileUpdate write the file without them.
                AOS.HostFileUpdate(sb, r == 1, hostsDir, stsApp.endp_bulk);
            });
        }

        public void act_disconnect()
        {
            act_run(sb =>
            {
                ANet.route_fresh(sb);
                AOS.HostFileUpdate(sb, false, hostsDir, stsApp.endp_bulk);
            });
        }

        /// <summary>
        /// Heads the log with the date and time, shows it and saves it beside the program.
        /// </summary>
        void act_run(Action<StringBuilder> act)
        {
            var now = DateTime.Now;
            var sb = new StringBuilder();
            sb.AppendLine(APub.date_string_en(now, "-") + " " + APub.date_string_time(now));
            // The action runs synchronously, and the text box and log file are updated only after
            // it returns; if it throws, neither is written.
            act(sb);
            tb_log.Text = sb.ToString();
            // The file name is precise to the second, so two runs within the same second overwrite
            // one log file.
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, APub.date_strfull_en(now, "log_", ".txt")), sb.ToString());
        }
    }
}
