using System;
using System.Text;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Data.Common;
using System.Windows.Forms;
using Bralavia.Architecture.DataAccess.WGDB.Enums;
using Bralavia.Architecture.DataAccess.WGDB.Log;
using Bralavia.Core.DataAccess.WGDB;

namespace Bralavia.Architecture.DataAccess.WGDB
{
  //
  // Some miscelanea functions
  //
  public static class Misc
  {
    /// <summary>
    /// Options for CheckLicense. Every entry in Features must be enabled in the licence.
    /// </summary>
    public class LicenseParameters
    {
      public bool CheckOnlyValidDate { get; set; }
      public List<String> Features { get; set; }

      public LicenseParameters()
      {
        CheckOnlyValidDate = false;
        Features = new List<String>();
      }

      public void AddFeature(String strFeature)
      {
        // Adding the same feature twice has no effect.
        if (!Features.Contains(strFeature))
        {
          Features.Add(strFeature);
        }
      }

    }

    private const string EmptyIp = "0.0.0.0";

    /// <summary>
    /// Tick counts are Environment.TickCount milliseconds, which wrap. When lastTick &lt;
    /// firstTick, 2^32 is added to unwrap. Example: first 2147483647, last -2147483648 gives
    /// -2147483648 + 4294967296 - 2147483647 = 1.
    /// </summary>
    public static long GetElapsedTicks(int firstTick, int lastTick)
    {
      long elapsed;

      elapsed = lastTick;
      if (lastTick < firstTick)
      {
        elapsed += uint.MaxValue;
        elapsed++;
      }
      elapsed = elapsed - firstTick;

      if (elapsed < 0)
      {
        Log.Log.Error("*** Computed elapsed time is less than zero.");
        elapsed = 0;
      }

      return elapsed;
    } // GetElapsedTicks

    public static int GetTickCount()
    {
      return Environment.TickCount;
    } // GetTickCount

    public static long GetElapsedTicks(int firstTick)
    {
      return GetElapsedTicks(firstTick, GetTickCount());
    } // GetElapsedTicks

    //------------------------------------------------------------------------------
    // PURPOSE: Verify a XMLdocument with a Key using xmlSignature
    //
    //  PARAMS:
    //      - INPUT:
    //              - Document
    //              - Key
    //
    //      - OUTPUT:
    //              - Result
    //
    // RETURNS: It returns True if it is a valid document with the key.
    //

    public static bool VerifyXmlDoc(XmlDocument doc, RSA key)
    {
      SignedXml signedXml;
      XmlNodeList nodeList;

      signedXml = new SignedXml(doc);

      nodeList = doc.GetElementsByTagName("Signature");

      // Exactly one Signature element is required. With none or several, the result is false
      // without checking any key.
      if (nodeList.Count != 1)
      {
        return false;
      }

      signedXml.LoadXml((XmlElement)nodeList[0]);

      return signedXml.CheckSignature(key);
    } // VerifyXmlDoc

    /// <summary>
    /// Name for GroupKey and SubjectKey: Exactly that Values matching Column names at General_Params Table
    /// </summary>
    public static string ReadGeneralParams(string group, string subject)
    {
      string value = GeneralParam.Value(group, subject);
      return value;
    } // ReadGeneralParams

    //------------------------------------------------------------------------------
    // PURPOSE: Convert a XML string into a dataset data structure
    //
    //  PARAMS:
    //      - INPUT:
    //              - XML string
    //
    //      - OUTPUT:
    //              - DataSet result
    //
    // RETURNS: Return the dataset obtained from XML string.
    //
    // NOTES:
    //        dataSet argument must be initialized previously on the calling routine
    public static void DataSetFromXml(DataSet dataSet, string xml, XmlReadMode readMode)
    {
      // dataSet must already exist. The XML is read into it and adds to anything it already holds.
      using (StringReader sr = new StringReader(xml))
        dataSet.ReadXml(sr, readMode);
    } // DataSetFromXml

