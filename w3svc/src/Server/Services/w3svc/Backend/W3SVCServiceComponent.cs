/*
 * Adds and removes parked domains on a remote IIS site and keeps the DNS zone for each one in step
 * with it. Each public operation first picks the w3svc backend for the named server, then resolves
 * the parking site's index and IP address from its first host header. It adds or removes the bare
 * and www host headers for the domain, undoing the first header if the second fails. Only after
 * the headers succeed does it edit the comma-separated list in config and create or delete the DNS
 * zone through dnscmd.
 */
using System;
using System.Runtime.Remoting;
using System.Text.RegularExpressions;
using System.DirectoryServices;
using System.Collections;
using Minonex.WVH;
using Minonex.WVH.ServiceBackendPlugin;
using Minonex.Lib.WVH;
using Minonex.Lib.Backend;
using Minonex.Services.w3svc;

namespace Minonex.Services.w3svc.Backend
{
	public class W3SVCServiceComponent : ServiceComponent
	{
		private W3SvcSCConfig config = null;
		protected Minonex.Services.w3svc.w3svcRemotingInterface m_RemoteObject;
		/// <summary>
		/// Returns its argument unchanged, so message IDs and format strings are logged exactly as
		/// written.
		/// </summary>
		public static string Localize(string str)
		{
			return str;
		}
		
		public W3SVCServiceComponent(ServiceComponentData data, IService service)
			:base(data)
		{
		}

		/// <summary>
		/// Must run before any m_RemoteObject call, because every public method sets the backend
		/// again from its own servername argument. In appliance mode the backend runs in-process.
		/// Otherwise it is a .NET Remoting proxy for port 19638, and nothing connects until the
		/// first call is made.
		/// </summary>
		private void SetRemoteObject(string Server)
		{
			if (Minonex.WVH.Constants.APPLIANCE_MODE == true)
			{	
				m_RemoteObject = new Minonex.Services.w3svc.w3svcBackendServer();
				return;
			}

			m_RemoteObject = 
				(Minonex.Services.w3svc.w3svcRemotingInterface)Activator.GetObject(
				typeof(Minonex.Services.w3svc.w3svcRemotingInterface), 
				"tcp://" + Server + ":19638/w3svc");
		}
		
		[SvcMethod(UpdateMode.UNIFY)]
		public void AddParkedDomain(string servername, string pdhname, 
						string domainname, string WorkingDomain)
		{
			bool AddSuccess = false;
			string binding1 = null;
			string binding2 = null;
			string siteip = null;
			int index = 0;
			int found = 0;

			SetRemoteObject(servername);
			ActionLog.Info(string.Format(Localize("AddParkedDomain:: PDH:{0},Server:{1},Domain:{2}"), pdhname, servername, domainname));
			
			try
			{
				ActionLog.Info(Localize("MSGID_WVH_773D075"));	
				// List entries have the form server:pdh:domain:working, so searching for ':' +
				// domain + ':' matches only the third field. For example, "example.com" is found
				// in "s1:pdh1:example.com:wd" but not in "s1:pdh1:myexample.com:wd".
				if (config.ParkedDomainList != null && config.ParkedDomainList != "")
				{
					found = config.ParkedDomainList.IndexOf(':' + domainname + ':');
					if (found != -1)
					{
						ActionLog.Err(Localize("MSGID_WVH_2F27CD9F"));
						throw new Minonex.WVH.CatchAllW3SvcException(Localize("MSGID_WVH_238BF3EF"));
					}
				}
				index = m_RemoteObject.GetSiteIndex(pdhname);
				if (index == -1)
				{
					ActionLog.Err(String.Format(Localize("MSGID_WVH_BA3C43E"), pdhname));	
					throw new Minonex.WVH.CatchAllW3SvcException(Localize("MSGID_WVH_227FBB62"));
				}
				_getbindings(index, domainname, ref binding1, ref binding2, ref siteip);	
				m_RemoteObject.AddHostHeader(index, siteip, binding1);
				// Set between the two adds so that the catch removes the bare-domain header only
				// if it was actually added.
				AddSuccess = true;
				m_RemoteObject.AddHostHeader(index, siteip, binding2);
			}
			catch (Exception exc)
			{
				ActionLog.Err(string.Format(Localize("Failed to add parked domain. Reason : {0}"), exc.Message));
				if (AddSuccess == true)
					m_RemoteObject.RemoveHostHeader(index, siteip, binding1);
				// Walks to the innermost exception so the caller sees the root message rather than
				// a remoting or wrapper message.
				while (exc != null && exc.InnerException != null)
					exc = exc.InnerException;
				throw new CatchAllW3SvcException(exc.Message);
			}

			// Runs only when both headers were added, because the catch always rethrows. An empty
			// or null list becomes a single entry, and otherwise the entry is appended after a
			// comma.
			if (config.ParkedDomainList == "" || config.ParkedDomainList == null)
				config.ParkedDomainList = servername + ":" + pdhname + ":" + domainname + ":" + WorkingDomain; 
			else 
				config.ParkedDomainList = config.ParkedDomainList + "," + servername + ":" + pdhname + ":" + domainname + ":" + WorkingDomain;
			// Zone creation comes after the list update, and an unsafe name only logs an error, so
			// the domain stays recorded even when no zone is made.
			AddDNSZone(domainname, siteip);
			ActionLog.Info(string.Format(Localize("AddParkedDomain:: PDList: {0}"), 
				config.ParkedDomainList));
		}

