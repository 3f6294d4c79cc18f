namespace MultiSportFirmwareReprogrammer.Models
{
  /// <summary>
  /// Describes the progress of an upload of a firmware updating.
  /// </summary>
  public class UploadProgress
  {
    /// <summary>
    /// Gets the number of the current packet being sent.
    /// </summary>
    /// <value>The current packet.</value>
    public int CurrentPacket { get; private set; }

    /// <summary>
    /// Gets the total number of packets.
    /// </summary>
    /// <value>The total packets.</value>
    public int TotalPackets { get; private set; }

    /// <summary>
    /// Initializes a new instance of the <see cref="UploadProgress"/> class.
    /// </summary>
    /// <param name="currentPacket">The current packet.</param>
    /// <param name="totalPackets">The total packets.</param>
    public UploadProgress(int currentPacket, int totalPackets)
    {
      // The values are stored as given, with no check that currentPacket is at most totalPackets
      // or that totalPackets is non-zero.
      CurrentPacket = currentPacket;
      TotalPackets = totalPackets;
    }
  }
}
