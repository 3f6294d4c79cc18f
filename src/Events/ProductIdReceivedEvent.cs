/*
 * Prism pub-sub event whose subscribers receive a ConnectedDevice payload.
 */
using MultiSportFirmwareReprogrammer.Models;
using Microsoft.Practices.Prism.Events;

namespace MultiSportFirmwareReprogrammer.Events
{
  public class ProductIdReceivedEvent : CompositePresentationEvent<ConnectedDevice>
  {
  }
}
