/*
 * Builds a shared map from host name to IPv4 address with reverse DNS lookups run as thread-pool
 * tasks, and reports when that map is stale. GetAllKnownIp looks up each address listed in the arp
 * -a output, while StartGetAllIp sweeps every address that shares its first two octets with an
 * active, non-loopback IPv4 interface address. Both set _lastSearchTime and clear _done at the
 * start, and task continuations set _done again once the lookups finish. GetIp reads the map under
 * _ipLock, and IsIpOutdate combines elapsed time with _done so callers start a new search only
 * after the previous one has ended.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;

namespace EvnoTec.NLAT.Utils
{
    public class IPHelper
    {
        static object _ipLock = new object();
        /// <summary>
        /// Keyed by host name, so when several addresses resolve to the same name, the lookup that
        /// finishes last decides the stored address.
        /// </summary>
        static Dictionary<String, String> _dictIpHost = new Dictionary<String, String>();
        static DateTime _lastSearchTime = DateTime.Now;
        static bool _done = true;
        /// <summary>
        /// Interface searches still running, plus one while StartGetAllIp is queuing them.
        /// </summary>
        static int _pendingSearches = 0;

        public static void GetAllKnownIp()
        {
            _lastSearchTime = DateTime.Now;
            _done = false;

            string resultString = CmdHelper.Cmd("arp", "-a");
            Regex mPattern = new Regex(@"(\d+\.\d+\.\d+\.\d+)\s+([\da-fA-F]{2}(-[\da-fA-F]{2}){5})");
            MatchCollection mc = mPattern.Matches(resultString);

            // With no matches there is nothing to wait for, so the search is done at once.
            if (mc.Count == 0)
            {
                _done = true;
                return;
            }

            List<Task> taskList = new List<Task>();
            foreach (Match m in mc)
            {
                string ipAddress = m.Groups[1].Value;
                Task t = Task.Factory.StartNew(() => IPHelper.GetHostName(ipAddress));
                taskList.Add(t);
            }

            Task.Factory.ContinueWhenAll(taskList.ToArray(), completedTasks =>
            {
                _done = true;
            }
            );
        }

        public static void StartGetAllIp()
        {
            _lastSearchTime = DateTime.Now;
            _done = false;
            Interlocked.Increment(ref _pendingSearches);

            NetworkInterface[] fNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface adapter in fNetworkInterfaces)
            {
                if (adapter.OperationalStatus != OperationalStatus.Up ||
                    adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;     //只显示正常转台的物理网卡信息

                IPInterfaceProperties adapterProperties = adapter.GetIPProperties();
                foreach (UnicastIPAddressInformation uip in adapterProperties.UnicastAddresses)
                {
                    if (uip.Address.AddressFamily != AddressFamily.InterNetwork)
                        continue;

                    string ipString = uip.Address.ToString();
                    string[] octets = ipString.Split(new char[] { '.' });
                    if (octets.Length < 2) continue;

                    String baseIp = octets[0] + "." + octets[1] + ".{0}.{1}";
                    SearchIP(baseIp);
                }
            }

            // The last search to finish marks the whole search done; with none it is done here.
            if (Interlocked.Decrement(ref _pendingSearches) == 0) _done = true;
        }

        /// <summary>
        /// Returns the address last recorded for host, or an empty string if that name has not been
        /// resolved; the default dictionary comparer makes the match case-sensitive.
        /// </summary>
        public static String GetIp(String host)
        {
            String rtn;

            lock (_ipLock)
            {
                if (_dictIpHost.ContainsKey(host))
                {
                    rtn = _dictIpHost[host];
                }
                else
                {
                    rtn = "";
                }
            }

            return rtn;
        }

        /// <summary>
        /// True only when at least gap hours have passed since the last search started and no
        /// search is still running; with the default gap of 2, a finished search begun 90 minutes
        /// ago still gives false.
        /// </summary>
        public static bool IsIpOutdate(int gap = 2)
        {
            TimeSpan timeSpan = DateTime.Now - _lastSearchTime;
            return timeSpan.TotalHours >= gap && _done;
        }

        #region Helpers

        /// <summary>
        /// Queues one lookup per address from x.y.1.1 to x.y.255.255, that is 255 × 255 = 65,025
        /// tasks for each interface address, and counts itself in _pendingSearches until all of
        /// them complete.
        /// </summary>
        private static void SearchIP(String baseIp)
        {
            Interlocked.Increment(ref _pendingSearches);
            List<Task> taskList = new List<Task>();
            for (int i = 1; i <= 255; i++)
            {
                for (int j = 1; j <= 255; j++)
                {
                    String ip = String.Format(baseIp, i, j);
                    Task t = Task.Factory.StartNew(() => IPHelper.GetHostName(ip));
                    taskList.Add(t);
                }
            }

            Task.Factory.ContinueWhenAll(taskList.ToArray(), completedTasks =>
            {
                if (Interlocked.Decrement(ref _pendingSearches) == 0) _done = true;
            }
            );
        }

        /// <summary>
        /// Reverse-resolves one address and records the name that comes back; a SocketException is
        /// swallowed so unresolved addresses are skipped, and any other exception leaves the task
        /// faulted, which ContinueWhenAll still treats as finished.
        /// </summary>
        private static void GetHostName(String ipAddress)
        {
            try
            {
                IPHostEntry entry = Dns.GetHostEntry(ipAddress);
                string host = entry.HostName;

                lock (_ipLock)
                {
                    if (_dictIpHost.ContainsKey(host))
                    {
                        _dictIpHost[host] = ipAddress;
                    }
                    else
                    {
                        _dictIpHost.Add(host, ipAddress);
                    }
                }
            }
            catch (SocketException)
            {
            }
        }

        #endregion Helpers
    }
}