		[SvcMethod(UpdateMode.UNIFY)]
		public void RemoveParkedDomain(string servername, string pdhname, 
			string domainname, string WorkingDomain)
		{
			bool RemoveSuccess = false;
			string binding1 = null;
			string binding2 = null;
			string siteip = null;
			int index = 0;

			SetRemoteObject(servername);
			// Must match the text AddParkedDomain stored exactly, including WorkingDomain, or the
			// Replace below removes nothing.
			string removename = servername + ":" + pdhname + ":" + domainname + ":" + WorkingDomain;		
			ActionLog.Info(string.Format(Localize("RemoveParkedDomain:: Before remove - PDList: {0}"), 
				config.ParkedDomainList));
			try
			{
				ActionLog.Info(Localize("MSGID_WVH_2AA0C5B3"));	
				index = m_RemoteObject.GetSiteIndex(pdhname);
				if (index == -1)
				{
					ActionLog.Err(String.Format(Localize("MSGID_WVH_BA3C43E"), pdhname));	
					throw new Minonex.WVH.CatchAllW3SvcException(Localize("MSGID_WVH_227FBB62"));
				}
				_getbindings(index, domainname, ref binding1, ref binding2, ref siteip);	
				m_RemoteObject.RemoveHostHeader(index, siteip, binding1);
				RemoveSuccess = true;
				m_RemoteObject.RemoveHostHeader(index, siteip, binding2);
			}
			catch (Exception exc)
			{
				ActionLog.Err(string.Format(Localize("Failed to remove parked domain. Reason : {0}"), exc.Message));
				if (RemoveSuccess == true)
					m_RemoteObject.AddHostHeader(index, siteip, binding1);
				throw new CatchAllW3SvcException(exc.Message);
			}

			// Removing the entry text leaves a stray comma. For example, "a,b,c" minus "b" gives
			// "a,,c", which becomes "a,c". Minus "a" it gives ",b,c", which is trimmed to "b,c".
			// Minus "c" it gives "a,b,", which becomes "a,b".
			config.ParkedDomainList = config.ParkedDomainList.Replace(removename,"");
			if(config.ParkedDomainList.StartsWith(","))
				config.ParkedDomainList = config.ParkedDomainList.Trim(new char[]{','});
			else if(config.ParkedDomainList.EndsWith(","))
				config.ParkedDomainList = config.ParkedDomainList.TrimEnd(new char[]{','});
			else
				config.ParkedDomainList = config.ParkedDomainList.Replace(",,", ",");
			DeleteDNSZone(domainname);
			ActionLog.Info(string.Format(Localize("RemoveParkedDomain:: PDList: {0}"),config.ParkedDomainList));
		} // remove PD

		[SvcMethod(UpdateMode.UNIFY)]
		public EDictionary ListParkedDomains(string WorkingDomain)
		{
			Hashtable parkedDomains = new Hashtable();
			try
			{
				if (config.ParkedDomainList != "" && config.ParkedDomainList != null)
				{
					// Keys in the result are consecutive from 0 over matching entries only. The
					// log uses the entry's position in the full list instead.
					string[] PD = config.ParkedDomainList.Split(',');
					int arrayCount = 0;
					for (int i = 0; i < PD.Length; i++)
					{
						if (CheckWorkingDomain(PD[i], WorkingDomain))
						{
							parkedDomains.Add(arrayCount, PD[i]);
							ActionLog.Info(string.Format(Localize("PD{0} : {1}"), i.ToString(), PD[i]));
							arrayCount++;
						}
					}
				}
			}
			catch (Exception exc)
			{
				ActionLog.Err(Localize("MSGID_WVH_1B8E4D87"));
				throw new CatchAllW3SvcException(exc.Message);
			}
			return (EDictionary)parkedDomains;
		}

