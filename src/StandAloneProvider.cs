using System.Xml.Serialization;
using System.Security.Principal;
using System.Windows.Forms;
using Citrix.DeliveryServices.Clients.AuthManager;
using Citrix.DeliveryServices.Clients.AuthManagerUtils;

namespace Workload
{
	/// <summary>
	/// The numeric values 0, 1 and 2 are fixed explicitly, so code that stores or compares them as
	/// integers stays valid.
	/// </summary>
	internal enum AuthErrorCodes
	{
		AuthSuccess = 0,
		AuthFail = 1,
		AuthCancel = 2
	};

	// credentials available to Provider implementors
	public struct Credentials
	{
		public string user;
		public string domain;
		public string machine;
		public string os;
		public string lang; 
	}

	/// <summary>
	/// Provider interface - used by ProviderFactory to communicate with all services/platforms.
	/// Implementors provide execution for Get* methods (communication along with login packaging/marshalling),
	/// and additional pre/post execution logic in overriding virtual methods as necessary.
	/// </summary>
	public interface IProvider
	{
		void UseDefaultProxy();
		void UseNoProxy();
		/// <summary>
		/// The bool return tells the caller whether the given proxy settings were applied.
		/// </summary>
		bool UseProxy(string url, string user, string pwd);

		// Set and get credentials
		void SetCredentials(string user, string domain, string machine, string os, string lang);
		/// <summary>
		/// Credentials is a struct, so the caller receives a copy. Changing its fields does not
		/// update the provider; call SetCredentials for that.
		/// </summary>
		Credentials GetCredentials();

		// settings
		void AddLogFile(string fullPathName);
		bool Authenticate();
		void SetStatus(Status arg);

		// Accessors
		string GetWorkload(bool silent);
		string GetManifest(string productID, string version, string guid);
		string GetInstaller(string id, string source, string name);
		string GetContent(string url);
		string GetFile(string src, string dst);
		string Url
		{
			get;
			set;
		}
	}
}
