/*
 * Each case copies the example program and the library into a fresh temporary folder, writes its
 * two configuration files there, and runs it under mono with standard output captured.
 * Example.Configuration points both the principal and the mirror at the test server and sets the
 * database id. The app config sends trace output to the console. The test checks that the refusal
 * is printed and that the program stops before it reports a server time.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace WELVOLIA.Common.Tests
{
  //
  // A refused start ends the process, so these run the example in a process of its own. Its
  // configuration names only DBUserName: the rest comes from Example.Configuration beside it.
  //
  [Collection("Site")]
  public class StartTests
  {
    /// <summary>
    /// Each row pairs a database id with the text that its refusal must print.
    /// </summary>
    [Theory]
    [InlineData(2, "DB Version Found/Expected mismatch: 101/100")]
    [InlineData(3, "Login failed for user 'WGROOT_003'")]
    public void WgrootStopsTheProgramOnARefusedDatabase(int dbId, String expected)
    {
      String _folder = Path.Combine(Path.GetTempPath(), "example-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(_folder);
      try
      {
        foreach (String _file in new[] { "Example.exe", "WELVOLIA.Common.dll" })
        {
          File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _file), Path.Combine(_folder, _file));
        }
        File.WriteAllText(Path.Combine(_folder, "Example.exe.config"),
          "<configuration><configSections><section name=\"SiteConfig\" type=\"System.Configuration.NameValueSectionHandler\" /></configSections>" +
          "<SiteConfig><add key=\"DBUserName\" value=\"WGROOT\" /></SiteConfig>" +
          "<system.diagnostics><trace autoflush=\"true\"><listeners><add name=\"console\" type=\"System.Diagnostics.ConsoleTraceListener\" /></listeners></trace></system.diagnostics></configuration>");
        File.WriteAllText(Path.Combine(_folder, "Example.Configuration"),
          "<Configuration><SiteConfig><DBPrincipal>127.0.0.1," + Site.Port + "</DBPrincipal><DBMirror>127.0.0.1," + Site.Port +
          "</DBMirror><DBId>" + dbId + "</DBId></SiteConfig></Configuration>");

        ProcessStartInfo _info = new ProcessStartInfo("mono", Path.Combine(_folder, "Example.exe"));
        _info.UseShellExecute = false;
        _info.RedirectStandardOutput = true;
        using (Process _example = Process.Start(_info))
        {
          // Reading all output before WaitForExit keeps the child from blocking on a full output
          // pipe.
          String _output = _example.StandardOutput.ReadToEnd();

          Assert.True(_example.WaitForExit(60000));
          Assert.Contains(expected, _output);
          Assert.Contains("Application will stop", _output);
          Assert.DoesNotContain("Server time", _output);
        }
      }
      finally
      {
        Directory.Delete(_folder, true);
      }
    }
  }
}
