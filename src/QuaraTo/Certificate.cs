/*
 * Holds the subject, alternative-name and validity values for one certificate, read and written
 * through Get/Set method pairs. Either constructor can create it: the parameterless one leaves
 * every field empty except the default key size, and the full one fills every field at once. All
 * setters store their argument and return true, except SetKeySize, which can refuse a value.
 * CheckForCompleteEntry reports whether the filename, common name and country are present.
 */
namespace QuaraTo
{
	class Certificate
	{
		private string filename;
		private int keySize;
		private string commonName;
		private string country;
		private string stateOrProvince;
		private string locality;
		private string organization;
		private string organizationalUnit;
		private long validityPeriodStart;
		private long validityPeriodEnd;
		private string contactEmailAddress;
		private string uriName;
		private string dnsName;
		private string ipAddress;
		
		/// <summary>
		/// String fields start as null and validity fields as 0, so CheckForCompleteEntry returns
		/// false until the filename, common name and country are set.
		/// </summary>
		public Certificate()
		{
			keySize = Globals._certDefaultKeySize;
		}

		/// <summary>
		/// Assigns iKeySize directly, so the size check in SetKeySize does not apply here and any
		/// integer is stored.
		/// </summary>
		public Certificate(string sFilename,
		                   int iKeySize,
		                   string sCommonName,
		                   string sCountry,
		                   string sState,
		                   string sLocality,
		                   string sOrg,
		                   string sOrgUnit,
		                   long lValidityStart,
		                   long lValidityEnd,
		                   string sEmail,
		                   string sUriName,
		                   string sDnsName,
		                   string sIpAddress)
		{
			this.filename = sFilename;
			this.keySize = iKeySize;
			this.commonName = sCommonName;
			this.country = sCountry;
			this.stateOrProvince = sState;
			this.locality = sLocality;
			this.organization = sOrg;
			this.organizationalUnit = sOrgUnit;
			this.validityPeriodStart = lValidityStart;
			this.validityPeriodEnd = lValidityEnd;
			this.contactEmailAddress = sEmail;
			this.uriName = sUriName;
			this.dnsName = sDnsName;
			this.ipAddress = sIpAddress;
		}
		
		public string GetFileName()
		{
			return this.filename;
		}

		/// <summary>
		/// Setters other than SetKeySize store their argument unchanged, null included, and return
		/// true unconditionally.
		/// </summary>
		public bool SetFileName(string sFileName)
		{
			this.filename = sFileName;
			return true;
		}
		
		public int GetKeySize()
		{
			return this.keySize;
		}

		/// <summary>
		/// Accepts only 1024, 2048 or 4096. For example, 3072 returns false and the previous size
		/// is kept.
		/// </summary>
		public bool SetKeySize(int iKeySize)
		{
			if (iKeySize == 1024 || iKeySize == 2048 || iKeySize == 4096)
			{
				this.keySize = iKeySize;
				return true;
			}

			return false;
		}
		
		public string GetCommonName()
		{
			return this.commonName;
		}

		public bool SetCommonName(string sCommonName)
		{
			this.commonName = sCommonName;
			return true;
		}
		
		public string GetCountry()
		{
			return this.country;
		}

		public bool SetCountry(string sCountry)
		{
			this.country = sCountry;
			return true;
		}
		
		public string GetStateOrProvince()
		{
			return this.stateOrProvince;
		}

		public bool SetStateOrProvince(string sStateOrProvince)
		{
			this.stateOrProvince = sStateOrProvince;
			return true;
		}
		
		public string GetLocality()
		{
			return this.locality;
		}

		public bool SetLocality(string sLocality)
		{
			this.locality = sLocality;
			return true;
		}
		
		public string GetOrganization()
		{
			return this.organization;
		}

		public bool SetOrganization(string sOrganization)
		{
			this.organization = sOrganization;
			return true;
		}
		
		public string GetOrganizationalUnit()
		{
			return this.organizationalUnit;
		}

		public bool SetOrganizationalUnit(string sOrganizationalUnit)
		{
			this.organizationalUnit = sOrganizationalUnit;
			return true;
		}
		
		public long GetValidityPeriodStart()
		{
			return this.validityPeriodStart;
		}

		public bool SetValidityPeriodStart(long lValidityPeriodStart)
		{
			this.validityPeriodStart = lValidityPeriodStart;
			return true;
		}
		
		public long GetValidityPeriodEnd()
		{
			return this.validityPeriodEnd;
		}

		public bool SetValidityPeriodEnd(long lValidityPeriodEnd)
		{
			this.validityPeriodEnd = lValidityPeriodEnd;
			return true;
		}
		
		public string GetContactEmailAddress()
		{
			return this.contactEmailAddress;
		}

		public bool SetContactEmailAddress(string sContactEmailAddress)
		{
			this.contactEmailAddress = sContactEmailAddress;
			return true;
		}
		
		public string GetURIName()
		{
			return this.uriName;
		}

		public bool SetURIName(string sUriName)
		{
			this.uriName = sUriName;
			return true;
		}
		
		public string GetDNSName()
		{
			return this.dnsName;
		}

		public bool SetDNSName(string sDnsName)
		{
			this.dnsName = sDnsName;
			return true;
		}
		
		public string GetIPAddress()
		{
			return this.ipAddress;
		}
		
		public bool SetIPAddress(string sIpAddress)
		{
			this.ipAddress = sIpAddress;
			return true;
		}
		
		/// <summary>
		/// Checks only for null, so empty strings count as present. These are the same three fields
		/// ArgsParser requires for the CA root and CSR modes.
		/// </summary>
		public bool CheckForCompleteEntry()
		{
			if (this.filename == null
			    ||this.commonName == null
			    ||this.country == null)
			{
				return false;
			}

			return true;
		}
	}
}
