/*
 * Prism pub-sub event carrying current and total packet counts.
 */
using MultiSportFirmwareReprogrammer.Models;
using Microsoft.Practices.Prism.Events;

namespace MultiSportFirmwareReprogrammer.Events
{
  public class UploadProgressEvent : CompositePresentationEvent<UploadProgress> { }
}
