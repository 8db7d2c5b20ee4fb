using System;
using System.Xml.Serialization;
using System.Collections;

namespace Workload
{
	///<summary>
	///This XmlRoot status class can be used to carry install status information
	///back to StoreFront.
	///</summary>
	[XmlRoot("status")]
	public class Status
	{
		// Version of ServiceStatus doc
		protected string m_Version = "2.0.1";
		/// <summary>
		/// Serialized as an xsd boolean, so it is written as "true" or "false".
		/// </summary>
		[XmlElement("RedeliveryComplete", DataType="boolean")]
		public bool RedeliveryComplete
		{
			get
			{
				return m_RedeliveryComplete;
			}
			set 
			{
				m_RedeliveryComplete = value;
			}
		}
		protected bool m_RedeliveryComplete;		
		
		[XmlElement("ARVersion", DataType="string")]
		public string Version
		{ 
			get
			{
				return m_Version;
			}
			set
			{
				m_Version = value;
			}
		}

		[XmlElement("statusCode", DataType="string")]
		public string Value
		{ 
			get
			{
				return m_Value;
			}
			set
			{
				m_Value = value;
			}
		}
		protected string m_Value;

		[XmlArray("installers")]
		[XmlArrayItem(ElementName = "installer")]		
		public InstallerStatus[] Installers
		{ 
			get
			{
				// Returns a new array on each read, so changes made to the returned array do not
				// reach this status. Use Add to append an entry.
				return (InstallerStatus[]) m_Installers.ToArray( typeof(InstallerStatus) );
			}
			set
			{
				// XmlSerializer fills this property by passing the whole array to the setter. A
				// null array makes the ArrayList constructor throw.
				m_Installers = new ArrayList( value );
			}
		}
		protected ArrayList m_Installers = new System.Collections.ArrayList();

		/// <summary>
		/// Adds an installer status entry.
		/// </summary>
		public void Add( InstallerStatus value )
		{
			// Entries keep their insertion order, which is the order of the installer elements in
			// the output.
			m_Installers.Add(value);
		}		
	}
}