    //------------------------------------------------------------------------------
    // PURPOSE: Convert a dataset into a XML string
    //
    //  PARAMS:
    //      - INPUT:
    //              - DataSet 
    //
    //      - OUTPUT:
    //              - string result
    //
    // RETURNS: Return the XML string for the dataset.
    //

    public static string DataSetToXml(DataSet dataSet, XmlWriteMode writeMode)
    {
      using (StringWriter writer = new StringWriter())
      {
        dataSet.WriteXml(writer, writeMode);

        return writer.ToString();
      }
    } // DataSetToXml

    //------------------------------------------------------------------------------
    // PURPOSE: Checks if a license is valid for the machine
    //
    //  PARAMS:
    //      - INPUT: Flag that if it is true will check only the valid date.
    //
    //      - OUTPUT: A flag for if the license is valid, expires soon or expired.
    //                The date of when the license is not valid after.
    //
    // RETURNS: Returns the LicenseState.
    //

    private static LicenseStatus CheckLicense(DateTime CurrentDateTime, bool CheckOnlyValidDate, List<String> Features, out DateTime LicenseNotValidAfter)
    {
      // Result ladder: Invalid for a missing or badly signed licence; NotAuthorized when the site
      // or machine is not listed; Expired past the date or for a disabled feature; NotChecked on a
      // SQL timeout; otherwise Valid or ValidExpiresSoon. The out date stays MinValue until it is
      // parsed.
      const string PUB_KEY = "<RSAKeyValue>" +
                                "<Modulus>1jZt5vR4VWWog3xZkGdyNjI2i+1F8zvAirwpR4aSVN1qSiMi1uRk2fuVYsgKYlYUDqzaaKjAuGr6DmKYeTTZUhSQS+vkL/6iLxnR52+5adJCD40AgHGIwm05lUegH8oWasVdNQXlIWEsVgiDSLLajA8clWUOXdFrdTLa07urppc=</Modulus>" +
                                "<Exponent>AQAB</Exponent>" +
                              "</RSAKeyValue>";

      LicenseStatus _result;
      XmlDocument _license_doc;
      XmlNode _node_license;

      LicenseNotValidAfter = DateTime.MinValue;
      _result = LicenseStatus.Invalid;

      try
      {
        // Public Key
        RSACryptoServiceProvider _rsa_PubKey;
        _rsa_PubKey = new RSACryptoServiceProvider();
        _rsa_PubKey.FromXmlString(PUB_KEY);

        // Get Licence document
        using (SqlConnection _sql_conn = Wgdb.Connection())
        {
          // Only the most recently inserted licence is checked.
          using (SqlCommand _sql_cmd = new SqlCommand("  SELECT TOP (1) WL_LICENCE " +
                                "    FROM LICENCES " +
                                "ORDER BY WL_INSERTION_DATE DESC", _sql_conn))
          {
            XmlReader _xml_reader_license;

            using (SqlDataReader _reader = _sql_cmd.ExecuteReader())
            {
              if (_reader.HasRows)
              {
                _reader.Read();
                _xml_reader_license = XmlReader.Create(new StringReader(_reader.GetString(0)));
              }
              else
              {
                Log.Log.Message("*** License: DB Table not found or empty");
                return LicenseStatus.Invalid;
              }
            }
            _license_doc = new XmlDocument();
            try
            {
              // A load failure is only logged. The empty document has no Signature element, so the
              // check below returns Invalid.
              _license_doc.Load(_xml_reader_license);
            }
            catch
            {
              Log.Log.Message("*** License: NOT FOUND");
            }

            if (!VerifyXmlDoc(_license_doc, _rsa_PubKey))
            {
              Log.Log.Message("*** License: NOT VALID");
              return LicenseStatus.Invalid;
            }
          } // Sql command
        } // using Sql connection   

        // License Text is Valid

        _result = LicenseStatus.NotAuthorized;

        XmlNodeList _node_license_list;

        // Site mode matches the SiteLicense SiteId against the Site.Identifier general param.
        // Otherwise this machine is matched by Server Name plus hardware attributes.
        if (CheckOnlyValidDate)
        {
          _node_license_list = _license_doc.GetElementsByTagName("SiteLicense");

          // Check SiteId
          int _site_id;
          if (!int.TryParse(ReadGeneralParams("Site", "Identifier"), out _site_id))
          {
            Log.Log.Message("*** License: General Parameter 'Site.Identifier' not set.");
            return _result;
          }

          int auth_site_id;

          _node_license = null;

          foreach (XmlNode _node_site in _node_license_list)
          {
            // A SiteLicense without a SiteId attribute throws. The general catch then returns the
            // current result, NotAuthorized.
            if (int.TryParse(_node_site.Attributes.GetNamedItem("SiteId").Value, out auth_site_id))
            {
              if (auth_site_id == _site_id)
              {
                _node_license = _node_site;

                break;
              }
            }
          }

          if (_node_license == null)
          {
            Log.Log.Message("*** License: SITE NOT AUTHORIZED (Not found)");
            return _result;
          }
        }
        else
        {
          // Check ComputerName and HardwareKeys
          _node_license_list = _license_doc.GetElementsByTagName("Server");

          XmlNode node_server;
          GetInfo _system_info;
          XmlNode _tag;

          _node_license = null;
          node_server = null;
          foreach (XmlNode _node in _node_license_list)
          {
            if (_node.Attributes.GetNamedItem("Name").Value == Environment.MachineName)
            {
              node_server = _node;
              // The date and features are read from the Server element's grandparent, so Server
              // must stay exactly two levels below the licence node.
              _node_license = _node.ParentNode.ParentNode; // XML Structure
              break;
            }
          }

          // The machine is not in license list
          if (_node_license == null || node_server == null)
          {
            Log.Log.Message("*** License: SERVER NOT AUTHORIZED (Not found)");
            return _result;
          }

          _system_info = new GetInfo();

          _tag = node_server.Attributes.GetNamedItem("VolumeSerialNumber");
          // "ANY" skips the check. Dashes are removed from the licensed value before comparing it
          // with the serial of drive C.
          if (_tag.Value != "ANY" && _system_info.GetVolumeSerial("C") != _tag.Value.Replace("-", ""))
          {
            Log.Log.Message("*** License: SERVER NOT AUTHORIZED (Volume Serial Number)");
            return _result;
          }

          _tag = node_server.Attributes.GetNamedItem("MacAddress");
          if (_tag.Value != "ANY" && !_system_info.IsMacAddressPresent(_tag.Value))
          {
            Log.Log.Message("*** License: SERVER NOT AUTHORIZED (MAC Address)");
            return _result;
          }
        }

        // The machine is on the license list
        _result = LicenseStatus.Expired;
        // The result is Expired from here on, so a failed feature check also reports Expired.
        // DateTime.Parse uses the current culture.
        XmlNode licenseNotValidAfter = _node_license.Attributes.GetNamedItem("LicenseNotValidAfter");
        LicenseNotValidAfter = DateTime.Parse(licenseNotValidAfter.Value);
        // The end date is inclusive. The licence stays valid through that whole day and expires at
        // the start of the next one.
        if (CurrentDateTime >= LicenseNotValidAfter.AddDays(1))
        {
          Log.Log.Message("*** License: EXPIRED");
          return _result;
        }

        // Features
        if (Features.Count > 0)
        {
          foreach (string _feature in Features)
          {
            // Exactly one Features child is required whenever any feature is requested.
            XmlNodeList _node_features_list = _node_license.SelectNodes("Features");
            if (_node_features_list.Count != 1)
            {
              Log.Log.Message("*** License: NO FEATURES INSTALLED");
              return _result;
            }

            foreach (XmlNode _node_feature in _node_features_list[0])
            {
              if (_node_feature.Attributes.GetNamedItem("Name").Value == _feature)
              {
                bool license_enabled = false;
                // An Enabled value that does not parse counts as disabled.
                if (!bool.TryParse(_node_feature.Attributes.GetNamedItem("Enabled").Value, out license_enabled))
                {
                  Log.Log.Message("*** License Enabled Parameter: not set");
                }
                if (!license_enabled)
                {
                  Log.Log.Message("*** License: DISABLED");
                  return _result;
                }
              }
            }
          }
        }

        TimeSpan _difference;

        _difference = LicenseNotValidAfter.AddDays(1).Subtract(CurrentDateTime);

        int _expire_days;
        // Days are truncated toward zero. For example, 6.9 days left gives 6, which is below 7, so
        // the result is ValidExpiresSoon. Below 30 days only a log line is written.
        _expire_days = (int)_difference.TotalDays;
        if (_expire_days < 30)
        {
          // Expires soon, show message
          string _msg;
          _msg = "Your license expires in " + _expire_days.ToString() + " days.";
          Log.Log.Message("*** License: " + _msg);
        }

        // Valid (At a maximum of 1 day after end date)
        _result = LicenseStatus.Valid;

        if (_expire_days < 7)
        {
          // Expires very soon
          _result = LicenseStatus.ValidExpiresSoon;
        }
      } // try
      catch (SqlException _sql_ex)
      {
        // Number -2 is the SqlClient timeout. It is reported as NotChecked so callers can tell it
        // apart from a failed check. Other SQL errors return the result reached so far.
        if (_sql_ex.Number == -2)
        {
          Log.Log.Warning(" *** Sql Database Timeout. License not validated.");

          return LicenseStatus.NotChecked;
        }
        else
        {
          Log.Log.Warning(" *** Sql Exception: Number: " + _sql_ex.Number.ToString() + ". " + _sql_ex.Message + " *** Details: \r\n" + _sql_ex.StackTrace + "\r\n");
        }
      }
      catch (Exception _ex)
      {
        Log.Log.Message("*** License: Validation failed");
        Log.Log.Exception(_ex);
      }

      return _result;

    } // CheckLicense

