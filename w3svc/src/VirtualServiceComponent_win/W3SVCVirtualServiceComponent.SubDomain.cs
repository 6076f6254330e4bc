namespace Minonex.Services.w3svc.Backend
{
	public partial class W3SVCVirtualServiceComponent
	{
		// true when the sub-domain's name is free: no site has it, and no domain alias of this site is it
		private bool CheckSubDomain(string fqdn)
		{
			// GetSiteIndex gives -1 when no site has the name. The alias check lists this site's
			// host headers.
			return m_RemoteObject.GetSiteIndex(fqdn) == -1 && !CheckDomainAliasForSubDomain(fqdn);
		}
	}
}
