using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DradaTo.AUtils.Tests
{
    /// <summary>
    /// The form's actions on the stand-in adapter: these run inside stubs/sabt-netns (the README's
    /// test command), so every route they touch is that namespace's.
    /// </summary>
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// The "N" format gives 32 hex digits without hyphens, so each test instance gets a folder
        /// of its own.
        /// </summary>
        readonly string hostsDir = Path.Combine(Path.GetTempPath(), "autils-" + Guid.NewGuid().ToString("N"));
        readonly string hostsFile;
        /// <summary>
        /// Building the form reads endp_bulk.xml from the test output folder, so that file must be
        /// copied there.
        /// </summary>
        readonly FormMain form = new FormMain();

        public JobsTests()
        {
            // This fails fast unless bash runs inside namespace sabt; $$ expands to the shell's
            // own process id.
            Assert.Equal("sabt", sh("ip netns identify $$").Trim());
            // Only stdout is read and the exit code is ignored, so the delete does nothing harmful
            // when the route is already absent.
            sh("ip route del 10.1.0.0/16");
            Directory.CreateDirectory(hostsDir);
            hostsFile = Path.Combine(hostsDir, "hosts");
            File.WriteAllLines(hostsFile, new[] { "# comment", "127.0.0.1 localhost", "10.1.0.5 a b", "10.9.9.9 portal.vpn.lan", "10.1.0.23 files.vpn.lan", "" });
            // This replaces the configured folder after construction, using the same fifo_dirend
            // normalisation as the form.
            form.hostsDir = AOS.fifo_dirend(hostsDir);
        }

        public void Dispose()
        {
            form.Dispose();
            Directory.Delete(hostsDir, true);
        }

        static string sh(string command)
        {
            // The command is wrapped in double quotes, so it must not contain one itself; stderr
            // is not captured.
            var p = Process.Start(new ProcessStartInfo("bash", "-c \"" + command + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var sout = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return sout;
        }

        [Fact]
        public void Connect_routes_the_vpn_and_writes_active_endpoints()
        {
            // This pre-existing host route lets the test check that Connect removes it; the
            // trailing space in the later assertion keeps longer addresses from matching.
            sh("ip route add 10.1.0.21 via 172.17.0.1");

            form.act_connect();

            Assert.Contains("===route_prepare= 1", form.tb_log.Text);
            var table = sh("ip -4 route");
            Assert.Contains("10.1.0.0/16 via 172.17.0.1 dev SABT1", table);
            Assert.DoesNotContain("10.1.0.21 ", table);
            Assert.Equal(new[] { "# comment", "127.0.0.1 localhost", "10.1.0.5 a b", "", "10.1.0.21      portal.vpn.lan", "10.1.0.22      mail.vpn.lan" }, File.ReadAllLines(hostsFile));
            // The saved log must equal the text shown in the log box.
            Assert.Contains(Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "log_*.txt"), f => File.ReadAllText(f) == form.tb_log.Text);
        }

        [Fact]
        public void Disconnect_removes_the_route_and_endpoint_lines()
        {
            // Connect runs first so that Disconnect has a route and hosts lines to remove.
            form.act_connect();

            form.act_disconnect();

            Assert.DoesNotContain("10.1.0.0/16", sh("ip -4 route"));
            // Both vpn.lan lines are gone, including the seeded ones, while every other seeded
            // line remains.
            Assert.Equal(new[] { "# comment", "127.0.0.1 localhost", "10.1.0.5 a b", "" }, File.ReadAllLines(hostsFile));
        }

        [Fact]
        public void Connect_on_xp_routes_with_the_gateway_metric()
        {
            // This is set after construction, so the XP path is taken whatever the host reports.
            form.stsNet.bOsXp = true;

            form.act_connect();
            // The route added with -p now also stands in route PRINT's four-field Persistent Routes rows.
            form.act_connect();

            Assert.Contains("===route_prepare= 1", form.tb_log.Text);
            // The restored default route in the theory below carries metric 1001, and on XP the
            // added route takes that same metric.
            Assert.Contains("10.1.0.0/16 via 172.17.0.1 dev SABT1 proto static metric 1001", sh("ip -4 route"));
        }

        [Theory]
        [InlineData("", 3)]
        [InlineData("dev SABT1 metric 1001", 4)]
        public void Connect_without_a_usable_gateway_adds_no_route_nor_hosts_lines(string defaultRoute, int expected)
        {
            // Each case starts without a default route; with an empty argument none is added back,
            // giving result 3.
            sh("ip route del default");
            try
            {
                if (defaultRoute != "")
                    sh("ip route add default " + defaultRoute);

                form.act_connect();

                Assert.Contains("===route_prepare= " + expected, form.tb_log.Text);
                Assert.DoesNotContain("10.1.0.0/16", sh("ip -4 route"));
                Assert.Equal(new[] { "# comment", "127.0.0.1 localhost", "10.1.0.5 a b", "" }, File.ReadAllLines(hostsFile));
            }
            finally
            {
                sh("ip route replace default via 172.17.0.1 dev SABT1 metric 1001");
            }
        }

        [Fact]
        public void Route_delete_refuses_a_cmd_metacharacter()
        {
            // Only endpoint 0 gets the appended shell text; the other endpoints stay valid.
            form.stsApp.endp_bulk.list_endpoint[0].sip = "10.1.0.21&route delete 0.0.0.0";
            var sb = new StringBuilder();

            // One rejected address does not stop route_prepare, which still returns 1.
            Assert.Equal(1, ANet.route_prepare(sb, form.stsApp, form.stsNet));

            Assert.Contains("exc= invalid route 10.1.0.21&route delete 0.0.0.0", sb.ToString());
            // The log shows no delete command was issued for that address.
            Assert.DoesNotContain("route delete 10.1.0.21&", sb.ToString());
        }

        [Fact]
        public void Hosts_file_that_cannot_be_read_is_not_rewritten()
        {
            File.Delete(hostsFile);

            // HostFileUpdate returns its error text instead of throwing, and it creates no new
            // file.
            Assert.StartsWith("exc= ", AOS.HostFileUpdate(new StringBuilder(), true, form.hostsDir, form.stsApp.endp_bulk));

            Assert.False(File.Exists(hostsFile));
        }

        [Fact]
        public void Route_rows_parse_into_five_fields_and_only_metric_1001_is_a_candidate()
        {
            // The five space-separated fields are destination, mask, gateway, interface and
            // metric.
            var row = ANet.intr_conv_net("0.0.0.0 0.0.0.0 172.17.0.1 172.17.5.10 1001");
            Assert.Equal("", row.aaferror);
            // A metric of 1001 qualifies even with a null second argument, while metric 0 fails
            // even when the interface matches.
            Assert.True(ANet.intr_cand(row, null));
            Assert.False(ANet.intr_cand(ANet.intr_conv_net("10.1.0.0 255.255.0.0 172.17.0.1 172.17.5.10 0"), "172.17.5.10"));
            // Four fields report their count; five fields that do not parse report "n.a." instead.
            Assert.Equal("length= 4", ANet.intr_conv_net("a b c d").aaferror);
            Assert.Equal("n.a.", ANet.intr_conv_net("a b c d x").aaferror);
        }

        [Fact]
        public void Log_is_headed_and_named_by_the_date()
        {
            var dt = new DateTime(2023, 4, 5, 6, 7, 8);
            // The time has no separators: 06:07:08 becomes 060708.
            Assert.Equal("2023-04-05 060708", APub.date_string_en(dt, "-") + " " + APub.date_string_time(dt));
            // The file name joins the prefix, yyyyMMdd, an underscore, HHmmss and the suffix.
            Assert.Equal("log_20230405_060708.txt", APub.date_strfull_en(dt, "log_", ".txt"));
        }
    }
}
