/*
 * Gathers a Windows machine's hardware and software inventory into one dictionary, serializes it
 * to indented JSON and POSTs it over HTTP. CollectAndSendHardwareInventory is the entry point and
 * calls every other collector once. Hostname, BIOS, CPU and memory come from cmd/wmic text that
 * the Parse methods split into columns. The OS, disks, printers and USB devices come from WMI
 * queries, programs from the registry Uninstall keys, and network adapters from the in-process
 * NetworkInformation API. The only shared state is the static HttpClient used by SendJsonToApi.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace SolveVex
{
    public class InventoryCollector
    {
        // msi.dll
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        // MsiEnumProducts
        public static extern int MsiEnumProducts(int iProductIndex, StringBuilder lpProductBuf);

        /// <summary>
        /// The caller passes the buffer length in through len and reads back the length the call
        /// writes there. CharSet.Auto picks the Unicode entry point on Windows.
        /// </summary>
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        public static extern int MsiGetProductInfo(string product, string property, StringBuilder valueBuf, ref int len);

        /// <summary>
        /// Probes msi.dll by calling MsiGetProductInfo with an empty product code. The returned
        /// status code is ignored, so the result is true whenever the P/Invoke returns at all. It
        /// is false only when the call throws, for example when the DLL or entry point cannot be
        /// loaded.
        /// </summary>
        public static bool IsMsiAvailable()
        {
            try
            {
                // Buffer
                StringBuilder buffer = new StringBuilder(512);
                // The API reads size as the buffer's length in characters, so it must start at the
                // StringBuilder's capacity.
                int size = buffer.Capacity;

                // msi.dll?
                MsiGetProductInfo("", "VersionString", buffer, ref size);

                // success attempt at querying?
                return true;
            }
            catch
            {
                // something wrong with the msi.dll?
                return false;
            }
        }
        // HttpClient
        private static readonly HttpClient client = new HttpClient();

        // method that collects hardware inventory
        public static async Task CollectAndSendHardwareInventory()
        {
            // app version
            string? version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Unknown";
            // GetOSInfo never throws; on any failure it returns "Unknown OS".
            string osInfo = GetOSInfo();

            // Every value is computed eagerly in the order listed. A helper that throws here, such
            // as CollectDiskData or ParseUsbData off Windows, faults the task before anything is
            // sent. "memory" holds an unevaluated Select query that runs only during
            // serialization.
            var hardwareData = new Dictionary<string, object>
        {
            { "version", version },
            { "hostname", ExecuteCommand("hostname") },
            { "os_info", osInfo },
            { "bios", ParseBiosData(ExecuteCommand("wmic bios get serialnumber")) },
            { "cpu", ParseCpuData(ExecuteCommand("wmic cpu get Name,Manufacturer,MaxClockSpeed")) },
            { "memory", ParseMemoryData(ExecuteCommand("wmic memorychip get Capacity,Manufacturer,PartNumber,SerialNumber")) },
            { "disks", CollectDiskData() },
            { "network_adapters", ParseNetworkAdapterData() },
            { "usb_devices", ParseUsbData() },
            { "installed_programs", GetInstalledPrograms() },
            { "installed_printers", GetInstalledPrintersDetails() }
        };

            // Anonymous objects serialize with their property names as JSON keys. The lazy memory
            // query is enumerated here, so a wmic parsing error surfaces on this line.
            string jsonOutput = JsonConvert.SerializeObject(hardwareData, Formatting.Indented);

            // log the JSON output
            Debug.WriteLine(jsonOutput);
            // SendJsonToApi catches its own errors, so this await completes even when the POST
            // fails.
            await SendJsonToApi(jsonOutput);
        }

        // fetch the operating system information
        private static string GetOSInfo()
        {
            try
            {
                string query = "SELECT Caption FROM Win32_OperatingSystem";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    // Returns the Caption of the first instance the query yields; any later
                    // instances are never read.
                    foreach (var os in searcher.Get())
                    {
                        return os["Caption"]?.ToString() ?? "Unknown OS";
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error while fetching OS info: {ex.Message}");
            }
            // Reached when the query throws or yields no rows.
            return "Unknown OS";
        }

        // fetch the list of installed programs
        public static List<Dictionary<string, string>> GetInstalledPrograms()
        {
            var programs = new List<Dictionary<string, string>>();
            Console.WriteLine("Coletando dados do Registro...");
            // The registry scan has no exception handler, so a registry access error propagates to
            // the caller.
            CollectProgramsFromRegistry(programs);
            return programs;
        }

        // collect programs from the registry
        private static void CollectProgramsFromRegistry(List<Dictionary<string, string>> programs)
        {
            // Both the native view and the 32-bit WOW6432Node view under HKLM are read. A program
            // registered in both views is added twice, because nothing removes duplicates.
            string[] subKeys =
            {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
        };

            foreach (var subKey in subKeys)
            {
                // OpenSubKey opens the key read-only and returns null when the path does not
                // exist. That null is skipped on the next line, so a missing view contributes
                // nothing.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(subKey))
                {
                    if (key == null) continue;

                    foreach (string subKeyName in key.GetSubKeyNames())
                    {
                        using (RegistryKey appKey = key.OpenSubKey(subKeyName))
                        {
                            if (appKey == null) continue;

                            // SystemComponent 1?
                            var systemComponent = appKey.GetValue("SystemComponent");
                            // ToString makes the check work for a DWORD 1 as well as the string
                            // "1". Entries flagged this way are left out entirely.
                            if (systemComponent != null && systemComponent.ToString() == "1")
                                continue;

                            string name = appKey.GetValue("DisplayName")?.ToString();
                            string version = appKey.GetValue("DisplayVersion")?.ToString();
                            string publisher = appKey.GetValue("Publisher")?.ToString();
                            // InstallDate is kept as the raw registry string, in whatever format
                            // the installer wrote.
                            string installDate = appKey.GetValue("InstallDate")?.ToString();
                            string installLocation = appKey.GetValue("InstallLocation")?.ToString();
                            string uninstallString = appKey.GetValue("UninstallString")?.ToString();

                            // Subkeys without a DisplayName are skipped. The other five fields
                            // fall back to "Unknown" when absent.
                            if (!string.IsNullOrEmpty(name))
                            {
                                programs.Add(new Dictionary<string, string>
                        {
                            { "Name", name },
                            { "Version", version ?? "Unknown" },
                            { "Publisher", publisher ?? "Unknown" },
                            { "InstallDate", installDate ?? "Unknown" },
                            { "InstallLocation", installLocation ?? "Unknown" },
                            { "UninstallString", uninstallString ?? "Unknown" }
                        });


                            }
                        }
                    }
                }
            }
        }

        // collect details about installed printers
        public static List<Dictionary<string, string>> GetInstalledPrintersDetails()
        {
            var printers = new List<Dictionary<string, string>>();

            try
            {
                // Only the listed properties are loaded: reading one missing from the SELECT throws
                // "Not found", while a listed one without a value comes back null and takes the default.
                string query = "SELECT Name, Description, DriverName, Shared, ShareName, ServerName, PortName, Location, Network, Capabilities FROM Win32_Printer";

                using (var searcher = new ManagementObjectSearcher(query))
                {
                    // Each WMI printer becomes a flat string map. Boolean properties such as
                    // Shared and Network become "True" or "False" through ToString.
                    foreach (ManagementObject printer in searcher.Get())
                    {
                        var printerDetails = new Dictionary<string, string>
                    {
                        { "Name", printer["Name"]?.ToString() ?? "Unknown" },
                        { "Description", printer["Description"]?.ToString() ?? "Unknown" },
                        { "DriverName", printer["DriverName"]?.ToString() ?? "Unknown" },
                        { "Shared", printer["Shared"]?.ToString() ?? "False" },
                        { "ShareName", printer["ShareName"]?.ToString() ?? "None" },
                        { "ServerName", printer["ServerName"]?.ToString() ?? "None" },
                        { "PortName", printer["PortName"]?.ToString() ?? "Unknown" },
                        { "Location", printer["Location"]?.ToString() ?? "Unknown" },
                        { "Network", printer["Network"]?.ToString() ?? "False" },
                        { "Resources", GetPrinterResources(printer) }
                    };

                        printers.Add(printerDetails);
                    }
                }
            }
            catch (Exception ex)
            {
                // When an error occurs partway through, the printers read before it are still
                // returned.
                Console.WriteLine("Error while fetching printer details: " + ex.Message);
            }

            return printers;
        }

        // fetch printer resources from the Capabilities array
        private static string GetPrinterResources(ManagementObject printer)
        {
            // Capabilities is in the SELECT list; when it is null the result is an empty string.
            var resources = new List<string>();

            // Capabilities (device)
            var capabilities = printer["Capabilities"] as Array;

            // WMI hands Capabilities back as an array of numeric codes. Convert.ToInt32 accepts
            // any boxed integral type in it.
            if (capabilities != null)
            {
                foreach (var capability in capabilities)
                {
                    // Converte o valor de Capabilities para inteiro
                    switch (Convert.ToInt32(capability))
                    {
                        // Only four codes are named; every other code yields "Unknown", so the
                        // result may repeat "Unknown", e.g. codes [4,6,7] give "Copies, Unknown,
                        // Unknown".
                        case 4:  // Copies (cópias)
                            resources.Add("Copies");
                            break;
                        case 2:  // Color
                            resources.Add("Color");
                            break;
                        case 3:  // Duplex
                            resources.Add("Duplex");
                            break;
                        case 5:  // Collate
                            resources.Add("Collate");
                            break;
                        default:
                            resources.Add("Unknown");
                            break;
                    }
                }
            }

            // A null or empty Capabilities array gives "", and codes are joined in array order.
            return string.Join(", ", resources);
        }



        // method to send JSON data to an API
        private static async Task SendJsonToApi(string json)
        {
            // Any failure, including network errors or a malformed URL, is only written to Debug
            // output and never rethrown.
            try
            {
                // content for the HTTP request
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // POST request to the API endpoint
                var response = await client.PostAsync(Environment.GetEnvironmentVariable("INVENTORY_API_URL") ?? "https://inventory.example/api/v1/inventory/insert", content);

                // log the response
                string responseString = await response.Content.ReadAsStringAsync();
                // The status code is only logged. A non-success response raises no exception and
                // triggers no retry.
                Debug.WriteLine($"Resposta da API: {response.StatusCode} - {responseString}");
            }
            catch (Exception ex)
            {
                // exceptions
                Debug.WriteLine("Erro ao enviar para API: " + ex.Message);
            }
        }

        // method to execute a command and return the output
        private static string ExecuteCommand(string command)
        {
            // process start
            var processStartInfo = new ProcessStartInfo("cmd.exe", $"/C {command}")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            // The command string is interpreted by cmd /C, so shell syntax in it takes effect.
            // Only standard output is captured; stderr is not redirected. ReadToEnd blocks until
            // the process closes its output.
            using (var process = Process.Start(processStartInfo))
            {
                // A null process yields an empty string. Trim strips the trailing CR/LF and blank
                // lines wmic emits, so the Parse methods see no empty last row.
                return process?.StandardOutput.ReadToEnd()?.Trim() ?? string.Empty;
            }
        }

        // method to parse BIOS data
        private static object ParseBiosData(string rawData) => new { SerialNumber = rawData.Split("\n", StringSplitOptions.RemoveEmptyEntries).Skip(1).FirstOrDefault()?.Trim() };

        // method to parse CPU data
        private static object ParseCpuData(string rawData)
        {
            // Skip(1) drops the wmic header row, and only the first data row is used, so a machine
            // with several processors reports just one. Each row still ends in "\r" after
            // splitting on "\n"; the later Trim calls remove it.
            var cpuLines = rawData.Split("\n", StringSplitOptions.RemoveEmptyEntries).Skip(1);
            // wmic pads columns with spaces, so a run of two spaces serves as the separator; a
            // value containing a double space would split wrongly. Columns come out in
            // alphabetical order (Manufacturer, MaxClockSpeed, Name), not the requested order.
            var parts = cpuLines.FirstOrDefault()?.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries);

            // Indices follow wmic's alphabetical column order. For example, the row "GenuineIntel
            // 2904  Some CPU" gives Manufacturer "GenuineIntel", MaxClockSpeed "2904" and Name
            // "Some CPU". Fewer than three columns leave the missing properties null.
            return new
            {
                Name = parts?.Length > 2 ? parts[2]?.Trim() : null,
                Manufacturer = parts?.Length > 0 ? parts[0]?.Trim() : null,
                MaxClockSpeed = parts?.Length > 1 ? parts[1]?.Trim() : null
            };
        }

        // method to parse memory data
        private static IEnumerable<object> ParseMemoryData(string rawData)
        {
            // After the header is skipped, each remaining line describes one memory module.
            var memoryLines = rawData.Split("\n", StringSplitOptions.RemoveEmptyEntries).Skip(1);
            // Select is deferred, so parsing happens each time the result is enumerated, which
            // here is at serialization.
            return memoryLines.Select(line =>
            {
                // wmic prints the columns in alphabetical order: Capacity, Manufacturer,
                // PartNumber, SerialNumber.
                var parts = line.Split(new[] { "  " }, StringSplitOptions.RemoveEmptyEntries);
                // Capacity stays the raw byte count string that wmic printed; it is not converted
                // or formatted.
                return new
                {
                    PartNumber = parts.Length > 2 ? parts[2]?.Trim() : "Unknown",
                    Capacity = parts[0]?.Trim(),
                    Manufacturer = parts.Length > 1 ? parts[1]?.Trim() : "Unknown",
                    SerialNumber = parts.Length > 3 ? parts[3]?.Trim() : "Unknown"
                };
            });
        }

        // disk data collection
        // method to collect disk data
        public static IEnumerable<object> CollectDiskData()
        {
            // Checked before any WMI access, so non-Windows callers get an exception and no
            // partial data.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                throw new PlatformNotSupportedException("Este método só é suportado no Windows.");

            // Keyed by normalized physical disk DeviceID. Values are typed dynamic so the nested
            // Partitions list of the anonymous object can be reached later at the partition step
            // without naming its type.
            var diskDrives = new Dictionary<string, dynamic>();
            // Maps a partition DeviceID such as "Disk #0, Partition #1" to its owning disk's
            // normalized DeviceID. It must be filled before the logical disk pass, which looks
            // partitions up in it.
            var diskPartitionMap = new Dictionary<string, string>();

            try
            {
                // Physical Disks
                using (var diskSearcher = new ManagementObjectSearcher("SELECT DeviceID, Model, Manufacturer, SerialNumber, Size FROM Win32_DiskDrive"))
                {
                    foreach (var disk in diskSearcher.Get())
                    {
                        // Normalizing the key lets association paths match it later. For example,
                        // "\\.\PHYSICALDRIVE0" becomes "\.\PHYSICALDRIVE0".
                        string deviceID = NormalizeDeviceID(disk["DeviceID"]?.ToString());

                        if (!string.IsNullOrEmpty(deviceID))
                        {
                            // A repeated DeviceID replaces the earlier entry. A missing Size
                            // becomes 0.
                            diskDrives[deviceID] = new
                            {
                                Model = disk["Model"]?.ToString() ?? "Unknown",
                                Manufacturer = disk["Manufacturer"]?.ToString() ?? "Unknown",
                                SerialNumber = disk["SerialNumber"]?.ToString() ?? "Unknown",
                                Size = disk["Size"] != null ? Convert.ToUInt64(disk["Size"]) : 0,
                                Partitions = new List<dynamic>()
                            };
                            Console.WriteLine("Disco encontrado: " + deviceID);
                        }
                    }

                    // Physical Disk to Partition
                    using (var partitionSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDriveToDiskPartition"))
                    {
                        foreach (var relation in partitionSearcher.Get())
                        {
                            // The quoted key in an association path carries escaped backslashes,
                            // such as \\\\.\\PHYSICALDRIVE0. ExtractDeviceID's normalization turns
                            // it into \\.\PHYSICALDRIVE0, and this second NormalizeDeviceID call
                            // reduces it to \.\PHYSICALDRIVE0. That is the same form as the keys
                            // written at the first step.
                            string diskDeviceID = NormalizeDeviceID(ExtractDeviceID(relation["Antecedent"]?.ToString()));
                            string partitionDeviceID = ExtractDeviceID(relation["Dependent"]?.ToString());

                            if (!string.IsNullOrEmpty(diskDeviceID) && !string.IsNullOrEmpty(partitionDeviceID))
                            {
                                // If a partition appears in several relations, the last one wins.
                                diskPartitionMap[partitionDeviceID] = diskDeviceID;
                                Console.WriteLine("Relação Disco-Partição: " + diskDeviceID + " -> " + partitionDeviceID);
                            }
                        }

                        // Logical Disk to Partition
                        using (var logicalPartitionSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDiskToPartition"))
                        {
                            foreach (var partitionRelation in logicalPartitionSearcher.Get())
                            {
                                string partitionDeviceID = ExtractDeviceID(partitionRelation["Antecedent"]?.ToString());
                                string logicalDiskDeviceID = ExtractDeviceID(partitionRelation["Dependent"]?.ToString());

                                if (!string.IsNullOrEmpty(partitionDeviceID) && !string.IsNullOrEmpty(logicalDiskDeviceID))
                                {
                                    Console.WriteLine("Relação Partição-Disco Lógico: " + partitionDeviceID + " -> " + logicalDiskDeviceID);
                                    // An unmapped partition yields null, which NormalizeDeviceID
                                    // turns into "", so the logical disk is skipped without a
                                    // message. Normalizing an already normalized ID such as
                                    // "\.\PHYSICALDRIVE0" leaves it unchanged.
                                    string diskDeviceID = NormalizeDeviceID(diskPartitionMap.TryGetValue(partitionDeviceID, out var foundDiskID) ? foundDiskID : null);

                                    if (!string.IsNullOrEmpty(diskDeviceID))
                                    {
                                        if (diskDrives.ContainsKey(diskDeviceID))
                                        {
                                            // Escapes backslashes and single quotes for the WQL
                                            // string literal. A typical ID such as "C:" passes
                                            // through unchanged.
                                            string escapedLogicalDiskID = logicalDiskDeviceID.Replace("\\", "\\\\").Replace("'", "\\'");
                                            // DriveType=3 limits results to local fixed disks, so
                                            // removable or network drives mapped to a partition
                                            // add nothing.
                                            using (var logicalDiskSearcher = new ManagementObjectSearcher(
                                                "SELECT DeviceID, Name, Size, FreeSpace FROM Win32_LogicalDisk WHERE DeviceID='" + escapedLogicalDiskID + "' AND DriveType=3") )
                                            {
                                                foreach (var logicalDiskPartition in logicalDiskSearcher.Get())
                                                {
                                                    // This entry's DeviceID is the parent disk's ID, not
                                                    // the logical disk's; the drive letter is in Name.
                                                    // Size and FreeSpace are in bytes, and each is 0
                                                    // when absent.
                                                    diskDrives[diskDeviceID].Partitions.Add(new
                                                    {
                                                        DeviceID = diskDeviceID,
                                                        Name = logicalDiskPartition["Name"]?.ToString() ?? "Unknown",
                                                        Size = logicalDiskPartition["Size"] != null ? Convert.ToUInt64(logicalDiskPartition["Size"]) : 0,
                                                        FreeSpace = logicalDiskPartition["FreeSpace"] != null ? Convert.ToUInt64(logicalDiskPartition["FreeSpace"]) : 0
                                                    });

                                                    Console.WriteLine("Partição adicionada: " + logicalDiskDeviceID + " em " + diskDeviceID);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            Console.WriteLine($"Disco não encontrado para a partição: {partitionDeviceID} (ID formatado: {diskDeviceID})");
                                        }
                                    }
                                }

                            }
                        }
                    }
                }
            }
            catch (ManagementException ex)
            {
                // Only ManagementException is caught here, and disks found before it are still
                // returned. Other exception types propagate to the caller.
                Console.WriteLine("Erro ao consultar dados do disco: " + ex.Message);
            }

            // Returns the dictionary's live Values view. Each disk's Partitions list is empty when
            // no local fixed drive was matched to it.
            return diskDrives.Values;
        }

        // normalize device ID
        private static string NormalizeDeviceID(string deviceID)
        {
            // Null or empty input becomes "", which every caller treats as "no ID".
            if (string.IsNullOrEmpty(deviceID)) return string.Empty;
            // First collapses a leading device prefix, then halves each remaining doubled
            // backslash. For example, \\\\.\\PHYSICALDRIVE0 becomes \\.\PHYSICALDRIVE0, and one
            // more call gives \.\PHYSICALDRIVE0.
            return deviceID.Replace(@"\\.\", @"\.\").Replace(@"\\", @"\");
        }

        // extract device ID from WMI path
        private static string ExtractDeviceID(string wmiPath)
        {
            if (string.IsNullOrEmpty(wmiPath)) return string.Empty;
            // Takes the text between the first pair of double quotes. A path with no quote gives
            // one part and so returns "".
            string[] parts = wmiPath.Split('"');
            return parts.Length > 1 ? NormalizeDeviceID(parts[1]) : string.Empty;
        }

        // Format bytes to a human-readable format
        private static string FormatBytes(string bytes)
        {
            // Non-numeric input, or a value outside the long range, gives "Unknown".
            if (long.TryParse(bytes, out long byteCount))
            {
                string[] sizeSuffixes = { "B", "KB", "MB", "GB", "TB" };
                double len = byteCount;
                int order = 0;
                // Divides by 1024 until the value is below 1024 or the largest suffix is reached.
                // For example, "1536" gives 1.5 and "1.5 KB". Values of 1024 TB or more stay in
                // TB.
                while (len >= 1024 && order < sizeSuffixes.Length - 1)
                {
                    order++;
                    len /= 1024;
                }
                return $"{len:0.##} {sizeSuffixes[order]}";
            }
            return "Unknown";
        }


        // method to parse network adapter data
        private static IEnumerable<object> ParseNetworkAdapterData()
        {
            var networkAdapters = new List<object>();

            // Every interface the OS reports is included, whatever its type or operational status.
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                var ipProperties = ni.GetIPProperties();
                var adapterData = new
                {
                    Description = ni.Description,
                    MacAddress = ni.GetPhysicalAddress().ToString(),
                    IPAddresses = new List<string>(),
                    SubnetMasks = new List<string>(),
                    DefaultIPGateways = new List<string>()
                };

                // IP addresses
                foreach (var ip in ipProperties.UnicastAddresses)
                {
                    adapterData.IPAddresses.Add(ip.Address.ToString());
                    // Exactly one mask is added per address, so IPAddresses[i] and SubnetMasks[i]
                    // always belong together.
                    adapterData.SubnetMasks.Add(ip.IPv4Mask.ToString()); // subnet mask
                }

                // IP gateways
                foreach (var gateway in ipProperties.GatewayAddresses)
                {
                    adapterData.DefaultIPGateways.Add(gateway.Address.ToString());
                }

                networkAdapters.Add(adapterData);
            }

            return networkAdapters;
        }


        // method to parse USB data
        private static IEnumerable<object> ParseUsbData()
        {
            var usbDevices = new List<object>();

            // Unlike CollectDiskData, the platform check here comes after the list is created, but
            // off Windows it still throws instead of returning empty.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                try
                {
                    // In WQL, "\\" inside a string literal stands for one backslash, so the LIKE
                    // pattern keeps only device IDs starting with USB\ and belonging to the listed
                    // classes.
                    string query = @"SELECT DeviceID, Name, Manufacturer, Description, PNPClass
                                    FROM Win32_PnPEntity
                                    WHERE (PNPClass = 'USB' OR
                                           PNPClass = 'DiskDrive' OR
                                           PNPClass = 'Mouse' OR
                                           PNPClass = 'Keyboard' OR
                                           PNPClass = 'HIDClass' OR
                                           PNPClass = 'Image' OR
                                           PNPClass = 'Media' OR
                                           PNPClass = 'Printer' OR
                                           PNPClass = 'Net')
                                    AND DeviceID LIKE 'USB\\%'
                                    AND Name IS NOT NULL";

                    using (var searcher = new ManagementObjectSearcher(query))
                    {
                        foreach (ManagementObject device in searcher.Get())
                        {
                            var deviceId = device["DeviceID"]?.ToString() ?? "";
                            var name = device["Name"]?.ToString() ?? "";
                            var manufacturer = device["Manufacturer"]?.ToString() ?? "Unknown";

                            // filter out unwanted devices
                            if (string.IsNullOrWhiteSpace(name) ||
                                name.Contains("USB Root Hub", StringComparison.OrdinalIgnoreCase) ||
                                name.Contains("USB Hub", StringComparison.OrdinalIgnoreCase) ||
                                name.Contains("Composite Device", StringComparison.OrdinalIgnoreCase) ||
                                name.Contains("Generic USB Hub", StringComparison.OrdinalIgnoreCase) ||
                                deviceId.Contains("ROOT_HUB", StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            usbDevices.Add(new
                            {
                                DeviceID = deviceId,
                                Manufacturer = manufacturer,
                                Name = name,
                                Description = device["Description"]?.ToString() ?? "Unknown",
                                DeviceType = device["PNPClass"]?.ToString() ?? "Unknown"
                            });
                        }

                        // ordena pelo DeviceID
                        usbDevices = usbDevices.OrderBy(d => ((dynamic)d).DeviceID).ToList();
                    }
                }
                catch (Exception ex)
                {
                    // An error during enumeration returns the devices collected so far, unsorted,
                    // because the sort runs only after the loop finishes.
                    Console.WriteLine("Error collecting USB devices: " + ex.Message);
                }
            }
            else
            {
                throw new PlatformNotSupportedException("Este método só é suportado no Windows.");
            }

            return usbDevices;
        }

    }
}
