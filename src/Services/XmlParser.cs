/*
 * Reads a firmware XML descriptor and pulls a checksum, product type and version from the root's
 * child elements. TryParse needs all three, rejects any other element, and signals every failure
 * by returning false instead of throwing. GetDeviceTypeFromString turns the product-type text into
 * a DeviceType.
 */
using System;
using System.Xml.Linq;
using System.Linq;
using Version = System.Version;

namespace MultiSportFirmwareReprogrammer.Services
{
  /// <summary>
  /// Parses a firmware reprogrammer XML file.
  /// </summary>
  public static class XmlParser
  {
    /// <summary>
    /// Attempts to parse the given firmware reprogrammer XML file.
    /// </summary>
    /// <param name="xmlPath">XML File.</param>
    /// <param name="checksum">The checksum.</param>
    /// <param name="productType">Type of the product.</param>
    /// <param name="version">The version.</param>
    /// <returns>True if successful, false otherwise.</returns>
    public static bool TryParse(string xmlPath, out string checksum, out Models.DeviceType productType, out Version version)
    {
      // Defaults are assigned first so the out parameters are set on every early false return.
      checksum = string.Empty;
      productType = Models.DeviceType.None;
      version = new Version();

      bool hasChecksum = false;
      bool hasProductType = false;
      bool hasVersion = false;
      try
      {
        XDocument xDoc = XDocument.Load(xmlPath);

        // Fewer than three children cannot hold all three required values, so the file is rejected
        // before the loop.
        if (xDoc.Root.Elements().Count() < 3)
        {
          return false;
        }

        foreach (XElement element in xDoc.Root.Elements())
        {
          // Names are matched case-insensitively; a namespaced name stringifies with its namespace
          // and falls to default.
          switch (element.Name.ToString().ToLower())
          {
            case "checksum":
              checksum = element.Value;
              hasChecksum = true;
              continue;

            case "producttype":
              productType = GetDeviceTypeFromString(element.Value);
              hasProductType = true;
              continue;

            case "version":
              // Version.TryParse needs at least major.minor, so "1.2" passes but "1" fails the
              // file.
              if (!Version.TryParse(element.Value, out version))
              {
                return false;
              }
              hasVersion = true;
              continue;

            // Any unrecognised element rejects the whole file.
            default:
              return false;
          }
        }
      }
      catch
      {
        // Load or parse errors, such as a missing file or malformed XML, become false.
        return false;
      }

      // Repeated elements are allowed; the last value read wins.
      if (!hasChecksum)
      {
        return false;
      }

      if (!hasProductType)
      {
        return false;
      }

      if (!hasVersion)
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Gets the type of the device type from string.
    /// </summary>
    /// <param name="str">The string.</param>
    /// <returns>The Device Type.</returns>
    private static Models.DeviceType GetDeviceTypeFromString(string str)
    {
      // Trimming and lowercasing let " TableTop " match; unknown text yields None yet still counts
      // as present.
      var text = str.Trim().ToLower();
      switch (text)
      {
        case "wa2":
          return Models.DeviceType.Wa2;
        case "tabletop":
          return Models.DeviceType.TableTop;
        case "scoreboard5640":
          return Models.DeviceType.Scoreboard5640;
        case "deckclock5641":
          return Models.DeviceType.DeckClock5641;
        case "paceclock5641":
          return Models.DeviceType.PaceClock5641;
        case "swimscoreboard5640":
          return Models.DeviceType.SwimScoreboard5640;
        case "7timertc":
          return Models.DeviceType.Gen7TimerTC;
        case "7timerscbd":
          return Models.DeviceType.Gen7TimerSBC;
      }
      return Models.DeviceType.None;
    }
  }
}