    public static LicenseStatus CheckLicense(LicenseParameters parameters, out DateTime licenseNotValidAfter)
    {
      // The current time comes from Wgdb.Now.
      return CheckLicense(Wgdb.Now, parameters.CheckOnlyValidDate, parameters.Features, out licenseNotValidAfter);
    } // CheckLicense

    //------------------------------------------------------------------------------
    // PURPOSE: Executes a command and returns its output.
    //
    //  PARAMS:
    //      - INPUT: Commands to be executed
    //
    //      - OUTPUT: N/A
    //
    // RETURNS: Returns the result obtained from the command.
    //
    public static string RunShellCommand(string command)
    {
      // The text is passed to cmd /c, so the shell interprets it, including operators and quoting.
      ProcessStartInfo _info = new ProcessStartInfo("cmd", "/c " + command);

      _info.RedirectStandardOutput = true;
      _info.UseShellExecute = false;
      _info.CreateNoWindow = true;
      _info.WindowStyle = ProcessWindowStyle.Hidden;

      Process _process = new Process();

      _process.StartInfo = _info;

      _process.Start();

      // Blocks until the process closes its standard output.
      return _process.StandardOutput.ReadToEnd();
    } // RunShellCommand

    //------------------------------------------------------------------------------
    // PURPOSE: Check if ip is different than 0.0.0.0
    //
    //  PARAMS:
    //      - INPUT: IP
    //
    //      - OUTPUT: N/A
    //
    // RETURNS: Retunrs if IP is valid
    //
    public static bool IsAValidIp(string ip)
    {
      if (string.IsNullOrEmpty(ip))
      {
        return false;
      }

      if (ip.Equals(EmptyIp))
      {
        return false;
      }

      return true;
    }
  } // Misc
}
