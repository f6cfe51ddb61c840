/*
 * Describes a connectable, disposable device that raises an event when it recognizes a card.
 */
using System;

namespace AlraTix.Hardware.Drivers
{
    public interface ICardReaderController : IConnectableDevice, IDisposable
    {
        event EventHandler<CardReadArgs> CardRecognized;
    }
}
