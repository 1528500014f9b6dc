/*
 * Looks up localized strings, images and byte arrays in the WELVOLIA.Common.Resources.Resource
 * resources of the executing assembly. Init must run first: it copies satellite resource files
 * into per-culture folders, creates the ResourceManager and picks the culture, falling back to
 * en-US. Each string, image and stream lookup tries the full culture first, then its two-letter
 * neutral culture. When Wgdb is initialized, the String overloads first try a name prefixed with
 * the voucher mode.
 */
using System;
using System.Resources;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Drawing.Imaging;
using Bralavia.Core.DataAccess.WGDB;

namespace Bralavia.Architecture.DataAccess.WGDB
{
  public static class Resource
  {
    private static ResourceManager _mResourceManager;
    private static CultureInfo _mShortCultureInfo;
    private static CultureInfo _mCultureInfo;
    private static CompareInfo _mCompareInfo;
    private static readonly CultureInfo MCultureInfoEn = new CultureInfo("en-US");

    public static int LanguageId
    {
      get
      {
        // Reads the Cashier.Language general parameter, which blocks in GeneralParam.Value until
        // parameters are loaded. An unknown or empty value maps to 9, the same as "en-us".
        switch (Misc.ReadGeneralParams("Cashier", "Language"))
        {
          case "es":

            return 10;

          case "en-us":

            return 9;
          case "fr":

            return 12;

          default:

            return 9;
        }
      }
    }

    public static String CountryIsoCode2
    {
      get
      {
        return GeneralParam.GetString("RegionalOptions", "CountryISOCode2", "MX");
      }
    }
    
    public static void Init()
    {
      Init(false);
    }

    /// <summary>
    /// Set once the satellite copying has run, or set beforehand when Init(true) asks to skip it.
    /// Nothing clears it, so copying happens at most once per process.
    /// </summary>
    private static bool _mFoldersCreated = false;

    public static void Init(bool neutralLanguage)
    {
      string language = Misc.ReadGeneralParams("Cashier", "Language");

      if (string.IsNullOrEmpty(language))
      {
        // With no configured language, the thread's current culture name, such as "es-MX", is
        // used.
        language = Thread.CurrentThread.CurrentCulture.Name;
      }

      if (neutralLanguage)
      {
        _mFoldersCreated = true;
      }

      Init(language);
    }

    public static void Init(string cultureName)
    {
      if (!_mFoldersCreated)
      {
        foreach (var resourceFilePath in Directory.GetFiles(Directory.GetCurrentDirectory(), "*_WELVOLIA.Common.resources.dll"))
        {
          // Strips the suffix to get the target folder, so "…\es_WELVOLIA.Common.resources.dll" is
          // copied to "…\es\WELVOLIA.Common.resources.dll".
          var directoryName = resourceFilePath.Substring(0, resourceFilePath.IndexOf("_WELVOLIA.Common.resources.dll", StringComparison.Ordinal));
          var dllLocation = directoryName + "\\WELVOLIA.Common.resources.dll";

          Directory.CreateDirectory(directoryName);

          // Makes up to three copy attempts 500 ms apart. After a failed first or second attempt,
          // the existing target is moved aside to a random .TMP name so the next copy creates a
          // new file.
          for (int i = 0; i < 3; i++)
          {
            if (i > 0)
            {
              Thread.Sleep(500);
            }

            bool copied;

            try
            {
              File.Copy(resourceFilePath, dllLocation, true);
              copied = true;
            }
            catch
            {
              copied = false;
            }

            if (copied)
            {
              break;
            }

            if (i < 2)
            {
              try
              {
                // Move to avoid inplace change problems.
                var oldName = directoryName + "\\WELVOLIA_RESOURCE_" + Path.GetRandomFileName() + ".TMP";

                File.Move(dllLocation, oldName);
              }
              catch
              {
              }
            }
          }

          // Delete all old names.
          foreach (var filename in Directory.GetFiles(directoryName, "WELVOLIA_RESOURCE_*.TMP"))
          {
            // Delete fails on .TMP files that are still in use; they are left in place for a later
            // run.
            try
            {
              File.Delete(filename);
            }
            catch
            {
            }
          }

        }

        _mFoldersCreated = true;
      }

      if (_mResourceManager != null)
      {
        // Running Init again releases the previous manager's resource sets before replacing it.
        _mResourceManager.ReleaseAllResources();
        _mResourceManager = null;
      }

      _mResourceManager = new ResourceManager("WELVOLIA.Common.Resources.Resource", Assembly.GetExecutingAssembly());

      try
      {
        _mCultureInfo = new CultureInfo(cultureName);
      }
      catch
      {
        // An unknown culture name falls back to en-US, and that name is also used for CompareInfo
        // below.
        cultureName = "en-US";
        _mCultureInfo = new CultureInfo(cultureName);
      }
      _mShortCultureInfo = new CultureInfo(_mCultureInfo.TwoLetterISOLanguageName);
      _mCompareInfo = CompareInfo.GetCompareInfo(cultureName);
    }

