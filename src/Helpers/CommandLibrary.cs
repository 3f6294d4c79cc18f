using System;
using System.Collections.Generic;
using MultiSportFirmwareReprogrammer.ExtensionMethods;

namespace MultiSportFirmwareReprogrammer.Helpers
{
  /// <summary>
  /// Generates well known commands.
  /// </summary>
  public static class CommandLibrary
  {
    /// <summary>
    /// Gets the firmware version request.
    /// </summary>
    /// <param name="isTimingController">if set to <c>true</c> [is timing controller].</param>
    /// <param name="timeoutHandler">The timeout handler.</param>
    /// <param name="timeoutInterval">The timeout interval.</param>
    /// <returns></returns>
    public static TransmittedMessage Get_RequestFirmwareVersion(bool isTimingController,
                                                                EventHandler timeoutHandler, int timeoutInterval = 500)
    {
      // Byte 2 (0xC1) equals the byte ByteTranslator maps to FirmwareVersion. The placeholder at
      // index 1 must stay so the indexed write below is in range.
      var ret = new TransmittedMessage(new List<byte>()
                                            {
                                              0x01, 0x00, 0xC1
                                            }, false, timeoutInterval);
      // Byte 1 is 0x03 when addressing the timing controller and 0x01 otherwise. The Tc commands
      // below fix it at 0x03.
      ret.Data[1] = (byte) (isTimingController ? 0x03 : 0x01);
      // Adding a null handler is a no-op, so timeoutHandler may be null.
      ret.ExternalTimeoutHandler += timeoutHandler;
      return ret;
    }

    /// <summary>
    /// Gets the send update notification.
    /// </summary>
    /// <param name="isTimingController">if set to <c>true</c> [is timing controller].</param>
    /// <param name="slotId">The slot id.</param>
    /// <param name="lengthMsb">The length MSB.</param>
    /// <param name="lengthLsb">The length LSB.</param>
    /// <param name="timeoutHandler">The timeout handler.</param>
    /// <param name="timeoutInterval">The timeout interval.</param>
    /// <returns></returns>
    public static TransmittedMessage Get_SendUpdateNotification(bool isTimingController, byte slotId, byte lengthMsb,
                                                                byte lengthLsb, EventHandler timeoutHandler, int timeoutInterval = 500)
    {
      // No resend on timeout; only the external handler is told. Indexes 3 to 5 are placeholders
      // overwritten below.
      var ret = new TransmittedMessage(new List<byte>()
                                            {
                                              0x01,
                                              0x00,
                                              0x10,
                                              0x00,
                                              0x00,
                                              0x00
                                            }, false, timeoutInterval);

      ret.Data[1] = (byte) (isTimingController ? 0x03 : 0x01);
      ret.Data[3] = slotId;
      // The 16-bit length is split high byte first. For example, 300 is sent as 0x01, 0x2C.
      ret.Data[4] = lengthMsb;
      ret.Data[5] = lengthLsb;
      ret.ExternalTimeoutHandler += timeoutHandler;
      return ret;
    }

    /// <summary>
    /// Gets the send requested packet.
    /// </summary>
    /// <param name="isTimingController">if set to <c>true</c> [is timing controller].</param>
    /// <param name="slotId">The slot id.</param>
    /// <param name="packetMsb">The packet MSB.</param>
    /// <param name="packetLsb">The packet LSB.</param>
    /// <param name="packetData">The packet data.</param>
    /// <param name="timeoutHandler">The timeout handler.</param>
    /// <param name="timeoutInterval">The timeout interval.</param>
    /// <returns></returns>
    public static TransmittedMessage Get_SendRequestedPacket(bool isTimingController, byte slotId, byte packetMsb,
                                                             byte packetLsb, IEnumerable<byte> packetData, EventHandler timeoutHandler, int timeoutInterval = 50)
    {
      // Packets resend on timeout and default to a 50 ms timeout, unlike the 500 ms default of the
      // other commands.
      var ret = new TransmittedMessage(new List<byte>()
                                            {
                                              0x01,
                                              0x00,
                                              0x12,
                                              0x00,
                                              0x00,
                                              0x00
                                            }, true, timeoutInterval);

      ret.Data[1] = (byte) (isTimingController ? 0x03 : 0x01);
      ret.Data[3] = slotId;
      ret.Data[4] = packetMsb;
      ret.Data[5] = packetLsb;
      // Payload follows the 6-byte header, so 64 payload bytes make Data 70 long and the
      // FramedData length byte 68.
      ret.Data.AddRange(packetData);
      ret.ExternalTimeoutHandler += timeoutHandler;
      return ret;
    }

    /// <summary>
    /// Gets the tc set adc measurement mode.
    /// </summary>
    /// <param name="enableMode">if set to <c>true</c> [enable mode].</param>
    /// <param name="timeoutHandler">The timeout handler.</param>
    /// <param name="timeoutInterval">The timeout interval.</param>
    /// <returns></returns>
    public static TransmittedMessage Get_TcSetAdcMeasurementMode(bool enableMode, EventHandler timeoutHandler, int timeoutInterval = 500)
    {
      // Index 3 stays 0x00 to disable the mode and becomes 0x01 to enable it.
      var ret = new TransmittedMessage(new List<byte>()
                                            {
                                              0x01,
                                              0x03,
                                              0xB7,
                                              0x00
                                            }, true, timeoutInterval);
      if (enableMode)
        ret.Data[3] = 0x01;
      ret.ExternalTimeoutHandler += timeoutHandler;
      return ret;

    }

    /// <summary>
    /// Gets the tc set state.
    /// </summary>
    /// <param name="stateMsb">The state MSB.</param>
    /// <param name="stateLsb">The state LSB.</param>
    /// <param name="timeoutHandler">The timeout handler.</param>
    /// <param name="timeoutInterval">The timeout interval.</param>
    /// <returns></returns>
    public static TransmittedMessage Get_TcSetState(byte stateMsb, byte stateLsb, EventHandler timeoutHandler, int timeoutInterval = 500)
    {
      // Index 3 (0xFA) is fixed. Only indexes 4 and 5 carry the state, high byte first.
      var ret = new TransmittedMessage(new List<byte>()
                                            {
                                              0x01,
                                              0x03,
                                              0xEF,
                                              0xFA,
                                              0x00,
                                              0x00
                                            }, true, timeoutInterval);
      ret.Data[4] = stateMsb;
      ret.Data[5] = stateLsb;
      ret.ExternalTimeoutHandler += timeoutHandler;
      return ret;
    }

    /// <summary>
    /// Gets the tc request mode.
    /// </summary>
    /// <param name="timeoutHandler">The timeout handler.</param>
    /// <param name="timeoutInterval">The timeout interval.</param>
    /// <returns></returns>
    public static TransmittedMessage Get_TcRequestMode(EventHandler timeoutHandler, int timeoutInterval = 500)
    {
      // This command has no parameters. The three bytes are the whole payload.
      var ret = new TransmittedMessage(new List<byte>()
                                            {
                                              0x01,
                                              0x03,
                                              0xC7
                                            }, true, timeoutInterval);
      ret.ExternalTimeoutHandler += timeoutHandler;
      return ret;
    }
  }
}
