/*
 * Serializable holder for an SSL certificate's subject fields, issuer, validity strings and key
 * identifier bytes.
 */
using System;

namespace Minonex.Services.w3svc
{
	[Serializable]
	public class W3SVCSSLCertificate
	{
		public string City, CommonName, Company, CountryCode, Email, Organization, State, Issuer, ValidFrom, ValidTill;
		public byte[] KeyId;
	}
}