    public static string String(string name)
    {
      bool found;
      return String(name, out found);
    }

    public static string String(string name, out bool found)
    {
      found = false;

      if (Wgdb.Initialized)
      {
        int voucherMode;

        // Voucher mode comes from the Cashier.Voucher.Mode parameter. A missing or non-numeric
        // value counts as 0, which skips the prefixed lookup.
        if (!int.TryParse(Misc.ReadGeneralParams("Cashier.Voucher", "Mode"), out voucherMode))
        {
          voucherMode = 0;
        }

        if (voucherMode > 0)
        {
          string voucherString;
          string resourceId;

          // Mode 3 with the name "TITLE" gives the key "M03-TITLE".
          resourceId = "M" + voucherMode.ToString("00") + "-" + name;

          try
          {
            voucherString = _mResourceManager.GetString(resourceId, _mCultureInfo);
            if (voucherString != null)
            {
              found = true;
              return voucherString;
            }

            // Not found, try in the neutral 2 chars language.
            voucherString = _mResourceManager.GetString(resourceId, _mShortCultureInfo);
            if (voucherString != null)
            {
              found = true;
              return voucherString;
            }
          }
          catch
          {
          }
        }
      }

      // Reached when the prefixed key is in neither culture, so the plain name is tried next.
      return StringNoVoucherMode(name, out found);
    }

    public static string StringNoVoucherMode(string name)
    {
      bool found;
      return StringNoVoucherMode(name, out found);
    }

    public static string StringNoVoucherMode(string name, out bool found)
    {
      found = false;

      try
      {
        string resourceString = _mResourceManager.GetString(name, _mCultureInfo);
        if (resourceString != null)
        {
          found = true;
          return resourceString;
        }

        // Not found, try in the neutral 2 chars language.
        resourceString = _mResourceManager.GetString(name, _mShortCultureInfo);
        if (resourceString != null)
        {
          found = true;
          return resourceString;
        }
      }
      catch
      {
      }

      // Returns a placeholder text with found set to false, so callers never get null from this
      // method.
      return "String '" + name + "' not found.";
    }

    public static string String_En(string name)
    {
      return _mResourceManager.GetString(name, MCultureInfoEn);
    }

    public static string String(string name, params object[] list)
    {
      bool found;
      return String(name, out found, list);
    }

    public static string String(string name, out bool found, params object[] list)
    {
      string str;

      found = false;

      if (Wgdb.Initialized)
      {
        str = String(name, out found);
      }
      else
      {
        str = StringNoVoucherMode(name, out found);
      }


      int index;

      index = 0;
      // Placeholders are numbered by argument position: with (5, 10), "@p0 of @p1" becomes "5 of
      // 10". A null argument makes ToString throw and is replaced by an empty string.
      foreach (object o in list)
      {
        string param;
        string text;

        param = "@p" + index.ToString();

        text = "";
        try
        {
          text = o.ToString();
        }
        catch
        { }

        str = str.Replace(param, text);
        index++;
      }

      return str;
    }

    public static Bitmap Image(string imageName)
    {
      Bitmap img;

      img = (Bitmap)_mResourceManager.GetObject(imageName, _mCultureInfo) ?? (Bitmap)_mResourceManager.GetObject(imageName, _mShortCultureInfo);

      // The last attempt uses the manager's default culture lookup; the result is null if no
      // culture has the image.
      if (img == null) { img = (Bitmap)_mResourceManager.GetObject(imageName); }

      return img;
    }

    public static MemoryStream MemoryStream(string name)
    {
      MemoryStream stream;

      stream = null;

      byte[] image = (byte[])_mResourceManager.GetObject(name, _mCultureInfo) ??
                     (byte[])_mResourceManager.GetObject(name, _mShortCultureInfo);

      if (image == null)
      {
        image = (byte[])_mResourceManager.GetObject(name);
      }

      if (image != null)
      {
        stream = new MemoryStream(image);
      }

      return stream;
    }

    public static CompareInfo GetCompareInfo()
    {
      // If Init has not set it yet, en-US comparison rules are created here and kept.
      return _mCompareInfo ?? (_mCompareInfo = CompareInfo.GetCompareInfo("en-US"));
    }
  }
}
