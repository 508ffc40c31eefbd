/*
 * Rewrites the hosts file so that entries for known endpoints match the endpoint list. Each
 * existing line is classified, and lines whose hostname belongs to an endpoint are marked. The
 * file is written again with every unmarked line in its original order, followed by fresh "ip
 * host" lines for active endpoints. A second, append-only routine adds only the lines it cannot
 * already find, and small helpers parse a line and add a trailing backslash to a directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace DradaTo.AUtils
{
    /// <summary>
    /// One hosts-file line. xstatus is 0 for blank, 1 for a parsed entry, 2 for a comment and 3
    /// when there are too few fields. xhit is 0 with no endpoint match, 1 when an active endpoint
    /// matches, and 2 when an inactive endpoint matches.
    /// </summary>
    public class xline
    {
        public int xidx;
        public int xstatus;
        public int xhit;
        public string sraw;
        public string serror;
        public string line_addr;
        public string line_ip;
    }

    class AOS
    {
        public const string progf_iexpl_full = @"Internet Explorer\iexplore.exe";
        public const string progf_iexpl_app = "iexplore.exe";
        /// <summary>
        /// Adds a backslash only when it is missing, so "C:\x" becomes "C:\x\" and "C:\x\" stays
        /// the same.
        /// </summary>
        public static string fifo_dirend(string sdir)
        {
            if(!sdir.EndsWith(@"\"))
            {
                sdir += @"\";
            }
            return sdir;
        }

        public static string fill_xline(xline ri)
        {
            var serror = string.Empty;
            // An empty separator array splits on any whitespace, so tabs and runs of spaces both
            // separate fields. Aliases and an inline comment after the name are ignored.
            var arr = ri.sraw.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
            if (arr.Length < 2)
            {
                serror = "len<2";
            }
            else
            {
                ri.line_ip = arr[0];
                ri.line_addr = arr[1];
            }

            return serror;

        }
        /// <summary>
        /// Removes every hosts line whose hostname belongs to an endpoint, active or not, then adds
        /// back lines for active endpoints when addroute is set. Returns "" on success or "exc= "
        /// plus the exception message.
        /// </summary>
        public static string HostFileUpdate(StringBuilder sblog, bool addroute, string hostsDir, ANet_endp_bulk bulk)
        {
            var sret = string.Empty;

            sblog.AppendLine("===***hst-addroute=" + addroute);
            // "hosts" is appended directly, so hostsDir must already end in a backslash, as
            // fifo_dirend returns it.
            var hostpath = hostsDir + "hosts";

            string mysep = "      ";
            List<string> lstfresh = new List<string>();
            var cntxendp = bulk.list_endpoint.Count;
            sblog.AppendLine("===cntxendp-" + cntxendp);
            for (int xidx = 0; xidx < cntxendp; xidx++)
            {
                var x = bulk.list_endpoint[xidx];
                // Inactive endpoints produce no fresh line, but their existing lines are still
                // matched below and so are dropped.
                if (x.isactive)
                {
                    lstfresh.Add(x.sip + mysep + x.saddr);
                }
            }
            sblog.AppendLine("lstfresh= " + lstfresh.Count);
            sblog.AppendLine("======");

            try
            {

                List<xline> lstorigin_src = new List<xline>();

                // The whole file is read before any write, so a read failure leaves it unchanged.
                var arrsav_host = File.ReadAllLines(hostpath, Encoding.UTF8);

                for (int xidx = 0; xidx < arrsav_host.Length; xidx++)
                {
                    string iter = arrsav_host[xidx];

                    var ri = new xline();
                    ri.xidx = xidx;
                    ri.xhit = 0;
                    ri.sraw = iter;
                    ri.serror = string.Empty;

                   

                    // The order of checks matters: a blank line is never parsed, and a line
                    // starting with "#" counts as a comment before any field split.
                    if (string.IsNullOrWhiteSpace(iter))
                    {
                        ri.xstatus = 0;
                    }
                    else if (iter.StartsWith("#"))
                    {
                        ri.xstatus = 2;
                    }
                    else
                    {
                        var serror_fill = fill_xline(ri);
                        if (serror_fill != string.Empty)
                        {
                            ri.xstatus = 3;
                            ri.serror = serror_fill;
                        }
                        else
                        {
                            ri.xstatus = 1;
                        }
                    }

                    lstorigin_src.Add(ri);
                }



                for (int xidx = 0; xidx < lstorigin_src.Count; xidx++)
                {
                    var ri = lstorigin_src[xidx];
                    if (ri.xstatus == 1)
                    {
                        ANet_endp_one _endone = null;
                        // Hostnames are compared exactly, so case matters; the first endpoint in
                        // list order with that saddr decides xhit.
                        for (int xidx_bulk_endone = 0; xidx_bulk_endone < cntxendp; xidx_bulk_endone++)
                        {
                            var searchit = bulk.list_endpoint[xidx_bulk_endone];
                            if (searchit.saddr == ri.line_addr)
                            {
                                _endone = searchit;
                                break;
                            }
                        }
                        if (_endone != null)
                        {
                            if (_endone.isactive)
                            {
                                ri.xhit = 1;
                            }
                            else
                            {
                                ri.xhit = 2;
                            }
                        }

                    }
                }



                sblog.AppendLine("============");
                sblog.AppendLine("xorig_total= " + lstorigin_src.Count);
                sblog.AppendLine("======");
                sblog.AppendLine("xstatus-0= " + lstorigin_src.Count(x => x.xstatus == 0));
                sblog.AppendLine("xstatus-1= " + lstorigin_src.Count(x => x.xstatus == 1));
                sblog.AppendLine("xstatus-2= " + lstorigin_src.Count(x => x.xstatus == 2));
                sblog.AppendLine("xstatus-3= " + lstorigin_src.Count(x => x.xstatus == 3));
                sblog.AppendLine("============");
                sblog.AppendLine("bulk-total=" + bulk.list_endpoint.Count);
                sblog.AppendLine("bulk-active-0=" + bulk.list_endpoint.Count(x => x.isactive == false));
                sblog.AppendLine("bulk-active-1=" + bulk.list_endpoint.Count(x => x.isactive));
                sblog.AppendLine("======");
                sblog.AppendLine("xhit-0= " + lstorigin_src.Count(x => x.xhit == 0));
                sblog.AppendLine("xhit-1= " + lstorigin_src.Count(x => x.xhit == 1));
                sblog.AppendLine("xhit-2= " + lstorigin_src.Count(x => x.xhit == 2));
                sblog.AppendLine("============");





                sblog.AppendLine("begin-rewrite");
                var finfohost = new FileInfo(hostpath);
                // Only the read-only flag is removed, so CreateText can open the file while its
                // other attributes stay.
                finfohost.Attributes = finfohost.Attributes & ~FileAttributes.ReadOnly;
                // CreateText truncates the file. Blank, comment, unparsable and unmatched lines
                // are written back with their original text and order.
                using (StreamWriter xwriter = File.CreateText(hostpath))
                {
                    for (int xidx = 0; xidx < lstorigin_src.Count; xidx++)
                    {
                        var ri = lstorigin_src[xidx];
                        
                        if (ri.xhit == 0)
                        {
                            xwriter.WriteLine(ri.sraw);
                        }
                    }

                    // With addroute false, the managed entries are removed and nothing replaces
                    // them. Fresh lines always go after the kept lines.
                    if (addroute)
                    {
                        for (int xidx = 0; xidx < lstfresh.Count; xidx++)
                        {
                            var ifresh = lstfresh[xidx];
                            xwriter.WriteLine(ifresh);
                        }
                    }
                }


                sblog.AppendLine("end-rewrite");

            }
            catch (Exception ex)
            {
                sret = "exc= " + ex.Message;
            }

            sblog.AppendLine("return= " + sret);

            return sret;
        }
        private static string HostFileUpdate_old(StringBuilder sb, string hostsDir, ANet_endp_bulk bulk)
        {
            var sret = string.Empty;

            sb.AppendLine("===***hst");

            string hostpath = hostsDir + "hosts";

            string mysep =" ";

            List<string> lstfresh = new List<string>();


            Encoding xenc = Encoding.UTF8;
          

            var cntxendp = bulk.list_endpoint.Count;
            sb.AppendLine("===cntxendp-" + cntxendp);
            for (int xidx = 0; xidx < cntxendp; xidx++)
            {
                var x = bulk.list_endpoint[xidx];
                if (x.isactive)
                {
                    lstfresh.Add(x.sip + mysep + x.saddr);
                }
                
            }

            try
            {
                List<string> lstmissing = new List<string>();
                List<string> lsthost = new List<string>();
                lsthost.AddRange(File.ReadAllLines(hostpath, xenc));
                foreach (var item in lstfresh)
                {
                    bool xfound = false;
                    foreach (var item2 in lsthost)
                    {
                        xfound = item2.Contains(item);
                        if (xfound)
                        {
                            break;
                        }
                    }
                    if (!xfound) {
                        lstmissing.Add(item);
                    }
                }

                sb.AppendLine("extra-cnt= " + lstmissing.Count);
                if (lstmissing.Count < 1)
                {
                    sb.AppendLine("extra-zero, no change");
                    return sret;
                }
                sb.AppendLine("begin-extra");

                FileInfo finfohost = new FileInfo(hostpath);
                finfohost.Attributes = finfohost.Attributes & ~FileAttributes.ReadOnly;

                using (StreamWriter xwriter = File.AppendText(hostpath))
                {
                    foreach (var iex1 in lstmissing)
                    {
                        sb.AppendLine(iex1);
                        xwriter.WriteLine(iex1);
                    }
                }
                sb.AppendLine("end-extra");
            }
            catch (Exception ex)
            {
                sret = "exc= " + ex.Message;
            }

            sb.AppendLine("return= " + sret);

            return sret;
        }
    }
}
