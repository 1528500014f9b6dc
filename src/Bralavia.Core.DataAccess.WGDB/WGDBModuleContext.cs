/*
 * Builds the WGDB context using the DBUserName key of the SiteConfig section as the user name. The
 * value is cached in a static field shared by all instances, and an empty value is read again on
 * each access.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using Bralavia.Architecture.DataAccess.WGDB;

namespace Bralavia.Core.DataAccess.WGDB
{
    public class WGDBModuleContext
        :
        WGDBContext
    {
        private static string dbUserName;

        public static string WGDBUserName
        {
            get 
            {
                if (String.IsNullOrEmpty(dbUserName))
                {
                    dbUserName = ((NameValueCollection)ConfigurationManager.GetSection("SiteConfig"))["DBUserName"];
                }
                
                return dbUserName; 
                
            }
        }
        
        public WGDBModuleContext()
            : base(WGDBUserName)
        {
            Trace.WriteLine(String.Format("Initializing WGDB context {0} ...", WGDBUserName));
        }
    }
}
