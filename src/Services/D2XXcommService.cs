using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using LanviTia.FtdiWrapper;
using MultiSportFirmwareReprogrammer.ExtensionMethods;
using MultiSportFirmwareReprogrammer.Events;
using MultiSportFirmwareReprogrammer.Helpers;
using MultiSportFirmwareReprogrammer.Interfaces;
using MultiSportFirmwareReprogrammer.Models;
using Microsoft.Practices.Prism.Events;
using Microsoft.Practices.Prism.Logging;

namespace MultiSportFirmwareReprogrammer.Services
{
  // This will represent the FTDI device.
  public class D2XXcommService : ID2XXcommService
  {
    private readonly IEventAggregator _eventAggregator;
    private readonly ILoggerFacade _logger;
    private readonly object _frameLocker = new object();
    /// <summary>
    /// Indexed by frame id. Slot 0 is never used. Slots 1-15 hold a copy of each sent message until
    /// its ACK or timeout frees it.
    /// </summary>
    private readonly TransmittedMessage[] _frames = new TransmittedMessage[16];
    private readonly Stopwatch _stopwatch = new Stopwatch();
    /// <summary>
    /// Each message is written at most this many times: the first send plus two resends.
    /// </summary>
    private readonly int _totalSendCountMax = 3;
    /// <summary>
    /// The next frame id to try, cycling through 1-15.
    /// </summary>
    private byte _frameId = 1;

    private ushort _deviceId;
    private byte _expectedLength;
    private byte _incomingFrameId;
    private byte _deviceIdLsb;
    private byte _deviceIdMsb;
    private byte _receivedChecksum;
    private FtdiDeviceWrapper _ftdiDevice;
    private bool _isFirstSetup = true;
    private bool _isTimingController;
    private bool _inPacket;
    private IS19Parser _parser;
    /// <summary>
    /// Counts header bytes 0-5 outside a packet. Inside a packet it keeps counting up to length +
    /// 6.
    /// </summary>
    private long _receivedCount;
    private string _serialNumber;
    private List<byte> _tempData;

    public D2XXcommService(ILoggerFacade logger, IEventAggregator eventAggregator)
    {
      _logger = logger;
      _eventAggregator = eventAggregator;

      _ftdiDevice = new FtdiDeviceWrapper();
      _ftdiDevice.ReadEvent += FtdiDeviceOnReadEvent;
    }

    #region -- ICommService implementation --
    public ConnectedDevice ConnectedDevice { get; set; }

    public CommType CommType
    {
      get { return CommType.D2XX; }
    }

    public string SerialNumber
    {
      get { return _serialNumber; }
    }

    public void SetupFtdiDevice(string serialNumber)
    {
      if (string.IsNullOrWhiteSpace(serialNumber))
        throw new ArgumentException("Argument is null or empty.", "serialNumber");

      // Any open handle is closed first, so setup can be repeated for a different serial number.
      if (_ftdiDevice.IsInitialized())
      {
        _ftdiDevice.GetSerialNumber();
        _ftdiDevice.CloseDevice();
      }

      // A serial number ending in 'D' marks a timing controller. That device runs at 115200 baud
      // and gets its own command variants and upload path; other devices run at 230400.
      _isTimingController = serialNumber.LastOrDefault() == 'D';
      _ftdiDevice.OpenDevice(serialNumber);
      _ftdiDevice.SetBaudRate((uint)(_isTimingController ? 115200 : 230400));
      _ftdiDevice.SetDataCharacteristicsToDefaults();
      _ftdiDevice.SetFlowControlToNone();
      _ftdiDevice.SetLatency(2);
      _ftdiDevice.SetTimeouts(250, 0);
      // Started only after configuration. Incoming bytes arrive through FtdiDeviceOnReadEvent on
      // this read thread.
      _ftdiDevice.StartReadThread();
      _serialNumber = serialNumber;
      _isFirstSetup = false;
    }

    public void Shutdown()
    {
      if (_ftdiDevice.IsInitialized())
      {
        _ftdiDevice.GetSerialNumber();
        _ftdiDevice.CloseDevice();
      }
    }

