using System;
using System.Collections.Generic;
using System.Linq;
using MultiSportFirmwareReprogrammer.ExtensionMethods;

namespace MultiSportFirmwareReprogrammer.Helpers
{
  /// <summary>
  /// A Message received from the timing system.
  /// </summary>
  public class ReceivedMessage
  {
    #region Constructors and Destructors

    /// <summary>
    /// Initializes a new instance of the <see cref="ReceivedMessage"/> class.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="rawData">The raw data.</param>
    /// <param name="deviceId">The device id.</param>
    /// <param name="frameId">The frame id.</param>
    /// <param name="slotId">The slot id.</param>
    /// <exception cref="System.ArgumentNullException">
    /// data
    /// or
    /// rawData
    /// </exception>
    public ReceivedMessage(List<byte> data, List<byte> rawData, ushort deviceId, byte frameId, byte slotId)
    {
      if (data == null)
        throw new ArgumentNullException("data");

      if (rawData == null)
        throw new ArgumentNullException("rawData");

      // Both lists are copied, so the caller may reuse or clear its buffers after construction.
      Data = new List<byte>(data);
      RawData = new List<byte>(rawData);
      DeviceId = deviceId;
      ReceivedMessageStatus status;
      byte frame;
      // The high nibble of the frame id byte is the ack status and the low nibble is the frame.
      // For example, 0x23 gives BadChecksum and frame 3.
      frameId.SplitFrameId(out status, out frame);
      MessageStatus = status;
      FrameId = frame;
      SlotId = slotId;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ReceivedMessage"/> class.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="rawData">The raw data.</param>
    /// <param name="deviceId">The device id.</param>
    /// <param name="frameId">The frame id.</param>
    /// <param name="messageStatus">The message status.</param>
    /// <param name="slotId">The slot id.</param>
    private ReceivedMessage(List<byte> data, List<byte> rawData, ushort deviceId, byte frameId, ReceivedMessageStatus messageStatus, byte slotId)
    {
      // This takes the already split status and frame. Re-splitting FrameId, which holds only the
      // low nibble, would turn the status into None.
      Data = new List<byte>(data);
      RawData = new List<byte>(rawData);
      DeviceId = deviceId;
      FrameId = frameId;
      MessageStatus = messageStatus;
      SlotId = slotId;
    }
    #endregion

    #region Public Properties

    /// <summary>
    ///   Gets the data.
    /// </summary>
    /// <value> The data. </value>
    public List<byte> Data { get; set; }

    /// <summary>
    /// Gets or sets the raw data.
    /// </summary>
    /// <value>The raw data.</value>
    public List<byte> RawData { get; set; }

    /// <summary>
    ///   Gets the device id.
    /// </summary>
    /// <value> The device id. </value>
    public ushort DeviceId { get; set; }

    /// <summary>
    ///   Gets the frame id.
    /// </summary>
    /// <value> The frame id. </value>
    public byte FrameId { get; set; }

    /// <summary>
    ///   Gets the slot id.
    /// </summary>
    /// <value> The slot id. </value>
    public byte SlotId { get; set; }

    /// <summary>
    /// Gets or sets the message status.
    /// </summary>
    /// <value>The message status.</value>
    public ReceivedMessageStatus MessageStatus { get; set; }


    /// <summary>
    /// Gets or sets the time at which this message was received for sorting.
    /// </summary>
    /// <value>The sort time.</value>
    public TimeSpan SortTime { get; set; }
    #endregion

    #region Public Methods and Operators
    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      // A message with no data is an acknowledgement, so only its status and frame id are shown.
      if (!Data.Any())
        return string.Format("(ACK - {0}) (fid: {1})", MessageStatus.AsString(), FrameId);

      return string.Format("(fid: {0}) {1}", FrameId, Data.Format());
    }

    /// <summary>
    /// Creates a copy of this object.
    /// </summary>
    /// <returns></returns>
    public ReceivedMessage Copy()
    {
      // Lists are copied again by the private constructor, so the copy shares no list with this
      // instance.
      return new ReceivedMessage(Data, RawData, DeviceId, FrameId, MessageStatus, SlotId);
    }
    #endregion
  }
}
