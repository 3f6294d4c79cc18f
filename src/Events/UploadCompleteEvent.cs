/*
 * Prism pub-sub event whose payload is a byte, bool, byte tuple.
 */
using System;
using Microsoft.Practices.Prism.Events;

namespace MultiSportFirmwareReprogrammer.Events
{
  public class UploadCompleteEvent : CompositePresentationEvent<Tuple<byte, bool, byte>>
  {

  }
}
