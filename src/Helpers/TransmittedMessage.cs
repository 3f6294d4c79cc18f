using System;
using System.Collections.Generic;
using System.Timers;
using MultiSportFirmwareReprogrammer.ExtensionMethods;

namespace MultiSportFirmwareReprogrammer.Helpers
{
  /// <summary>
  /// Message to Transmit to the devices.
  /// </summary>
  [Serializable]
  public class TransmittedMessage
  {
    /// <summary>
    /// The timer used to track message timeouts.
    /// </summary>
    private readonly Timer _timeoutTimer;
    /// <summary>
    /// Should we attempt to resend this message if we timeout?
    /// </summary>
    public readonly bool AttemptResendOnTimeout;

    /// <summary>
    /// The current frame id of this message.
    /// </summary>
    private int _frameId = -1;
    /// <summary>
    /// We've sent this message x times.
    /// </summary>
    public int TimesSent = 1;

    /// <summary>
    /// Initializes a new instance of the <see cref="TransmittedMessage"/> class.
    /// </summary>
    /// <param name="data">The data.</param>
    /// <param name="attemptResendOnTimeout">if set to <c>true</c> [attempt resend on timeout].</param>
    /// <param name="timeoutInterval">The timeout interval.</param>
    /// <exception cref="System.ArgumentNullException">data</exception>
    public TransmittedMessage(List<byte> data, bool attemptResendOnTimeout, int timeoutInterval)
    {
      if (data == null)
        throw new ArgumentNullException("data");
      AttemptResendOnTimeout = attemptResendOnTimeout;
      // AutoReset is false, so each Start gives at most one Elapsed. The interval must be positive
      // or Timer throws ArgumentException.
      _timeoutTimer = new Timer(timeoutInterval) { AutoReset = false };
      _timeoutTimer.Elapsed += OnTimeoutTimerElapsed;
      Data = new List<byte>(data);
    }

    /// <summary>
    /// Gets the data.
    /// </summary>
    /// <value>The data.</value>
    public List<byte> Data { get; set; }

    /// <summary>
    /// Occurs when we have a timeout and would like to notify someone.
    /// </summary>
    public event EventHandler ExternalTimeoutHandler;

    /// <summary>
    /// This is the actual bytes to be sent when we transmit this message.
    /// </summary>
    /// <value>The framed data.</value>
    [System.Xml.Serialization.XmlIgnore]
    public List<byte> FramedData
    {
      get
      {
        if (Data == null)
          return new List<byte>();

        // Header is 0xFF, Data.Count - 2, then two zero bytes. A 3-byte firmware version request
        // frames as FF 01 00 00 01 03 C1. The cast keeps only the low 8 bits.
        var ret = new List<byte>(Data.Count + 4)
        {
          0xFF, (byte) (Data.Count - 2), 0x00, 0x00
        };
        ret.AddRange(Data);
        return ret;
      }
    }

    /// <summary>
    /// Starts the timeout timer with the given frame id.
    /// </summary>
    /// <param name="frameId">The frame id.</param>
    public void StartTimeoutTimer(int frameId)
    {
      // Frame ids must be 1 to 15, the range that fits the low nibble SplitFrameId extracts. Other
      // values leave the timer stopped.
      if (frameId.IsInRange(1, 15))
      {
        // While a frame id is held, further starts are ignored until StopTimeoutTimer resets it to
        // -1.
        if (_frameId == -1)
        {
          _frameId = frameId;
          _timeoutTimer.Start();
        }
      }
    }

    /// <summary>
    /// Stops the timeout timer.
    /// </summary>
    public void StopTimeoutTimer()
    {
      _timeoutTimer.Stop();
      _frameId = -1;
    }

    /// <summary>
    /// Called when we timeout and have an external handler for alerting.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the event data.</param>
    private void OnTimeoutTimerElapsed(object sender, EventArgs e)
    {
      // The handler receives the boxed frame id as sender. It runs on a thread-pool thread, not
      // the UI thread, and is skipped when StopTimeoutTimer has already released the frame.
      var frameId = _frameId;
      if (frameId != -1 && ExternalTimeoutHandler != null)
        ExternalTimeoutHandler(frameId, e);
    }

    /// <summary>
    /// Initializes another object with the same values as this object.
    /// </summary>
    /// <returns></returns>
    public TransmittedMessage Copy()
    {
      // The copy gets a fresh, stopped timer with no frame id. It keeps the same subscribers and
      // the send count.
      var ret = new TransmittedMessage(Data, AttemptResendOnTimeout, (int)_timeoutTimer.Interval);
      if (ExternalTimeoutHandler != null)
        ret.ExternalTimeoutHandler += ExternalTimeoutHandler;
      ret.TimesSent = TimesSent;
      return ret;
    }

    /// <summary>
    /// Returns a <see cref="System.String" /> that represents this instance.
    /// </summary>
    /// <returns>
    /// A <see cref="System.String" /> that represents this instance.
    /// </returns>
    public override string ToString()
    {
      return Data.Format();
    }
  }
}