    public void EnterDirectRadioMode()
    {
      throw new NotSupportedException();
    }

    public void ExitDirectRadioMode()
    {
      throw new NotSupportedException();
    }

    public void RequestProductId()
    {
      RequestFirmwareVersion();
    }

    public void GetSubDevices()
    {
    }

    public void UploadFirmware(IS19Parser parser)
    {
      _parser = parser;
      // Set before this upload reads PacketCount or calls GetPacket.
      _parser.PacketSize = 64;

      #region ...Reset Frames...
      _stopwatch.Restart();

      // Every pending frame and its timer are cleared, so a late timeout or ACK from an earlier
      // upload finds nothing to resend.
      lock (_frameLocker)
      {
        for (var i = 1; i < 16; i++)
        {
          _frames[i]?.StopTimeoutTimer();
          _frames[i] = null;
        }
      }
      #endregion

      // for timer controlls, we first need to ensure proper states are in place. If we need to interact 
      // with device first, we do it in 2 steps: 1) make initial interaction or 2) process response to init
      // interaction and then send next command from within the 2nd step.
      if (_isTimingController)
      {
        // A timing controller first goes through the mode and state checks. ProcessResponse sends
        // the update notification once mode 1 and state 250 are confirmed.
        TC_RequestMode();
        return;
      }

      // The packet count is sent MSB first, e.g. 300 (0x012C) becomes 0x01 and 0x2C. Anything
      // above 65535 loses its upper bits.
      var numOfPacketsMsb = (byte)((_parser.PacketCount & 0xFF00) >> 8);
      var numOfPacketsLsb = (byte)(_parser.PacketCount & 0xFF);
      SendUpdateNotification(numOfPacketsMsb, numOfPacketsLsb);
    }

    public void UploadFirmware(IS19Parser parser, ConnectedDevice subDevice)
    {
    }

