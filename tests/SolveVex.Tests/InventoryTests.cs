/*
 * Runs the inventory collection on the sample machine that WMI_DATA names and checks the JSON it
 * posts to a loopback TCP listener that takes one request. ServiceFixture adds test Uninstall
 * entries to HKLM, starts the host that Program builds, keeps the one posted inventory for all
 * ServiceTests and deletes the entries afterwards. CollectorTests call InventoryCollector
 * directly: with a closed port, with a 500 answer, with a fake wmic.cmd first in PATH, and for MSI
 * support.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

// The tests share the process's environment (INVENTORY_API_URL, WMI_DATA, PATH), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SolveVex.Tests
{
    // An HTTP receiver for one POST, answering with the given status.
    internal static class Receiver
    {
        /// <summary>
        /// Binding port 0 lets the system choose a free port, which is read back for the URL. The
        /// listener is already started, so a connection made before ReceivePostAsync runs waits in
        /// the backlog.
        /// </summary>
        public static TcpListener Start(out string url)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/api/v1/inventory/insert";
            return listener;
        }

        /// <summary>
        /// Answers only after the headers and Content-Length bytes of body have arrived, then
        /// returns that body. The request must carry Content-Length, because without it the Parse
        /// below throws.
        /// </summary>
        public static async Task<string> ReceivePostAsync(TcpListener listener, int status)
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var received = new MemoryStream();
            var buffer = new byte[65536];
            while (true)
            {
                var count = await stream.ReadAsync(buffer);
                if (count == 0) throw new IOException("The connection closed before the whole request came.");
                received.Write(buffer, 0, count);
                // Latin-1 turns each byte into one char, so positions in text are byte offsets in
                // received. With the blank line found at 146 and Content-Length 1000, the body is
                // bytes 150 to 1149, so the loop waits for 1150 bytes and then decodes the body as
                // UTF-8.
                var text = Encoding.Latin1.GetString(received.ToArray());
                var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd < 0) continue;
                var length = int.Parse(Regex.Match(text, @"Content-Length: *(\d+)", RegexOptions.IgnoreCase).Groups[1].Value);
                if (text.Length < headerEnd + 4 + length) continue;
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} Test\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
                return Encoding.UTF8.GetString(received.ToArray(), headerEnd + 4, length);
            }
        }
    }

    // Starts the service as Program builds it, on the sample machine and with Uninstall entries in
    // HKLM, and keeps the inventory it posts.
    public class ServiceFixture : IAsyncLifetime
    {
        private const string Uninstall = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";
        private const string Wow64Uninstall = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\";

        /// <summary>
        /// Each entry covers one case: a full set of values, an entry under WOW6432Node, one with
        /// SystemComponent 1, one with no DisplayName and one with only a DisplayName. The first
        /// test expects only Full, Wow and Short to be posted.
        /// </summary>
        private static readonly (string Key, Dictionary<string, object> Values)[] Programs =
        {
            (Uninstall + "SolveVexTestFull", new() { ["DisplayName"] = "SolveVex Test Full", ["DisplayVersion"] = "2.1.0", ["Publisher"] = "SolveVex", ["InstallDate"] = "20260801", ["InstallLocation"] = @"C:\SolveVexTest", ["UninstallString"] = @"C:\SolveVexTest\uninstall.exe" }),
            (Wow64Uninstall + "SolveVexTestWow", new() { ["DisplayName"] = "SolveVex Test Wow", ["DisplayVersion"] = "1.0" }),
            (Uninstall + "SolveVexTestSystem", new() { ["DisplayName"] = "SolveVex Test System", ["SystemComponent"] = 1 }),
            (Uninstall + "SolveVexTestNoName", new() { ["Publisher"] = "SolveVex NoName" }),
            (Uninstall + "SolveVexTestShort", new() { ["DisplayName"] = "SolveVex Test Short" }),
        };

        public JObject Inventory { get; private set; } = new JObject();

        public async ValueTask InitializeAsync()
        {
            foreach (var (key, values) in Programs)
            {
                using var programKey = Registry.LocalMachine.CreateSubKey(key);
                foreach (var (name, value) in values) programKey.SetValue(name, value);
            }

            // WMI_DATA and INVENTORY_API_URL are set before the host is built and started, so the
            // service's post describes the sample machine and reaches this listener.
            Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(AppContext.BaseDirectory, "sample-machine.json"));

            var listener = Receiver.Start(out var url);
            Environment.SetEnvironmentVariable("INVENTORY_API_URL", url);
            using var host = Program.CreateHostBuilder(Array.Empty<string>()).Build();
            await host.StartAsync();
            // If no post arrives within 120 seconds, WaitAsync throws a TimeoutException. That
            // fails the fixture and with it every test in ServiceTests.
            Inventory = JObject.Parse(await Receiver.ReceivePostAsync(listener, 200).WaitAsync(TimeSpan.FromSeconds(120)));
            await host.StopAsync();
            listener.Stop();
        }

        public ValueTask DisposeAsync()
        {
            foreach (var (key, _) in Programs) Registry.LocalMachine.DeleteSubKeyTree(key, false);
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>
    /// IClassFixture gives every test in this class the same ServiceFixture, so the service runs
    /// once and all tests read one posted inventory.
    /// </summary>
    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly JObject _inventory;

        public ServiceTests(ServiceFixture fixture)
        {
            _inventory = fixture.Inventory;
        }

        [Fact]
        public void Service_posts_the_inventory_with_the_hostname_os_and_installed_programs()
        {
            // Assert.Equal on two sequences compares them element by element, so the top-level
            // keys must come in exactly this order, with no key added.
            Assert.Equal(new[] { "version", "hostname", "os_info", "bios", "cpu", "memory", "disks", "network_adapters", "usb_devices", "installed_programs", "installed_printers" },
                _inventory.Properties().Select(p => p.Name));
            Assert.Equal(Environment.MachineName, (string?)_inventory["hostname"], ignoreCase: true);
            Assert.Equal("Microsoft Windows 11 Pro", (string?)_inventory["os_info"]);

            // The Publisher check would also catch the nameless entry if it were posted with a
            // name, so it would then show up in the key list below. ToDictionary throws if two of
            // the picked entries share a name.
            var programs = _inventory["installed_programs"]!.Where(p => ((string?)p["Name"])!.StartsWith("SolveVex") || (string?)p["Publisher"] == "SolveVex NoName")
                .ToDictionary(p => (string)p["Name"]!);
            Assert.Equal(new[] { "SolveVex Test Full", "SolveVex Test Short", "SolveVex Test Wow" }, programs.Keys.Order());
            Assert.Equal(@"C:\SolveVexTest\uninstall.exe", (string?)programs["SolveVex Test Full"]["UninstallString"]);
            Assert.Equal("1.0", (string?)programs["SolveVex Test Wow"]["Version"]);
            // An entry with only a DisplayName must have each of these fields posted as the string
            // Unknown.
            Assert.All(new[] { "Version", "Publisher", "InstallDate", "InstallLocation", "UninstallString" },
                field => Assert.Equal("Unknown", (string?)programs["SolveVex Test Short"][field]));
        }

        [Fact]
        public void Disks_usb_devices_and_printers_follow_the_sample()
        {
            // Each fixed logical disk under the disk that holds it; the removable E: is left out.
            var disks = _inventory["disks"]!.ToDictionary(d => (string)d["Model"]!, d => d["Partitions"]!.Select(p => (string?)p["Name"]));
            Assert.Equal(new[] { "C:" }, disks["Samsung SSD 980 PRO 1TB"]);
            Assert.Equal(new[] { "D:" }, disks["WDC WD20EZAZ-00L9GB0"]);

            // Hubs, the composite parent and the HID device are dropped; the rest sorted by DeviceID.
            Assert.Equal(new[] { @"USB\VID_046D&PID_085B\8B4C1E2F", @"USB\VID_0781&PID_5583\4C530001230915117152", @"USB\VID_0BDA&PID_8153\000001000000" },
                _inventory["usb_devices"]!.Select(d => (string?)d["DeviceID"]));

            var printers = _inventory["installed_printers"]!.ToDictionary(p => (string)p["Name"]!);
            Assert.Equal("Copies, Unknown, Color, Duplex, Collate", (string?)printers["HP LaserJet Pro M404n"]["Resources"]);
            // The (string?) conversion of a JValue turns a JSON boolean into True or False, so
            // this passes whether Shared was posted as a boolean or as a string.
            Assert.Equal("True", (string?)printers["HP LaserJet Pro M404n"]["Shared"]);
            var bare = printers["Microsoft Print to PDF"];
            Assert.Equal(new[] { "Unknown", "Unknown", "False", "None", "None", "Unknown", "False", "" },
                new[] { "Description", "DriverName", "Shared", "ShareName", "ServerName", "Location", "Network", "Resources" }.Select(f => (string?)bare[f]));
        }

        [Fact]
        public void Cpu_takes_its_values_from_the_right_wmic_columns()
        {
            var cpu = _inventory["cpu"]!;
            // Both checks fail when values come from the wrong wmic column: MaxClockSpeed must
            // read as an unsigned integer, and Manufacturer must differ from Name.
            Assert.True(ulong.TryParse((string?)cpu["MaxClockSpeed"], out _), $"MaxClockSpeed: {cpu["MaxClockSpeed"]}");
            Assert.NotEqual((string?)cpu["Manufacturer"], (string?)cpu["Name"]);
            Assert.False(string.IsNullOrEmpty((string?)cpu["Name"]));
        }
    }

    public class CollectorTests
    {
        [Fact]
        public async Task A_failed_send_is_logged_and_not_thrown()
        {
            Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(AppContext.BaseDirectory, "sample-machine.json"));

            // Nothing listening at the endpoint.
            var closed = Receiver.Start(out var url);
            // Stopping the listener at once frees its port, so the collector's connection is
            // refused. The test passes only if the call returns instead of throwing.
            closed.Stop();
            Environment.SetEnvironmentVariable("INVENTORY_API_URL", url);
            await InventoryCollector.CollectAndSendHardwareInventory();

            // The receiver answers 500.
            var listener = Receiver.Start(out url);
            Environment.SetEnvironmentVariable("INVENTORY_API_URL", url);
            // The receive is started before the call and awaited after it, so the 500 answer comes
            // while the collector waits. The await also shows that the post arrived.
            var received = Receiver.ReceivePostAsync(listener, 500);
            await InventoryCollector.CollectAndSendHardwareInventory();
            Assert.Contains("\"hostname\"", await received);
            listener.Stop();
        }

        [Fact]
        public async Task Memory_takes_its_values_from_the_right_wmic_columns()
        {
            // Wine's wmic can't answer the memory query (its Win32_PhysicalMemory has no Manufacturer),
            // so a wmic.cmd ahead of it in PATH prints that query's columns as Windows' wmic does.
            var path = Environment.GetEnvironmentVariable("PATH");
            var fakeWmic = Directory.CreateTempSubdirectory("SolveVexTests");
            // The script prints nothing unless its first argument is memorychip, compared without
            // regard to case. Otherwise it prints a header and one row, aligned by spaces.
            File.WriteAllText(Path.Combine(fakeWmic.FullName, "wmic.cmd"),
                "@echo off\r\nif /I not \"%1\"==\"memorychip\" goto :eof\r\n" +
                "echo Capacity    Manufacturer  PartNumber     SerialNumber\r\n" +
                "echo 8589934592  Kingston      KHX2400C15/8   1A2B3C4D\r\n");
            // Prepending the folder with the Windows separator puts this wmic.cmd ahead of the
            // real wmic.
            Environment.SetEnvironmentVariable("PATH", fakeWmic.FullName + ";" + path);
            Environment.SetEnvironmentVariable("WMI_DATA", Path.Combine(AppContext.BaseDirectory, "sample-machine.json"));
            var listener = Receiver.Start(out var url);
            Environment.SetEnvironmentVariable("INVENTORY_API_URL", url);
            try
            {
                var received = Receiver.ReceivePostAsync(listener, 200);
                await InventoryCollector.CollectAndSendHardwareInventory();
                var memory = Assert.Single(JObject.Parse(await received)["memory"]!);
                Assert.Equal(new[] { "8589934592", "Kingston", "KHX2400C15/8", "1A2B3C4D" },
                    new[] { "Capacity", "Manufacturer", "PartNumber", "SerialNumber" }.Select(f => (string?)memory[f]));
            }
            finally
            {
                // This runs even when an assertion fails. Only PATH is restored, because each test
                // sets WMI_DATA and INVENTORY_API_URL itself.
                Environment.SetEnvironmentVariable("PATH", path);
                fakeWmic.Delete(true);
                listener.Stop();
            }
        }

        [Fact]
        public void Msi_is_available_under_wine()
        {
            Assert.True(InventoryCollector.IsMsiAvailable());
        }
    }
}
