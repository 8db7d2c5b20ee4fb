/*
 * Holds an installer identifier and a status code as strings, both empty by default. XmlSerializer
 * writes them as installerId and statusCode elements and needs the parameterless constructor to
 * create instances when reading.
 */
using System;
using System.Xml.Serialization;

namespace Workload
{
    public class InstallerStatus
    {
        protected String m_ID = "";
        protected String m_Status = "";

        public InstallerStatus() { }

        public InstallerStatus(String id, String status)
        {
            this.m_ID = id;
            this.m_Status = status;
        }

        [XmlElement("installerId", DataType = "string")]
        public String ID
        {
            get { return this.m_ID; }
            set { this.m_ID = value; }
        }

        [XmlElement("statusCode", DataType = "string")]
        public String Status
        {
            get { return this.m_Status; }
            set { this.m_Status = value; }
        }
    }
}
