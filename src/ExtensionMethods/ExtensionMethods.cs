using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MultiSportFirmwareReprogrammer.Helpers;

namespace MultiSportFirmwareReprogrammer.ExtensionMethods
{
  /// <summary>
  /// Encompasses the various extensions.
  /// </summary>
  public static class ExtensionMethods
  {

    /// <summary>
    /// .Net 4.0 doesn't support running tasks by default.
    /// This gives us back that functionality.
    /// </summary>
    /// <param name="factory">The factory.</param>
    /// <param name="action">The action.</param>
    /// <returns></returns>
    public static Task Run(this TaskFactory factory, Action action)
    {
      // Passing TaskScheduler.Default keeps the action on the thread pool even when called from a
      // task running on another scheduler.
      return factory.StartNew(action, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default);
    }

    /// <summary>
    /// Formats a list of bytes into a space deliminated string of the form 
    /// 0x01 0x02 0x03 0x04 0x05 0x06 0x07 0x08 0x09
    /// </summary>
    /// <param name="data">
    /// The data.
    /// </param>
    /// <returns>
    /// The formatted string.
    /// </returns>
    public static string Format(this byte[] data)
    {
      if (data == null || data.Length == 0)
        return "";
      // This is only an initial capacity. Each byte takes five characters, and the builder grows
      // as needed.
      var sb = new StringBuilder(data.Length * 3);
      foreach (var item in data)
      {
        sb.AppendFormat("0x{0:X2} ", item);
      }

      // Removes the trailing space, so {0x01, 0xAB} gives "0x01 0xAB".
      return sb.ToString().TrimEnd();
    }

    ///<summary>
    /// Formats a list of bytes into a space deliminated string of the form 
    /// 0x01 0x02 0x03 0x04 0x05 0x06 0x07 0x08 0x09
    ///</summary>
    ///<param name="data">The data.</param>
    ///<returns>The formatted string.</returns>
    public static string Format(this IList<byte> data)
    {
      // ToArray throws on a null list, so only the array overload accepts null.
      return Format(data.ToArray());
    }

    /// <summary>
    ///   Determines whether the specified <see cref="IList{T}" /> is null or empty.
    /// </summary>
    /// <param name="list"> The list. </param>
    /// <returns>
    ///   <c>true</c> if null or empty; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsNullOrEmpty(this IList<byte> list)
    {
      return (list == null || !list.Any());
    }


    /// <summary>
    /// Determines whether the specified number is in range.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="number">The number.</param>
    /// <param name="min">The min.</param>
    /// <param name="max">The max.</param>
    /// <returns>
    ///   <c>true</c> if the specified number is in range; otherwise, <c>false</c>.
    /// </returns>
    public static bool IsInRange<T>(this T number, T min, T max) where T : struct, IComparable, IComparable<T>
    {
      // Both bounds are inclusive, so 1.IsInRange(1, 15) and 15.IsInRange(1, 15) are true.
      return min.CompareTo(number) <= 0 && number.CompareTo(max) <= 0;
    }

    /// <summary>
    /// Gets a user friendly display message for the message status.
    /// </summary>
    /// <param name="status">The message status.</param>
    /// <returns>A user friendly display message.</returns>
    public static string AsString(this ReceivedMessageStatus status)
    {
      switch (status)
      {
        case ReceivedMessageStatus.Good:
          return "Good";
        case ReceivedMessageStatus.Timeout:
          return "Timeout";
        case ReceivedMessageStatus.BadChecksum:
          return "Bad Checksum";
        case ReceivedMessageStatus.BadDestination:
          return "Bad Destination";
      }
      // Any status without a case, including None, falls through to this text.
      return "Invalid Status";
    }


    /// <summary>
    /// Gets a user friendly display message for the response type.
    /// </summary>
    /// <param name="status">The response type.</param>
    /// <returns>A user friendly display message.</returns>
    public static string AsString(this ResponseType status)
    {
      switch (status)
      {
        case ResponseType.AdcMeasurementSetResponse:
          return "Adc Mode Set Response";
        case ResponseType.BadModeOrState:
          return "Bad Mode or State";
        case ResponseType.FirmwareVersion:
          return "Firmware Version Response";
        case ResponseType.GetModeAndStateResponse:
          return "Get Mode and State Response";
        case ResponseType.PacketRequest:
          return "Packet Request";
        case ResponseType.UnknownOrInvalid:
          return "Unknown or Invalid";
        case ResponseType.UpdateFinishedNotification:
          return "Update Finished Notification";
        case ResponseType.UpdateStateResponse:
          return "Update State Response";
      }
      // Response types without a case, such as FirmwareUpdateStateResponse, fall through to this
      // text.
      return "Invalid Status";
    }


    /// <summary>
    /// Gets the response type of a <see cref="ReceivedMessage"/>.
    /// </summary>
    /// <param name="message">The message.</param>
    /// <returns>The response type related to the message.</returns>
    public static ResponseType GetResponseType(this ReceivedMessage message)
    {
      if (message == null)
      {
        throw new ArgumentNullException("message");
      }

      // An acknowledgement has no data and no response type. Callers must check Data before
      // calling this.
      if (message.Data == null || !message.Data.Any())
      {
        throw new ArgumentException("ACK message provided.", "message");
      }
      return ByteTranslator.ByteToResponseType(message.Data[0]);
    }

    /// <summary>
    /// Splits the message status and response data from the value of a frame id.
    /// </summary>
    /// <param name="frameId">The frame id.</param>
    /// <param name="ackType">Type of the message status.</param>
    /// <param name="actualFrame">The actual frame id.</param>
    public static void SplitFrameId(this byte frameId, out ReceivedMessageStatus ackType, out byte actualFrame)
    {
      // For example, 0x17 gives ack 0x10 (Good) and frame 7. An unmapped high nibble gives None.
      ackType = ByteTranslator.ByteToAckType((byte)(frameId & 0xF0));
      actualFrame = (byte)(frameId & 0x0F);
    }


  }
}
