using System.Collections.Generic;

namespace MultiSportFirmwareReprogrammer.Models
{
  /// <summary>
  /// Compares 2 <see cref="ConnectedDevice"/>s to determine if they are equal or not.
  /// </summary>
  public class ConnectedDeviceComparer : IEqualityComparer<ConnectedDevice>
  {
    /// <summary>
    /// Determines whether the specified objects are equal.
    /// </summary>
    /// <param name="x">The first object to compare.</param>
    /// <param name="y">The second object to compare.</param>
    /// <returns>True if the specified objects are equal; otherwise, false.
    /// </returns>
    public bool Equals(ConnectedDevice x, ConnectedDevice y)
    {
      // Equality is by MAC address only; type, version and module address are ignored. MacAddress
      // must be non-null on x.
      return x.MacAddress.Equals(y.MacAddress);
    }

    /// <summary>
    /// Returns a hash code for the specified object.
    /// </summary>
    /// <param name="obj">The <see cref="T:System.Object"/> for which a hash code is to be returned.</param><exception cref="T:System.ArgumentNullException">The type of <paramref name="obj"/> is a reference type and <paramref name="obj"/> is null.</exception>
    /// <returns>A hash code for the specified object.</returns>
    public int GetHashCode(ConnectedDevice obj)
    {
      // This must stay consistent with Equals, so devices with the same MAC share a bucket.
      // MacAddress must be non-null.
      return obj.MacAddress.GetHashCode();
    }
  }
}
