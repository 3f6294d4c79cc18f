/*
 * Prism pub-sub event whose subscribers receive a string payload.
 */
using Microsoft.Practices.Prism.Events;

namespace MultiSportFirmwareReprogrammer.Events
{
  internal class ConnectedDeviceOpenedEvent : CompositePresentationEvent<string>
  {
  }
}