		private bool CheckWorkingDomain(string pd, string workingdomain)
		{
			// Compares the fourth colon-separated field, the WorkingDomain stored by
			// AddParkedDomain. An entry with fewer than four fields throws, and ListParkedDomains
			// wraps that as CatchAllW3SvcException.
			string[] fields = pd.Split(':');
			if (fields[3] == workingdomain)
				return true;
			else 
				return false;
		}
		
		private void _getbindings(int index, string domainname, 
					  ref string binding1, ref string binding2, ref string siteip)
		{
			Minonex.Services.w3svc.HostHeaderInfo hosthdr = null;
			ActionLog.Info("Index : {0}", index.ToString());
			ArrayList bindings = m_RemoteObject.ListHostHeader(index, "", true);
			hosthdr = new Minonex.Services.w3svc.HostHeaderInfo((string)bindings[0]);
			siteip = hosthdr.IP;
			binding1 = siteip + ":80:" + domainname;
			binding2 = siteip + ":80:www." + domainname;  // www header is added by default
		}

		/// <summary>
		/// Accepts a letter, digit or underscore followed by any mix of those, dots and hyphens.
		/// Null and empty strings fail, which keeps spaces and option switches out of the dnscmd
		/// command line.
		/// </summary>
		private static bool IsSafeZoneName(string zoneName)
		{
			return zoneName != null && Regex.IsMatch(zoneName, @"^[A-Za-z0-9_][A-Za-z0-9_.\-]*$");
		}

		/// <summary>
		/// Runs dnscmd against the local DNS server ("."): it creates the primary zone, rewrites
		/// its SOA, deletes and then re-adds the NS record for this server's FQDN, and adds A
		/// records for the apex and www that point at the site IP. Each step depends on the zone
		/// created in the first one.
		/// </summary>
		private void AddDNSZone(string ZoneName, string IP)
		{
			if (!IsSafeZoneName(ZoneName))
			{
				ActionLog.Err(string.Format(Localize("Invalid zone name: {0}"), ZoneName));
				return;
			}

			string DNSCmdPath = RegistryManager.GetValue(Microsoft.Win32.Registry.LocalMachine,
					@"Software\Minonex\WEBppliance", "InstallPath") + @"\util\dnscmd.exe";
			string FQDN = RegistryManager.GetValue(Microsoft.Win32.Registry.LocalMachine,
					@"Software\Minonex\WEBppliance", "ServerFQDN");
			string command, output;
			string[] split;

			command = @". /ZoneAdd " + ZoneName+ " /Primary /file " + ZoneName + ".dns";
			Execute(DNSCmdPath, command);

			// The SOA that the new zone receives is read back here. The fifth space-separated
			// token of the output is reused in the RecordAdd below, which then passes serial 1,
			// refresh 900, retry 600, expire 86400 and minimum TTL 3600.
			command = @". /enumrecords " + ZoneName + @" . /type SOA";
			output = Execute(DNSCmdPath, command);
			split = output.Split(' ');
			command = @". /RecordAdd " + ZoneName + @" . SOA " + FQDN +  " " + split[4] + " 1 900 600 86400 3600";
			Execute(DNSCmdPath, command);

			command = ". /RecordDelete " + ZoneName + @" . NS " + FQDN +" /f";
			Execute(DNSCmdPath, command);

			command = @". /recordadd " + ZoneName + @" . NS " + FQDN;
			Execute(DNSCmdPath, command);

			// The apex and www A records mirror the two host headers that AddParkedDomain added to
			// the site.
			command = @". /RecordAdd " + ZoneName + @" . A " + IP;
			Execute(DNSCmdPath, command);

			command = @". /RecordAdd " + ZoneName + @" www A " + IP;
			Execute(DNSCmdPath, command);
		}

		private void DeleteDNSZone(string ZoneName)
		{
			if (!IsSafeZoneName(ZoneName))
			{
				ActionLog.Err(string.Format(Localize("Invalid zone name: {0}"), ZoneName));
				return;
			}

			string DNSCmdPath = RegistryManager.GetValue(Microsoft.Win32.Registry.LocalMachine,
					@"Software\Minonex\WEBppliance", "InstallPath") + @"\util\dnscmd.exe";
			string FQDN = RegistryManager.GetValue(Microsoft.Win32.Registry.LocalMachine,
					@"Software\Minonex\WEBppliance", "ServerFQDN");

			string command;

			// /f deletes the zone without asking for confirmation.
			command = @". /ZoneDelete " + ZoneName + @" /f";
			Execute(DNSCmdPath, command);
		}
		
	}
}
