using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MultiSportFirmwareReprogrammer.Properties;

namespace MultiSportFirmwareReprogrammer.Helpers
{
  /// <summary>
  /// List of legal devices.
  /// </summary>
  public static class LegalDevices
  {
    private static List<ushort> _allLegalDevices;

    /// <summary>
    /// Gets the list of all legal devices.
    /// </summary>
    /// <value>All legal devices.</value>
    public static List<ushort> AllLegalDevices
    {
      get
      {
        // The list is built on first access. UpdateLegalDevices can later replace it wholesale.
        if (_allLegalDevices == null)
        {
          _allLegalDevices = new List<ushort>();
          Initialize();
        }
        return _allLegalDevices;
      }
    }

    /// <summary>
    /// Initializes this instance.
    /// </summary>
    public static void Initialize()
    {
      // Initialize adds to _allLegalDevices, so calling it before the getter has created the list
      // throws NullReferenceException.
      string[] strings = Properties.Resources.ResourceManager.GetString("LegalDevices")
        .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

      foreach (var str in strings)
      {
        ushort ul;
        // Each line is plain hex without a "0x" prefix, so "1A2B" gives 6699. Lines that do not
        // parse are skipped and duplicates are dropped.
        if (ushort.TryParse(str, NumberStyles.HexNumber, null, out ul))
        {
          if (!_allLegalDevices.Contains(ul))
          {
            _allLegalDevices.Add(ul);
          }
        }
      }
    }

    /// <summary>
    /// Updates the legal devices from a text file.
    /// </summary>
    /// <param name="filePath">The file path.</param>
    public static void UpdateLegalDevices(string filePath)
    {
      // A missing file leaves the current list untouched.
      if (!File.Exists(filePath))
      {
        return;
      }

      List<ushort> ret = new List<ushort>();

      foreach (var line in File.ReadAllLines(filePath))
      {
        ushort val;
        if (UInt16.TryParse(line, NumberStyles.HexNumber, null, out val))
        {
          if (!ret.Contains(val))
          {
            ret.Add(val);
          }
        }
      }

      // This replaces the list rather than merging into it. A file with no parsable lines leaves
      // no legal devices.
      _allLegalDevices = ret;
    }
  }
}
