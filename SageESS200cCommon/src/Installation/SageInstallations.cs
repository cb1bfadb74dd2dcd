/*
 * Keeps a list of installation records that is shown to COM as a SafeArray of dispatch objects and
 * is written to XML as an "Installations" root holding one "Installation" element per record.
 * XmlSerializer can't work with the interface-typed list, so it reads and writes the concrete
 * ItemsSerialized array, which converts to and from Items. SageInstallation stores six string and
 * bool values as XML attributes. It also supports binary serialization through GetObjectData and a
 * matching constructor that use the same six keys.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace Sage.ES.S200c.Common.Installation
{
    [XmlRoot("Installations", IsNullable = false)]
    public class SageInstallations : ISageInstallations
    {
        public SageInstallations()
        {
            // Items starts as an empty list so that the ItemsSerialized getter and setter work on
            // a new instance; the XML deserializer fills it through that setter.
            Items = new List<ISageInstallation>();
        }
        
        #region ISageInstallations Members

        [XmlIgnore] 
        public List<ISageInstallation> Items { [return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_DISPATCH, SafeArrayUserDefinedSubType = typeof(SageInstallation))] get; set; }

        [XmlElement("Installation")]
        [ComVisible(false)]
        public SageInstallation[] ItemsSerialized
        {
            // Convert to Pure .NET Object - System.Xml.Serialization cannot handle the COMVisible Types in .NET
            get { return Items.ConvertAll(item => (SageInstallation)item).ToArray(); }
            // A null array is ignored. Values are appended, not assigned, so setting this twice
            // leaves both sets of records in Items.
            set { if (value != null) Items.AddRange(value); }
        }
        #endregion
    }

    [Serializable]
    public class SageInstallation : ISageInstallation, ISerializable
    {
        public SageInstallation()
        {
            Application = "";
            Server = "";
            Catalog = "";
            Id = "";
            // Hash is not set here and stays null.
            Active = false;
        }

        public SageInstallation(SerializationInfo info, StreamingContext context)
        {
            // Keys are read in order, and any missing key ends the read silently. Properties read
            // before the failure keep their values; the later ones stay null or false, because
            // this constructor doesn't run the default one.
            try
            {
                Application = (string)info.GetValue("Application", typeof(string));
                Server = (string)info.GetValue("Server", typeof(string));
                Catalog = (string)info.GetValue("Catalog", typeof(string));
                Id = (string)info.GetValue("Id", typeof(string));
                Active = (bool)info.GetValue("Active", typeof(bool));
                Hash = (string)info.GetValue("Hash", typeof(string));
            }
            catch { }
        }

        #region ISageInstallation Members

        [XmlAttribute("Application")] 
        public string Application { get; set; }

        [XmlAttribute("Server")] 
        public string Server { get; set; }

        [XmlAttribute("Catalog")] 
        public string Catalog { get; set; }

        [XmlAttribute("Id")] 
        public string Id { get; set; }

        /// <summary>
        /// Active is written under the XML attribute name "Subscription".
        /// </summary>
        [XmlAttribute("Subscription")] 
        public bool Active { get; set; }
        
        [XmlAttribute("Hash")] 
        public string Hash { get; set; }

        #endregion

        #region ISerializable Members

        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("Application", Application);
            info.AddValue("Server", Server);
            info.AddValue("Catalog", Catalog);
            info.AddValue("Id", Id);
            info.AddValue("Active", Active);
            info.AddValue("Hash", Hash);
        }
        #endregion
        
    }
}
