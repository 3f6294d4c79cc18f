using System;
using System.Collections.Generic;
using System.Linq;
using MultiSportFirmwareReprogrammer.ExtensionMethods;
using MultiSportFirmwareReprogrammer.Models;

namespace MultiSportFirmwareReprogrammer.Helpers
{
  /// <summary>
  /// Translates bytes to and from various enum based datatypes.
  /// </summary>
  public class ByteTranslator
  {
    /// <summary>
    /// Holds the mapping of Byte to Response type.
    /// </summary>
    private static List<Tuple<byte, ResponseType>> Responses;

    /// <summary>
    /// Holds the mapping of Byte to Acknowledgement type.
    /// </summary>
    private static List<Tuple<byte, ReceivedMessageStatus>> AckTypes;

    /// <summary>
    /// Initializes static members of the <see cref="ByteTranslator"/> class.
    /// </summary>
    static ByteTranslator()
    {
      // The two tables are separate, so the same byte could appear in both without conflict.
      // Lookups are linear and the first match wins.
      Responses = new List<Tuple<byte, ResponseType>>();
      AckTypes = new List<Tuple<byte, ReceivedMessageStatus>>();

      // Response codes are matched against the first data byte of a received message (see
      // GetResponseType).
      Responses.Add(new Tuple<byte, ResponseType>(0x11, ResponseType.PacketRequest));
      Responses.Add(new Tuple<byte, ResponseType>(0x13, ResponseType.UpdateFinishedNotification));
      Responses.Add(new Tuple<byte, ResponseType>(0xC1, ResponseType.FirmwareVersion));
      Responses.Add(new Tuple<byte, ResponseType>(0xB7, ResponseType.AdcMeasurementSetResponse));
      Responses.Add(new Tuple<byte, ResponseType>(0xD0, ResponseType.UpdateStateResponse));
      Responses.Add(new Tuple<byte, ResponseType>(0xC7, ResponseType.GetModeAndStateResponse));
      Responses.Add(new Tuple<byte, ResponseType>(0xEF, ResponseType.FirmwareUpdateStateResponse));
      // Ack codes use only the high nibble, because SplitFrameId masks the frame id byte with 0xF0
      // before looking them up.
      AckTypes.Add(new Tuple<byte, ReceivedMessageStatus>(0x10, ReceivedMessageStatus.Good));
      AckTypes.Add(new Tuple<byte, ReceivedMessageStatus>(0x20, ReceivedMessageStatus.BadChecksum));
      AckTypes.Add(new Tuple<byte, ReceivedMessageStatus>(0x30, ReceivedMessageStatus.BadDestination));
      AckTypes.Add(new Tuple<byte, ReceivedMessageStatus>(0x40, ReceivedMessageStatus.Timeout));
    }

    /// <summary>
    /// Converts the response type to its corresponding byte.
    /// </summary>
    /// <param name="r">The response type.</param>
    /// <returns></returns>
    public static byte ResponseTypeToByte(ResponseType r)
    {
      var val = Responses.FirstOrDefault(x => x.Item2 == r);
      // 0x00 is in neither table, so a zero result signals an unmapped value.
      if (val == null)
        return 0x0;
      return val.Item1;
    }

    /// <summary>
    /// Converts the byte to its corresponding response type.
    /// </summary>
    /// <param name="b">The byte.</param>
    /// <returns>The Response Type.</returns>
    public static ResponseType ByteToResponseType(byte b)
    {
      var val = Responses.FirstOrDefault(x => x.Item1 == b);

      // Any byte not in the table, including 0x00, maps to UnknownOrInvalid rather than throwing.
      if (val == null)
        return ResponseType.UnknownOrInvalid;
      return val.Item2;
    }

    /// <summary>
    /// Converts the Received message status to its corresponding byte.
    /// </summary>
    /// <param name="r">The message status.</param>
    /// <returns></returns>
    public static byte AckTypeToByte(ReceivedMessageStatus r)
    {
      var val = AckTypes.FirstOrDefault(x => x.Item2 == r);
      if (val == null)
        return 0x0;
      return val.Item1;
    }

    /// <summary>
    /// Converts the byte to its corresponding Received Message Status.
    /// </summary>
    /// <param name="b">The byte.</param>
    /// <returns></returns>
    public static ReceivedMessageStatus ByteToAckType(byte b)
    {
      var val = AckTypes.FirstOrDefault(x => x.Item1 == b);
      // The high-nibble values 0x00 and 0x50 to 0xF0 are unmapped and give None.
      if (val == null)
        return ReceivedMessageStatus.None;
      return val.Item2;
    }
  }
}
