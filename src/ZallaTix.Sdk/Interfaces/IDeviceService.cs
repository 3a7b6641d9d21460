/*
 * Contract for a serial-port scanner: listing and probing ports, switching the active scanner
 * subscription, a test scan with a wait duration, and an observable of scanned strings. Defaults
 * are 115200 bps, no parity, 8 data bits and one stop bit.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;

namespace ZallaTix.Sdk.Interfaces
{
    public interface IDeviceService : IDisposable
    {
        IReadOnlyList<string> GetAccessComPorts();

        bool IsPortAvailable(string portName, int bps = 115200);

        IObservable<string> ScanReceived { get; }

        string ConnectedScannerPort { get; }

        void UpdateScannerSubscription(string portName, int bps = 115200, Parity parity = Parity.None, int dataBits = 8,
                                       StopBits stopBits = StopBits.One);

        string TestScanner(string portName, TimeSpan scanWaitingDuration, int bps = 115200,
                           Parity parity = Parity.None, int dataBits = 8, StopBits stopBits = StopBits.One);
    }
}
