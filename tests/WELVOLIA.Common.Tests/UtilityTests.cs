/*
 * Tests of Misc and DnsUtility helpers that run outside the Site collection: XML signature checks,
 * a DataSet round trip through XML, tick arithmetic across the wrap of a 32-bit counter, and IP
 * address checks.
 */
using System.Data;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;
using Bralavia.Architecture.DataAccess.WGDB;
using Xunit;

namespace WELVOLIA.Common.Tests
{
  public class UtilityTests
  {
    [Fact]
    public void VerifiesASignedDocumentAndRefusesItAltered()
    {
      RSA _key = new RSACryptoServiceProvider(1024);
      XmlDocument _doc = new XmlDocument();
      _doc.LoadXml("<Licence><SiteLicense SiteId=\"17\" /></Licence>");

      SignedXml _signed = new SignedXml(_doc) { SigningKey = _key };
      // An empty reference URI with the enveloped transform signs the whole document while leaving
      // the Signature element out of the digest.
      Reference _reference = new Reference("");
      _reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
      _signed.AddReference(_reference);
      _signed.ComputeSignature();
      _doc.DocumentElement.AppendChild(_doc.ImportNode(_signed.GetXml(), true));

      Assert.True(Misc.VerifyXmlDoc(_doc, _key));
      // A key other than the signing key fails, and so does a SiteId changed after signing.
      Assert.False(Misc.VerifyXmlDoc(_doc, new RSACryptoServiceProvider(1024)));

      ((XmlElement)_doc.GetElementsByTagName("SiteLicense")[0]).SetAttribute("SiteId", "18");
      Assert.False(Misc.VerifyXmlDoc(_doc, _key));
    }

    [Fact]
    public void DataSetSurvivesXml()
    {
      DataSet _data_set = new DataSet("Site");
      DataTable _table = _data_set.Tables.Add("Terminals");
      _table.Columns.Add("Id", typeof(int));
      _table.Columns.Add("Name", typeof(string));
      // The angle brackets check that text is escaped on writing and restored on reading.
      _table.Rows.Add(7, "Front <desk>");

      DataSet _read = new DataSet();
      Misc.DataSetFromXml(_read, Misc.DataSetToXml(_data_set, XmlWriteMode.WriteSchema), XmlReadMode.ReadSchema);

      Assert.Equal(7, _read.Tables["Terminals"].Rows[0]["Id"]);
      Assert.Equal("Front <desk>", _read.Tables["Terminals"].Rows[0]["Name"]);
    }

    [Fact]
    public void ElapsedTicksCrossTheTickCountWrap()
    {
      Assert.Equal(150, Misc.GetElapsedTicks(100, 250));
      // From MaxValue minus 10 there are 10 steps to MaxValue, 1 to wrap to MinValue and 5 more,
      // giving 16.
      Assert.Equal(16, Misc.GetElapsedTicks(int.MaxValue - 10, int.MinValue + 5));
      Assert.InRange(Misc.GetElapsedTicks(Misc.GetTickCount()), 0, 1000);
    }

    [Fact]
    public void TheFirstIpIsNotLoopbackAndAnEmptyOrZeroIpIsNotValid()
    {
      Assert.False(IPAddress.IsLoopback(DnsUtility.GetFirstIp()));
      Assert.False(Misc.IsAValidIp(""));
      Assert.False(Misc.IsAValidIp("0.0.0.0"));
      Assert.True(Misc.IsAValidIp(DnsUtility.GetFirstIp().ToString()));
    }
  }
}
