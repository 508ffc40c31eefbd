using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace DradaTo.AUtils
{
    class ANet
    {
        /// <summary>
        /// Compared case-insensitively with NetworkInterface.Description in PrintInterfaceIndex; a
        /// match selects that adapter as the one to route through.
        /// </summary>
        static List<string> xcnnlist = new List<string>()
        {
            "SABT1",
            "SABT2",
            "SABT3",
            "SABT4",
            "xwin1",
            "xwin4",
        };


        public static void route_fresh(StringBuilder sb)
        {
            route_Delete(sb, "10.1.0.0");
        }
        /* props and funcs */
        public static bool IsXp()
        {
            OperatingSystem os = Environment.OSVersion;

            // Both parts must hold: version 5.1 gives true, while 5.2 and 6.1 give false.
            return os.Version.Major < 6 && os.Version.Minor < 2; 
        }

        private static void route_Add(StringBuilder sb, StateNet stnet, string routeIp,string mask="")
        {
            string stcmd = "route ";
            {
                if (stnet.bOsXp)
                {
                    stcmd += string.Format(" -p add {0} {1}  {2} metric {3} ", routeIp, mask, stnet.ifGateway, stnet.iMetric);
                }
                else
                {
                    stcmd += string.Format(" -p add {0} {1} {2} if {3} ", routeIp, mask, stnet.ifGateway, stnet.ifId);
                }
            }

            // The command is logged before it runs, so the log shows it even if execution throws.
            sb.AppendLine(stcmd);
            ExecuteSilent(stcmd);

        }
        private static void route_Delete(StringBuilder sb, string routeIp)
        {
            // The text is handed to cmd.exe /c, so shell metacharacters and line breaks are
            // rejected and the command never runs. A null value passes this check and produces a
            // bare "route delete ".
            if (routeIp != null && routeIp.IndexOfAny(new char[] { '&', '|', '<', '>', '^', '"', '%', '\r', '\n' }) >= 0)
            {
                sb.AppendLine("exc= invalid route " + routeIp);
                return;
            }

            string stcmd = "route delete " + routeIp;
            
            sb.AppendLine(stcmd);

            try
            {
                ExecuteSilent (stcmd);
            }
            catch (Exception ex)
            {

                // The failure is logged rather than thrown, so route_prepare's loop goes on to the
                // next endpoint.
                sb.AppendLine("exc= " + ex.Message);
            }
        }

        /// <summary>
        /// Runs the text through cmd.exe /c so the shell parses it, and returns only after the
        /// process has exited.
        /// </summary>
        public static void ExecuteSilent(string command)
        {
            Process cmd = new Process();
            cmd.StartInfo.FileName = "cmd.exe";
            cmd.StartInfo.Arguments = " /c " + command;
            cmd.StartInfo.UseShellExecute = false;
            cmd.StartInfo.CreateNoWindow = true;
            cmd.StartInfo.LoadUserProfile = true;

            cmd.StartInfo.RedirectStandardError = true;
            cmd.StartInfo.RedirectStandardInput = true;
            cmd.StartInfo.RedirectStandardOutput = true;
            cmd.Start();
            // Waits in one-second slices and pumps the Windows Forms message queue between them,
            // so a UI thread that calls this keeps handling messages while the command runs.
            do
            {
                Application.DoEvents();
            }
            while (!cmd.WaitForExit(1000));
            cmd.Dispose();
        }






        /// <summary>
        /// Returns the IPv4 interface index of the first adapter whose description is in xcnnlist,
        /// or -1. Through the out values it reports the matched list entry and the adapter's IPv4
        /// addresses, and every adapter it visits is logged.
        /// </summary>
        public static int PrintInterfaceIndex(out string mycnn_title, out string mycnn_sip, StringBuilder sb)
        {
            mycnn_title = null;
            mycnn_sip = "#";

            sb.AppendLine("===begin=PrintInterfaceIndex");
            
            int ifIndex = -1;

            NetworkInterface[] nifaceAll = NetworkInterface.GetAllNetworkInterfaces();

            foreach (NetworkInterface niface in nifaceAll)
            {
                // Checked at the top of the next pass, so the search stops right after the first
                // matching adapter.
                if (mycnn_title != null)
                    break;
                sb.AppendLine("==============nic");
                sb.AppendLine(niface.Name);
                sb.AppendLine(niface.Description);

                // Adapters without IPv4 are logged but can never match.
                if (niface.Supports(NetworkInterfaceComponent.IPv4))
                {
                  
                    foreach (var itemx in xcnnlist)
                    {
                        if (niface.Description.Equals (itemx, StringComparison.OrdinalIgnoreCase))
                        {
                            sb.AppendLine("===equal-with-xcnn!!, " + itemx);
                            mycnn_title = itemx;
                        }
                    }

                    if (mycnn_title != null)
                    {
                        sb.AppendLine("===find gateway");
                        sb.AppendLine("===niface.Name=" + niface.Name);
                        sb.AppendLine("===niface.Description=" + niface.Description);
                        foreach (UnicastIPAddressInformation ip in niface.GetIPProperties().UnicastAddresses)
                        {
                            if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string sip = ip.Address.ToString();
                                mycnn_sip += sip + "#";
                                sb.AppendLine("===niface.ip=" + sip);
                             
                            }
                        }



                        {
                            // Gateway addresses found here are only logged; the returned value is
                            // the IPv4 interface index, which stays -1 if GetIPv4Properties gives
                            // null.
                            IPInterfaceProperties iProps = niface.GetIPProperties();
                            
                            IPv4InterfaceProperties p = iProps.GetIPv4Properties();



                            GatewayIPAddressInformationCollection addresses = iProps.GatewayAddresses;

                            bool bfound = (addresses.Count > 0);
                            sb.AppendLine("==============begin gway");
                            sb.AppendLine("gatewayAddresses.count=" + addresses.Count);
                            if (bfound)
                            {
                                foreach (GatewayIPAddressInformation address in addresses)
                                {
                                    string IpGateWay = address.Address.ToString();
                                    sb.AppendLine(IpGateWay);
                                }
                            }
                            sb.AppendLine("==============end gway");
                            if (p != null)
                            {
                                ifIndex = p.Index;
                            }
                        }

                    }
                }
            }
            sb.AppendLine("===result= " + ifIndex);
            sb.AppendLine("===end=PrintInterfaceIndex");

            return ifIndex;
        }

        /// <summary>
        /// Writes the full `ipconfig -all` output into the log, read as ASCII until the output
        /// stream ends.
        /// </summary>
        public static void OS_ipconfig(StringBuilder sb)
        {
            var p = new Process
            {
                StartInfo = { UseShellExecute = false, FileName = "ipconfig", Arguments = "-all", RedirectStandardOutput = true ,
                   StandardOutputEncoding = Encoding.ASCII,
                }
            };

            p.Start();

            var sout = p.StandardOutput.ReadToEnd();
            p.Dispose();
            sb.AppendLine(sout);
        }

        /// <summary>
        /// Runs `route PRINT`, reads all of its output as ASCII, waits for it to exit, then logs
        /// the text and returns it.
        /// </summary>
        public static string OS_route(StringBuilder sb)
        {

            var p = new Process
            {
                StartInfo = { UseShellExecute = false, FileName = "route", Arguments = "PRINT", RedirectStandardOutput = true ,
                 StandardOutputEncoding = Encoding.ASCII,
                }
            };

            p.Start();

            var sout = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            p.Dispose();
            sb.AppendLine(sout);

            return sout;
        }

        /// <summary>
        /// Parses the route table that OS_route returns and picks a gateway from the rows that
        /// intr_cand accepts; returns null when no row qualifies.
        /// </summary>
        public static string GetGateway(StringBuilder sb,StateNet stsNet, string gw_meth1)
        {

            sb.AppendLine("accept_first-" + false);
            sb.AppendLine("======");

            xosrout xrtcand = null;
            var x = OS_route(sb);
            // Output lines end in CRLF, so dropping LF and splitting on CR gives one entry per
            // line, and blank lines become empty entries.
            var arr = x.Replace("\n","").Split('\r');

            int xplain_header = -1;
            int iline = -1;
            sb.AppendLine(String.Format("xline_count={0}", arr.Length));
            foreach (var item in arr)
            {
                iline++;
                var itrim = item.Trim();

                // Every line up to and including the first one ending in "Metric" is skipped, and
                // that line's index is logged.
                if (xplain_header < 0)
                {
                    if (itrim.EndsWith("Metric"))
                    {
                        sb.AppendLine(String.Format("xline_header={0}", iline));
                        xplain_header = iline;
                    }
                    continue;
                }
                // The first line ending in "===" after the header stops the scan, so any later
                // table in the output is never read.
                if (itrim.EndsWith("==="))
                {
                    sb.AppendLine(string.Format("xline_footer={0}", iline));
                    break;
                }

                while (itrim.Contains("  "))
                {
                    itrim = itrim.Replace("  ", " ");
                }

                // Rows that are not five fields with an integer metric are logged and skipped.
                var r = intr_conv_net(itrim);
                if (r.aaferror != string.Empty)
                {
                    sb.AppendLine("myxgw-conv-err=" + r.aaferror);
                    sb.AppendLine(itrim);
                    sb.AppendLine("======");
                    continue;
                }

                if (!intr_cand(r, gw_meth1))
                    continue;

                // Each later candidate replaces the earlier one, so the last qualifying row
                // decides the gateway.
                xrtcand = r;
                {
                    sb.AppendLine(String.Format("myxgw-cand={0}--imetr-{1}",r.Gateway ,r.Metric));
                   
                }
            }

            string gw = null;
            if (xrtcand != null)
            {
                // Only rows that passed the error check are stored, so this holds whenever a
                // candidate exists.
                if (xrtcand.aaferror == string.Empty)
                {
                    gw = xrtcand.Gateway;
                }
            }
            return gw;
        }

        /// <summary>
        /// Returns true only when Gateway is not blank and Metric is exactly 1001; the value
        /// returned comes from isl and isMetric alone.
        /// </summary>
        public static bool intr_cand(xosrout xrt, string gw_meth1)
        {

            if (string.IsNullOrWhiteSpace(xrt.Gateway))
            {
                return false;
            }
            
            bool isRelatedtogw = xrt.Interface == gw_meth1;
            bool isl = false;
            bool isMetric = false;
            
            isMetric = xrt.Metric == 1001;
            return isl || isMetric;
        }

        /// <summary>
        /// Expects "dest mask gateway interface metric". aaferror stays non-empty ("length= N", or
        /// "n.a." when the metric is not an integer) unless all five fields parse.
        /// </summary>
        public static xosrout intr_conv_net(string sin)
        {

            // Starting as "n.a." means any path that misses the success branch reports an error.
            var xrt = new xosrout();
            xrt.aaferror = "n.a.";
            xrt.aasrc = sin;
            int nmetric;

            var arr = sin.Split(' ');
            if (arr.Length != 5)
            {
                xrt.aaferror = string.Format("length= {0}",arr.Length);
            }
            else
            {
                xrt.NetxDest = arr[0];
                xrt.NetxMask = arr[1];
                xrt.Gateway = arr[2];
                xrt.Interface = arr[3];
                if (int.TryParse(arr[4], out nmetric))
                {
                    xrt.Metric = nmetric;
                    xrt.aaferror = "";
                }
                else
                    xrt.Metric = -1;
            }
            return xrt;
        }

        public static string GetGatewayXp(StringBuilder sb, StateNet stsNet)
        {

            string gw = null;
            var x = OS_route(sb);
            // OS_route has already logged this output, so it appears twice in sb.
            sb.AppendLine(x);
            var arr = x.Replace("\n", "").Split('\r');
            foreach (var item in arr)
            {
                var itrim = item.Trim();
                while (itrim.Contains("  "))
                {
                    itrim = itrim.Replace("  ", " ");
                }
                if (itrim.Contains("172.17"))
                {
                    if (!itrim.Contains("172.17.0.0"))
                    {
                        if (!itrim.Contains("127.0.0.1"))
                        {
                            var aarr = itrim.Split(' ');
                            // Persistent Routes rows have four fields; only five-field active rows count.
                            if (aarr.Length < 5)
                                continue;
                            gw = aarr[2];
                            sb.AppendLine("cand-gw=" + gw);
                            // int.Parse throws when the field is not an integer. route_Add reads
                            // this metric on the XP path, so this lookup must run first.
                            stsNet.iMetric = int.Parse(aarr[4]);
                        }
                    }
                }
            }

            return gw;
        }

        /// <summary>
        /// Finds the adapter, then the gateway, then rewrites the routes. Returns 2 when no adapter
        /// index was found, 3 when no gateway was found, 4 when the gateway is "On-link", and 1
        /// after the routes have been applied.
        /// </summary>
        public static int route_prepare(StringBuilder sb, StateApp stsApp,StateNet stsNet)
        {
            sb.AppendLine("==========xinit");
            sb.AppendLine("======");
          
            // Cleared first so an early return leaves no gateway from an earlier run.
            stsNet.ifGateway = null;

            stsNet.ifId = PrintInterfaceIndex(out string mycnn_title,out string mycnn_sip, sb);
            sb.AppendLine("==========================myxfound");
            sb.AppendLine("=====myxcnn");
            sb.AppendLine("mycnn_title=" + mycnn_title);
            sb.AppendLine("mycnn_sip=" + mycnn_sip);
            sb.AppendLine(stsNet.ifId.ToString() );


            //try to get gateway address
            string gw_meth1 = null;
            sb.AppendLine("==========================before-gw_meth1");
            var arr = mycnn_sip.Split(new string[] { "#" }, StringSplitOptions.None);
            if (arr.Length == 3)
            {
                gw_meth1 = arr[1];
            }
            sb.AppendLine("==================ret");
            sb.AppendLine("len=" + arr.Length);
            sb.AppendLine(gw_meth1);
            sb.AppendLine("==========================after-gw_meth1");
            sb.AppendLine("=====");

            sb.AppendLine("==========================before-gw_old");
            string gw_old;
            if (stsNet.bOsXp)
            {
                gw_old = GetGatewayXp(sb, stsNet);

            }
            else
            {
                gw_old = GetGateway(sb, stsNet,gw_meth1);
            }
            sb.AppendLine("==================ret");
            sb.AppendLine( gw_old );
            sb.AppendLine("==========================after-gw_old");
            sb.AppendLine("=====");
            sb.AppendLine("=====now-what");
            sb.AppendLine("gw_meth1=" + gw_meth1);
            sb.AppendLine("gw_old=" + gw_old);
            sb.AppendLine("=====");
            // Checked only after both lookups, so the log shows the gateway search even when no
            // adapter matched.
            if (stsNet.ifId < 0)
            {

                return 2;
            }
            stsNet.ifGateway = gw_old;

            if (string.IsNullOrWhiteSpace(stsNet.ifGateway))
            {
                
                return 3;
            }

            // route_Add needs a real address to pass to `route add`, so a row whose gateway column
            // is "On-link" cannot be used.
            if ("On-link".Equals(stsNet.ifGateway, StringComparison.OrdinalIgnoreCase))
            {
                return 4;
            }

            sb.AppendLine("===begin routing");

            var bulk = stsApp.endp_bulk;
            var cntxendp = bulk.list_endpoint.Count;
            sb.AppendLine("===cntxendp-" + cntxendp);
            for (int xidx = 0; xidx < cntxendp; xidx++)
            {
                var x = bulk.list_endpoint[xidx];
                route_Delete(sb, x.sip);
            }
            route_Delete(sb, "10.1.0.0");
            route_Add(sb, stsNet, "10.1.0.0", "mask 255.255.0.0");

            sb.AppendLine("===end routing");

            return 1;
        }
    }
}
