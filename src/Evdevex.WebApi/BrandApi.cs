/*
 * Reads the Windows version and network adapter MAC addresses through WMI, then posts them as one
 * JSON record to the brand service together with the caller's software version, id, name and run
 * times. Insert does the WMI work on a thread-pool task and ends by calling PostInsert. PostInsert
 * sends the record through a JsonWebClient whose base address comes from the calssbrand_url app
 * setting. Insert's task does not carry the server's reply, so a completed task does not show
 * whether the record was accepted.
 */
using System;
using System.Configuration;
using System.Management;
using System.Threading.Tasks;

namespace Evdevex.WenApi
{
    public class BrandApiClient
    {
        private readonly JsonWebClient _jsonClient;

        /// <summary>
        /// DefaultCredentials sends the current Windows user's credentials when the server asks for
        /// them.
        /// </summary>
        public BrandApiClient()
        {
            _jsonClient = new JsonWebClient
            {
                Credentials = System.Net.CredentialCache.DefaultCredentials,
                BaseAddress = ConfigurationManager.AppSettings["calssbrand_url"]
            };
        }

        public Task Insert(Version version, int softId, string softName, string start, string end, string time, string reportType)
        {
            // Runs on a thread-pool thread, so an exception from WMI or from the version parsing
            // ends as a faulted task and is not thrown to the caller directly.
            return Task.Run(() =>
            {
                // Packs the version into one integer from the major part, the minor part padded to
                // two digits and the build part padded to at least three digits: 2.3.45 gives
                // "2"+"03"+"045" = 203045. The version therefore needs a build part, because Build
                // is -1 without one and that text does not parse as an integer.
                int softCode = Convert.ToInt32($"{version.Major}{version.Minor:D2}{version.Build:D3}");
                string softNum = version.ToString();

                string selectAllSql = "select * from {0}";
                using ManagementObjectSearcher osSearcher = new ManagementObjectSearcher(string.Format(selectAllSql, "Win32_OperatingSystem"));
                using var osItems = osSearcher.Get();

                int osCode = 0;
                string osNum = string.Empty;
                // Only the first operating system instance is read. If there is none, osCode stays
                // 0 and osNum stays empty.
                foreach (var item in osItems)
                {
                    Version winVersion = new Version(item["Version"].ToString());

                    // Uses the same packing as softCode, and D3 only pads and never cuts digits:
                    // 6.1.7601 gives "6"+"01"+"7601" = 6017601.
                    osCode = Convert.ToInt32($"{winVersion.Major}{winVersion.Minor:D2}{winVersion.Build:D3}");
                    osNum = item["Caption"].ToString();
                    break;
                }

                string mac = string.Empty;
                string etMac = string.Empty;
                string wifiMac = string.Empty;

                using ManagementObjectSearcher adapterSearcher = new ManagementObjectSearcher(string.Format(selectAllSql, "Win32_NetworkAdapter"));
                using var adapters = adapterSearcher.Get();
                // mac keeps the first adapter with a non-blank MAC. etMac keeps the first whose
                // description contains "PCI", and wifiMac the first whose description contains
                // "Wireless" but not "PCI". Both Contains checks are case-sensitive.
                foreach (ManagementObject adapter in adapters)
                {
                    using var adapterObject = adapter;
                    if (adapter["MACAddress"] != null && !string.IsNullOrWhiteSpace(adapter["MACAddress"].ToString()))
                    {
                        if (string.IsNullOrEmpty(mac))
                        {
                            mac = adapter["MACAddress"].ToString();
                        }

                        if (adapter["Description"] != null)
                        {
                            if (adapter["Description"].ToString().Contains("PCI"))
                            {
                                if (string.IsNullOrEmpty(etMac))
                                {
                                    etMac = adapter["MACAddress"].ToString();
                                }
                            }
                            else if (adapter["Description"].ToString().Contains("Wireless"))
                            {
                                if (string.IsNullOrEmpty(wifiMac))
                                {
                                    wifiMac = adapter["MACAddress"].ToString();
                                }
                            }
                        }
                    }
                }

                // When no PCI adapter is found, the first MAC of any kind is sent as the wired
                // address.
                if (string.IsNullOrEmpty(etMac))
                {
                    if (!string.IsNullOrEmpty(mac))
                    {
                        etMac = mac;
                    }
                }

                PostInsert(osCode, osNum,
                    softCode, softId, softName, softNum, wifiMac, etMac, start, end, time, reportType);
            });
        }

        public APIResult<string> PostInsert(int osCode, string osNum, int softCode, int softId,
            string softName, string softNum, string wifiMac, string wiredMac,
            string beginTime, string endTime, string runTime, string reportType)
        {
            // osType, osName and softType are fixed, and the wireless MAC goes out under the name
            // mac. Returns null when the request or the JSON parse fails, because PostJson catches
            // every exception.
            return _jsonClient.PostJson<APIResult<string>>("cloudApi/apiPropagate/info/record/insert", new
            {
                osType = 1,
                osCode,
                osName = "Windows",
                osNum,
                softType = 1,
                softCode,
                softId,
                softName,
                softNum,
                mac = wifiMac,
                wiredMac,
                beginTime,
                endTime,
                runTime,
                reportType
            });
        }

    }
}