    public void Dispose()
    {
      Dispose(disposing: true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Returns a frame id from 1 to 15, or -1 when all 15 slots still hold unacknowledged messages.
    /// </summary>
    private int AssignMessageToFrame(TransmittedMessage message)
    {
      const int startFrame = 1;
      const int endFrame = 15;

      if (message == null)
        return -1;

      lock (_frameLocker)
      {
        // The destination board will throw away a frame if its the same as the frame in 
        // the previous command or ACK it sent out. The assignable frames are 1-15, so
        // we start at frame 1 and increment by one with each packet.
        for (var i = startFrame; i < (endFrame + 1); i++)
        {
          // get next frame; don't re-assign till last frame was used
          var frame = _frameId++;
          // 16 wraps back to 1, so frame id 0 is never handed out.
          if (_frameId == 16)
            _frameId = 1;

          if (_frames[frame] == null)
          {
            // OnMessageTimedOut expects the frame id given to the timer here as its sender.
            _frames[frame] = message.Copy();
            _frames[frame].StartTimeoutTimer(frame);

            return frame;
          }
        }
      }

      return -1;
    }

    public void Dispose(bool disposing)
    {
      // Only an explicit Dispose cleans up the device. The finalizer path does nothing.
      if (disposing && _ftdiDevice != null)
      {
        try
        {
          // Shutdown errors are swallowed so that the close below is still attempted.
          Shutdown();
          System.Threading.Thread.Sleep(50);
        }
        catch { }

        try
        {
          _ftdiDevice.CloseDevice();
        }
        catch { }

        _ftdiDevice = null;
      }
    }

    private List<byte> EncryptedData(List<byte> data)
    {
      var output = new List<byte>();

      // use the length and checksum bytes from the original frame to encrypt the rest of the frame
      var myXor = (byte)((data[2] > 127) ? data[2] * data[1] : data[2] ^ data[1]);

      // The six header bytes go out unencoded, and ProcessByte decodes only what follows them. An
      // ACK has no payload, so it is sent unencoded.
      output.AddRange(data.Take(6));
      output.AddRange(data.Skip(6).Take(data.Count - 6).Select(b => (byte)(b ^ myXor)));

      return output;
    }

    ~D2XXcommService()
    {
      Dispose(disposing: false);
    }

    private TransmittedMessage FreeMessageFrame(int frame)
    {
      // Returns null for ids outside 1-15 and for empty slots. A duplicate ACK or a late timeout
      // for a frame already freed therefore does nothing.
      if (!frame.IsInRange(1, 15))
        return null;

      // memory barrier for multi-threading to make sure we don't get null
      lock (_frameLocker)
      {
        // retrieve message at frame
        var message = _frames[frame];

        _frames[frame] = null;  // set frame to null
        return message;
      }
    }

    private void FtdiDeviceOnReadEvent(object sender, ReadEventArgs e)
    {
      foreach (var data in e.Data)
      {
        ProcessByte(data);
      }
    }

    private void OnMessageTimedOut(object sender, EventArgs e)
    {
      if (sender == null)
        return;

      try
      {
        // The sender must be the boxed frame id. Any other sender raises InvalidCastException and
        // is ignored.
        var frame = (int)sender;

        // Format some debug info
        string.Format("Outgoing message @ frame id {0} timed out.", frame);

        // Grab it and stop it's running timeout timer
        var message = FreeMessageFrame(frame);

        if (message != null)
        {
          message.StopTimeoutTimer();

          // we want to resend the timed out command automatically if it asks us to
          // and if it's not an ack command.
          if (message.AttemptResendOnTimeout)
          {
            // SendMessage assigns a new frame id and counts the attempt, so resends stop at
            // _totalSendCountMax.
            SendMessage(message);
          }
        }
      }
      // handle timeouts of ACK commands 
      catch (InvalidCastException) { }
      catch (Exception) { }
    }

    private void ProcessAckMessage(ReceivedMessage message, TimeSpan receivedAt)
    {
      if (message == null)
        return;

      // retrieve the message that the ack is referring to
      var sentMessage = FreeMessageFrame(message.FrameId);

      // something went wrong with the ack message. Disregard message
      if (sentMessage == null)
        return;

      // stop the retry command from running
      sentMessage.StopTimeoutTimer();

      // Resend when bad frame param error is received or bad checksum
      if (message.MessageStatus != ReceivedMessageStatus.Good)
      {
        // Any status other than Good resends the message on a new frame, within the same send
        // limit.
        SendMessage(sentMessage);
      }
    }

    /// <summary>
    /// Parses packets byte by byte: 0xFF, length, checksum, frame id, device id MSB, device id LSB,
    /// then length encoded payload bytes.
    /// </summary>
    private void ProcessByte(byte incomingByte)
    {
      // Receiving bytes in our "receive byte stream"
      if (_inPacket)
      {
        // Receiving packet data began immediately after Frame Param.
        _tempData.Add(incomingByte);
        _receivedCount++;

        // Our current receivedCount tells us the number of bytes read including 
        // the received bytes, we break out of this loop, and perform the checksum
        // verification.
        if (_receivedCount == _expectedLength + 6)
        {
          _inPacket = false;
          _receivedCount = 0;

          // Decode packet data
          var myXor = (byte)((_receivedChecksum > 127) ? _receivedChecksum * _expectedLength : _receivedChecksum ^ _expectedLength);
          var plainData = _tempData.Select(b => (byte)(b ^ myXor)).ToList();

          // calculate the checksum using decoded packet data
          var checksum = (byte)(_expectedLength + _incomingFrameId + _deviceIdLsb + _deviceIdMsb + plainData.Sum(b => b));

          if (_receivedChecksum == checksum)
          {
            // the message should only be processed if it's destined for this host
            // (perhaps we didn't set a filter on the Ftdi Driver)
            if (LegalDevices.AllLegalDevices.Contains(_deviceId))
            {
              // Good message, send out ack.
              SendAck(_incomingFrameId, _deviceId, ReceivedMessageStatus.Good);

              //at this point we will have the packet param(s) + data bytes but no checksum/frame param/length bytes
              ProcessReceivedMessage(new ReceivedMessage(plainData, new List<byte>(), _deviceId, _incomingFrameId, 0), _stopwatch.Elapsed);
            }
            else
            {
              // Non-good messages will send out a Bad Frame Param ack.
              // If used the board would otherwise re-send the message.
              SendAck(_incomingFrameId, _deviceId, ReceivedMessageStatus.BadDestination);
            }
          }
          else
          {
            // Non-good messages will send out a Bad Frame Param ack.
            // If used the board would otherwise re-send the message.
            SendAck(_incomingFrameId, _deviceId, ReceivedMessageStatus.BadChecksum);
          }
        }
      }
      else
      {
        switch (_receivedCount)
        {
          case 0:
              // Bytes other than 0xFF between packets are dropped until a start byte lines the
              // stream up again.
              if (incomingByte == 0xff)
              {
                _receivedCount = 1;
              }
              break;
          case 1:
              _expectedLength = incomingByte;
              _receivedCount++;
              break;
          case 2:
              _receivedChecksum = incomingByte;
              _receivedCount++;
              break;
          case 3:
              _incomingFrameId = incomingByte;
              _receivedCount++;
              break;
          case 4:
              _deviceIdMsb = incomingByte;
              _receivedCount++;
              break;
          case 5:
              _deviceIdLsb = incomingByte;
              _deviceId = (ushort)((_deviceIdMsb << 8) + _deviceIdLsb);
              _receivedCount++;
              _tempData = new List<byte>(_expectedLength);
              
              // A length of zero marks an ACK, which has no payload and no encoding.
              if (_expectedLength > 0)
              {
                _inPacket = true;
              }
              else //ACK messages
              {
                _receivedCount = 0;
                _inPacket = false;

                // in case of ack commands, don't xor or check
                var checksum = (byte)(_incomingFrameId + _deviceIdLsb + _deviceIdMsb);

                if (_receivedChecksum == checksum)
                {
                  // the message should only be processed if it's destined for this host
                  // (perhaps we didn't set a filter on the Ftdi Driver)
                  if (LegalDevices.AllLegalDevices.Contains(_deviceId))
                  {
                    try
                    {
                      // A received ACK is never acknowledged back.
                      ProcessReceivedMessage(new ReceivedMessage(new List<byte>(), new List<byte>(), _deviceId, _incomingFrameId, 0), _stopwatch.Elapsed);
                    }
                    catch(Exception)
                    {
                    }
                  }
                  else
                  {
                    // If used the board would otherwise re-send the message.
                    SendAck(_incomingFrameId, _deviceId, ReceivedMessageStatus.BadDestination);
                  }
                }
                else
                {
                  // If used the board would otherwise re-send the message.
                  SendAck(_incomingFrameId, _deviceId, ReceivedMessageStatus.BadChecksum);
                }
              }
            break;
        }
      }
    }

    private void ProcessReceivedMessage(ReceivedMessage message, TimeSpan receivedAt)
    {
      // Process any incoming messages
      if (message == null)
        return;

      // Test specifically for CmdAck.
      if (message.Data == null || !message.Data.Any())
      {
        ProcessAckMessage(message, receivedAt);
        return;
      }

      // Some response is being received from board.
      ProcessResponse(message, receivedAt);
    }

    private void ProcessResponse(ReceivedMessage message, TimeSpan receivedAt)
    {
      // use the descriptors in the table to classify this response
      var responseType = message.GetResponseType();
      var dataArray = message.Data.ToArray();

      // take appropriate action
      switch (responseType)
      {
        case ResponseType.PacketRequest:
          // The requested packet number is in bytes 2 and 3, MSB first.
          SendRequestedPacket(dataArray[2], dataArray[3]);
          break;
        case ResponseType.UpdateFinishedNotification:
          _eventAggregator.GetEvent<UploadCompleteEvent>().Publish(
            new Tuple<byte, bool, byte>(dataArray[1], dataArray[2] == 0, dataArray[2]));
          break;
        case ResponseType.FirmwareVersion:
          var version = new Version(dataArray[1], dataArray[2], dataArray[3], dataArray[4]);
          var type = _isTimingController ? DeviceType.Gen7TimerTC : DeviceType.Gen7TimerPort;

          ConnectedDevice = new ConnectedDevice {Version = version, CommService = this, DeviceType = type};
          _eventAggregator.GetEvent<ProductIdReceivedEvent>().Publish(ConnectedDevice);
          break;
        case ResponseType.AdcMeasurementSetResponse:
          if (_isTimingController)
            TC_RequestMode();
          break;
        case ResponseType.GetModeAndStateResponse:
          if (!_isTimingController)
          {
            break;
          }

          // Initial mode check
          if (dataArray[1] != 1)
          {
            // turn state BACK on
            TC_SetADCmeasurementMode(false);
            break;
          }

          // Initial state check
          if (dataArray[2] != 250)
          {
            // Force state to the firmware download state
            TC_SetState(10, 188);
            break;
          }

          var modeNumOfPacketsMsb = (byte)((_parser.PacketCount & 0xFF00) >> 8);
          var modeNumOfPacketsLsb = (byte)(_parser.PacketCount & 0xFF);
          SendUpdateNotification(modeNumOfPacketsMsb, modeNumOfPacketsLsb);

          break;
        case ResponseType.BadModeOrState:
          break;
        case ResponseType.FirmwareUpdateStateResponse:
          if (!_isTimingController)
          {
            break;
          }

          // Initial mode check
          if (dataArray[1] != 1)
          {
            // turn state BACK on
            TC_SetADCmeasurementMode(false);
            break;
          }

          // Initial state check
          if (dataArray[2] != 250)
          {
            // Force state to the firmware download state
            TC_SetState(10, 188);
            break;
          }

          var stateNumOfPacketsMsb = (byte)((_parser.PacketCount & 0xFF00) >> 8);
          var stateNumOfPacketsLsb = (byte)(_parser.PacketCount & 0xFF);
          SendUpdateNotification(stateNumOfPacketsMsb, stateNumOfPacketsLsb);

          break;
        case ResponseType.UpdateStateResponse:
          break;
          
      }
    }

    private void RequestFirmwareVersion()
    {
      var commandTimedOut = 500; //ms

      var command = CommandLibrary.Get_RequestFirmwareVersion(_isTimingController, OnMessageTimedOut, timeoutInterval: commandTimedOut);

      if (command == null)
        return;

      SendMessage(command);
    }

    private void SendAck(byte frameId, ushort deviceId, ReceivedMessageStatus status)
    {
      // ACKs are sent only for frame ids 1-15. BadDestination ACKs go even to unknown devices;
      // other statuses go only to legal devices.
      if (!frameId.IsInRange<byte>(1, 15))
        return;

      if (status != ReceivedMessageStatus.BadDestination && !LegalDevices.AllLegalDevices.Contains(deviceId))
        return;

      // translate our status to a byte before failing.
      var ackByte = ByteTranslator.AckTypeToByte(status);

      // there was no valid status mapping - abort
      if (ackByte == 0)
        return;

      // Write data length, xor, and control (ack message frame) params in order to begin packet definition.
      var data = new List<byte>(6) {0xff, 0, 0};

      // OR ACK-TYPE specific bits (the last two bits of the frame param byte)
      data.Add((byte)(frameId | ackByte));
      // place the device Id into the packet
      data.Add((byte)((deviceId & 0xFF00) >> 8));
      data.Add((byte)(deviceId & 0xFF));
      // finish checksum

      data[2] = (byte)data.Skip(1).Sum(b => b);

      try
      {
        //encrypt
        var encryptedData = EncryptedData(data).ToArray();

        //send the encrypted packet
        _ftdiDevice.Write(encryptedData);
      }
      catch (Exception)
      {
      }
    }

    internal void SendMessage(TransmittedMessage message, bool isAck = false)
    {
      //no command to send, abort
      if (message == null)
        return;

      // Format some debug info
      var debugStr = message.ToString();

      // give up once the message was sent the maximum number of times
      if (message.TimesSent == _totalSendCountMax)
        return;

      try
      {
        message.TimesSent++;

        var data = message.FramedData;

        // Setup a message frame to assign this message to - host only policy.
        var frameId = AssignMessageToFrame(message);

        if (frameId == -1)
          throw new Exception("Could not assign message to a frame!");


        debugStr = string.Format("(fid: {0}) {1}", frameId, debugStr);
        // assign message to frame and rewrite checksum
        data[3] = (byte) frameId;
        // The checksum has to be recomputed after the frame id changes and before encoding,
        // because the encoding key depends on it.
        data[2] = (byte) data.Skip(1).Take(data.Count - 1).Sum(b => b);

        // We've got the packet now, encrypt it
        var dataToSend = EncryptedData(data).ToArray();

        // finally, send that baby!
        _ftdiDevice.Write(dataToSend);
      }
      catch (Exception ex)
      {
        _logger.Log(string.Format("{0}: {1}", debugStr, ex.Message), Microsoft.Practices.Prism.Logging.Category.Exception, Priority.None);
      }
    }

    #region helper functions
    /// <summary>
    /// Convert list to a string.
    /// </summary>
    public static string ToHexString(IList<byte> list)
    {
      var hexKeys = new StringBuilder();

      foreach (var entry in list)
        hexKeys.AppendFormat("0x{0:X2} ", entry);

      return hexKeys.ToString().Trim();
    }
    #endregion

    private void SendRequestedPacket(byte packetMsb, byte packetLsb)
    {
      // what n are we are going to start sending messages at?
      var currentN = (packetMsb << 8) | packetLsb;
      Console.WriteLine(currentN);

      var data = _parser.GetPacket(currentN);
      var commandTimedOut= 50;  //ms
      var command = CommandLibrary.Get_SendRequestedPacket(_isTimingController, 0, packetMsb, packetLsb, data, OnMessageTimedOut, timeoutInterval: commandTimedOut);

      if (command == null)
        return;

      // once we know what the next frame is we send it
      SendMessage(command);

      // Progress counts packets as 1-based, so sending packet 0 reports 1 of PacketCount.
      _eventAggregator.GetEvent<UploadProgressEvent>().Publish(new UploadProgress(currentN + 1, _parser.PacketCount));
    }

    private void SendUpdateNotification(byte lengthMsb, byte lengthLsb)
    {
      var commandTimedOut = 500; //ms

      var command = CommandLibrary.Get_SendUpdateNotification(_isTimingController, 0, lengthMsb, lengthLsb, OnMessageTimedOut, timeoutInterval: commandTimedOut);

      if (command == null)
        return;

      SendMessage(command);
    }

    private void TC_RequestMode()
    {
      var commandTimedOut = 500; //ms

      // ConnectedDevice must already be set by a firmware version response. Only a Gen7TimerTC
      // gets these commands.
      if (ConnectedDevice.DeviceType != DeviceType.Gen7TimerTC)
        return;

      var command = CommandLibrary.Get_TcRequestMode(OnMessageTimedOut, timeoutInterval: commandTimedOut);

      if (command == null)
        return;

      SendMessage(command);
    }

    private void TC_SetADCmeasurementMode(bool setToOn)
    {
      var commandTimedOut = 500; //ms

      if (ConnectedDevice.DeviceType != DeviceType.Gen7TimerTC)
        return;

      var command = CommandLibrary.Get_TcSetAdcMeasurementMode(setToOn, OnMessageTimedOut, timeoutInterval: commandTimedOut);

      if (command == null)
        return;

      SendMessage(command);
    }

    private void TC_SetState(byte stateMsb, byte stateLsb)
    {
      var commandTimedOut = 500; //ms

      if (ConnectedDevice.DeviceType != DeviceType.Gen7TimerTC)
        return;

      var command = CommandLibrary.Get_TcSetState(stateMsb, stateLsb, OnMessageTimedOut, timeoutInterval: commandTimedOut);

      if (command == null)
        return;

      SendMessage(command);
    }
    #endregion
  }
}
