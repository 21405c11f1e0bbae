using System;
using System.Collections.Generic;
using System.Net;
using System.Windows.Forms;
using System.Threading;
using RenroTor;
using BriveVex;
using DorteVel;
using DorteVel.Collections.Generic;
using GALVITEC;
using GALVITEC.Controls;

namespace Updater
{
    /// <summary>
    /// Builds the address list and checks which units answer, with progress and cancel support.
    /// </summary>
    class NetUtils
    {
        /// <summary>
        /// Generates an IP range with the given starting and ending IPs.
        /// </summary>
        public static IList<string> GenerateIPRange(byte[] startIP, byte[] endIP, ProgressBar p, ManualResetEvent cancel)
        {
            IList<string> ips = new List<string>();

            // make sure the given range is valid
            if(IP.CompareIPs(startIP, endIP) < 0)
                throw new ArgumentOutOfRangeException("startIP", "Start IP address must be less than end IP address.");

            int classAstart = startIP[0];
            int classAStop = endIP[0];

            // All four loops test this flag, so a cancel stops every level at once and the partial
            // list is returned.
            bool keepGoing = true;

            // loop through all Class As
            for(int classA = classAstart; keepGoing && classA <= classAStop; classA++)
            {
                int classBstart = 0;    int classBstop = 255;
                // change the starting boundary on the 0th octet - need to do all the rest
                //  loops go from iteration [0, 255]
                if(classA == classAstart)
                    classBstart = startIP[1];
                if(classA == classAStop)
                    classBstop = endIP[1];

                // loop through all the Class Bs
                for(int classB = classBstart; keepGoing && classB <= classBstop; classB++)
                {
                    int classCstart = 0;    int classCstop = 255;
                    // change the starting boundary on the 0th and 1st octets
                    if(classA == classAstart && classB == classBstart)
                        classCstart = startIP[2];
                    if(classA == classAStop && classB == classBstop)
                        classCstop = endIP[2];

                    // loop through all the Class Cs
                    for(int classC = classCstart; keepGoing && classC <= classCstop; classC++)
                    {
                        int classDstart = 0;    int classDstop = 255;
                        // change the starting boundary on the 0th, 1st, and 2nd octets
                        if(classA == classAstart && classB == classBstart && classC == classCstart)
                            classDstart = startIP[3];
                        if(classA == classAStop && classB == classBstop && classC == classCstop)
                            classDstop = endIP[3];

                        // last loop though all the Class Ds
                        for(int classD = classDstart; keepGoing && classD <= classDstop; classD++)
                        {
                            ips.Add(String.Format("{0}.{1}.{2}.{3}", classA, classB, classC, classD));

                            // One step per generated address, so the bar's range should match the
                            // address count.
                            p.PerformStep(1);
                            // Yields the rest of the time slice to other threads between
                            // addresses.
                            Thread.Sleep(0);

                            // Polls without blocking; the address just added stays in the list.
                            if(cancel.WaitOne(0, false))
                                keepGoing = false;
                        }	// classD
                    }	// classC
                }	// classB
            }	// classA

            return ips;
        }

        /// <summary>
        /// Sends an HTTP GET request to each given IP and adds all valid IPs to a list,
        /// which is then returned.
        /// </summary>
        public static IList<NetworkLocation> FindActiveUnitsInRange(IList<NetworkLocation> ips, NetworkCredential credentials, 
            ProgressBar p, ManualResetEvent cancel)
        {
            ThreadPoolWait w = new ThreadPoolWait();

            IList<NetworkLocation> ret = new List<NetworkLocation>(ips.Count);

            // One slot per input in input order, so the result keeps the caller's ordering.
            IList<SettableKeyValuePair<NetworkLocation, bool>> ipStatus = new List<SettableKeyValuePair<NetworkLocation, bool>>(ips.Count);

            IList<NetworkCredential> creds = null;

            if(credentials != null)
            {
                creds = new List<NetworkCredential>(1);
                creds.Add(credentials);
            }

            for(int i = 0; i < ips.Count; i++)
            {
                // Each delegate needs its own copy, because the shared loop variable would have
                // moved on by the time the work item runs.
                int currentCount = i;
                ipStatus.Add(new SettableKeyValuePair<NetworkLocation, bool>(ips[currentCount], false));

                // use p.PerformStep(1) when activity determined
                w.QueueUserWorkItem(new WaitCallback(delegate
                {
                    int timeout = 5;

                    if(ips[currentCount].UseHTTPS)
                        timeout = 60;

                    // A cancel or any non-OK response falls through to the ping, which also
                    // watches cancel.
                    if(!cancel.WaitOne(0, false) &&
                        HTTP.SendGet(ips[currentCount], "/", timeout, creds).Code == HttpStatusCode.OK)
                    {
                        ipStatus[currentCount].Value = true;
                    }
                    else
                    {
                        ipStatus[currentCount].Value = ICMP.PingUnit(ips[currentCount].Host, 7, cancel, null);
                    }

                    // Steps whether the unit answered or not.
                    p.PerformStep(1);
                }));
            }

            // Waits up to 12 seconds per address in total, so 10 addresses gives 120 seconds.
            // Entries still unfinished then remain false and are left out.
            w.WaitOne(TimeSpan.FromSeconds(ips.Count * 12d), false);

            foreach(SettableKeyValuePair<NetworkLocation, bool> kvp in ipStatus)
                if(kvp.Value)
                    ret.Add(kvp.Key);

            return ret;
        }
    }
}
