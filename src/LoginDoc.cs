using System;
using System.Xml.Serialization;
using System.Windows.Forms;
using Citrix.DeliveryServices.Clients.AuthManagerUtils;
using Microsoft.Win32;

namespace Workload
{
	/// <summary>
	/// Broker credentials - provided by App Receiver Service and relayed in this class by client to Broker.
	/// Used starting with App Receiver Service 1.2.
	/// </summary>
	[XmlRoot("login")]
	public class LoginDoc
	{
		/// <summary>
		/// User
		/// </summary>
		/// 
		protected string m_User;
		
		[XmlElement("userName", DataType="string")]
		public string User
		{ 
			get
			{
				return m_User;
			}
			set
			{
				m_User = value;
			}
		}

		/// <summary>
		/// OperatingSystem
		/// </summary>
		/// 
		protected string m_OS;
		
		[XmlElement("platform", DataType="string")]
		public string OperatingSystem
		{ 
			get
			{
				return m_OS;
			}
			set
			{
				m_OS = value;
			}
		}

		/// <summary>
		/// Machine
		/// </summary>
		/// 
		protected string m_Machine;
		
		[XmlElement("machineName", DataType="string")]
		public string Machine
		{ 
			get
			{
				return m_Machine;
			}
			set
			{
				m_Machine = value;
			}
		}
		
		/// <summary>
		/// Language
		/// </summary>
		/// 
		protected string m_Language = "en";
		
		[XmlElement("language", DataType="string")]
		public string Language
		{ 
			get
			{
				return m_Language;
			}
			set
			{
				m_Language = value;
			}
		}
		
		/// <summary>
		/// Version
		/// </summary>
		/// 
		protected string m_Version = "3.0";

		/// <summary>
		/// A string ForceUpgrade value under HKLM Software\Citrix\Receiver overrides whatever the
		/// setter stored. That value is what gets serialized, so a policy-forced version always
		/// wins over the client's own version.
		/// </summary>
		[XmlElement("version", DataType="string")]		
		public string Version
		{ 
			get
			{
				// try to see if we have received a force download request from the policy
				try {
					// OpenSubKey returns null when the key is absent. The next line then throws,
					// and the catch block returns m_Version.
					using (RegistryKey pk = Registry.LocalMachine.OpenSubKey(@"Software\Citrix\Receiver")) {
						// A non-string registry value, such as a DWORD, fails this cast. The catch
						// block then logs it and falls back to m_Version.
						String ver = (String) pk.GetValue("ForceUpgrade");
						if (ver != null) {
							return ver;
						} else {
							return m_Version;
						}
					}
				}
				catch (System.Exception) {
					// The exception is only traced, so a failed registry read never stops the
					// login document from being built.
					Tracer.WriteLine("LoginDoc.cs: Exception whilst accessing HKLM Software\\Citrix\\Receiver");
				}
				return m_Version;
			}
			set
			{
				m_Version = value;
			}
		}
		/// <summary>
		/// Starts as an empty string rather than null, so computerDomain is written as an empty
		/// element instead of being left out.
		/// </summary>
		protected string m_Domain = "";

		[XmlElement("computerDomain", DataType="string")]		
		public string ComputerDomain
		{ 
			get
			{
				return m_Domain;
			}
			set
			{
				m_Domain = value;
			}
		}
	}
}
