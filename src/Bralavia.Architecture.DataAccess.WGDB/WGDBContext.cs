/*
 * Holds the database settings a process needs to reach its WGDB database, plus the user name to
 * connect as. The constructor loads the principal server, mirror server and database id from the
 * SiteConfig section of the application configuration. If that section is absent or incomplete, it
 * reads them from a separate XML file instead. InitDB passes these values to Wgdb.Init and then
 * connects through Wgdb.ConnectAs, so it must be called after construction. Transaction and
 * Connection are plain settable properties that this class never fills.
 */
using System.Xml;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Collections.Specialized;
using System.Configuration;
using System;
using Bralavia.Core.DataAccess.WGDB;

namespace Bralavia.Architecture.DataAccess.WGDB
{
    public class WGDBContext
    {
        private string dataBaseUserName;
        private string dbPrincipal;
        private string dbMirror;
        private int dbId;

        public IDbTransaction Transaction { get; set; }

        public IDbConnection Connection { get; set; }

        public string DataBaseUserName
        {
            get 
            { 
                return dataBaseUserName; 
            }
            set 
            {
                dataBaseUserName = value; 
            }
        }

        public string DbPrincipal
        {
            get { return dbPrincipal; }
        }

        public string DbMirror
        {
            get { return dbMirror; }
        }

        public int DbId
        {
            get { return dbId; }
        }

        public WGDBContext(string dataBaseUserName)
        {
            this.dataBaseUserName = dataBaseUserName;
            GetBralaviaConfiguration();
        }

        public void InitDB()
        {
            Trace.TraceInformation(String.Format("Initializing Data Base. DbId: {0}, DbPrincipal: {1}, DbMirror: {2}", DbId.ToString(), DbPrincipal, DbMirror));

            Wgdb.Init(DbId, DbPrincipal, DbMirror);

            Trace.TraceInformation(String.Format("Connecting as User Name: {0}", dataBaseUserName));

            Wgdb.ConnectAs(dataBaseUserName);
        }

        private void GetBralaviaConfiguration()
        {
            try
            { 
                NameValueCollection settings = (NameValueCollection)ConfigurationManager.GetSection("SiteConfig");
                // All three keys must be present in the section. If any one is missing, all
                // settings are read from the file and the section's other values are ignored.
                if (settings == null || settings["DBPrincipal"] == null || settings["DBMirror"] == null || settings["DBId"] == null)
                {
                    settings = GetBralaviaConfigurationFromFile();
                }
                
                if (settings == null)
                {
                    throw new Exception("There is no SiteConfig section in the configuration file");
                }
                
                dbPrincipal = settings["DBPrincipal"];
                dbMirror = settings["DBMirror"];
                // A missing or non-numeric DBId makes Int32.Parse throw, so the constructor fails.
                dbId = Int32.Parse(settings["DBId"]);
                
            } 
            catch (Exception ex)
            {
                throw ex;
            } 
        }

        private NameValueCollection GetBralaviaConfigurationFromFile()
        {
            NameValueCollection settings = new NameValueCollection();
            string directoryPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            string assemblyName = Assembly.GetEntryAssembly().GetName().Name;
            // For an entry assembly named Cashier in C:\App, the file read is
            // C:\App\Cashier.Configuration.
            string configurationPath = Path.Combine(directoryPath, assemblyName + ".Configuration");
            
            Trace.WriteLine(String.Format("Configuration file path: {0}", configurationPath));
            
            FileStream fileStreamFindPath = new FileStream(configurationPath, FileMode.Open, FileAccess.Read);
            XmlDocument doc = new XmlDocument();
            doc.Load(fileStreamFindPath);
            XmlNodeList siteConfigList = doc.GetElementsByTagName("SiteConfig");
            // Values are taken by position from the first SiteConfig element. Its first three
            // child nodes must be the principal, the mirror and the id, in that order, whatever
            // their names.
            string dbPrincipal = siteConfigList[0].ChildNodes.Item(0).InnerText;
            string dbMirror = siteConfigList[0].ChildNodes.Item(1).InnerText;
            string dbId = siteConfigList[0].ChildNodes.Item(2).InnerText;
            settings.Add("DBPrincipal", dbPrincipal);
            settings.Add("DBMirror", dbMirror);
            settings.Add("DBId", dbId);
            return settings;
        }
    }
}
