/*
 * Prism pub-sub event whose subscribers receive a byte array payload.
 */
using Microsoft.Practices.Prism.Events;

namespace MultiSportFirmwareReprogrammer.Events
{
    public class IncomingByteZeroedEvent : CompositePresentationEvent<byte[]>
    {
    }
}
