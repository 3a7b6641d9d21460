/*
 * Reads barcode scans from a serial port and republishes each one as a string on a single stream.
 * The constructor subscribes to the configured port if one is set, and UpdateScannerSubscription
 * later swaps that subscription for another port. Connect builds an observable that opens the port
 * on subscribe, splits incoming characters into lines at CR or LF, and closes the port when the
 * subscription is disposed. _serialPort tracks the port held by the live subscription. TestScanner
 * and IsPortAvailable probe a port, and reuse the live subscription when it already holds that
 * port. Dispose ends the subscription and completes the stream.
 */
using System;
using System.IO.Ports;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using Plugin.Sdk.Extensions;
using Serilog;
using ZallaTix.Sdk.Interfaces;
using ZallaTix.Sdk.Models;

namespace ZallaTix.Sdk.Services;

public class DeviceService : IDeviceService, IDisposable
{
    private readonly Serilog.ILogger _logger;
    /// <summary>
    /// All scans from the current subscription pass through this subject, so ScanReceived
    /// subscribers are unaffected when _scannerSubscription is replaced.
    /// </summary>
    private readonly Subject<string> _scanReceived = new();
    private IDisposable? _scannerSubscription;
    /// <summary>
    /// Set only after Open succeeds inside Connect. That subscription's disposal clears it only if
    /// it still refers to the same instance.
    /// </summary>
    private SerialPort? _serialPort;

    public DeviceService(Func<YPayConfiguration> configurationFactory, ILogger logger)
    {
        _logger = logger;
        var configuration = configurationFactory();
        if (!string.IsNullOrEmpty(configuration.SerialPortName))
        {
            // A failure to open reaches OnError and is logged there, so construction does not
            // throw.
            UpdateScannerSubscription(configuration.SerialPortName);
        }
    }

    public IObservable<string> ScanReceived => _scanReceived.AsObservable();

    /// <summary>
    /// Null when no port is held or the held port has closed.
    /// </summary>
    public string? ConnectedScannerPort => _serialPort?.IsOpen == true ? _serialPort.PortName : null;

    /// <summary>
    /// Получение списка сom портов
    /// </summary>
    public  System.Collections.Generic.IReadOnlyList<string> GetAccessComPorts()
    {
        try
        {
            return SerialPort.GetPortNames();
        }
        catch (Exception ex)
        {
            _logger.WithoutSentry().Error(ex, "Ошибка при получении списка COM портов");
            // If the port names cannot be read, the error is logged and callers get an empty list.
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Проверяет, подходит ли сканер для данного COM-порта
    /// </summary>
    public  string? TestScanner(
        string portName,
        TimeSpan scanWaitingDuration,
        int bps = 115200,
        Parity parity = Parity.None,
        int dataBits = 8,
        StopBits stopBits = StopBits.One)
    {
        try
        {
            // A zero or negative wait returns null without touching any port.
            if (scanWaitingDuration <= TimeSpan.Zero)
            {
                return null;
            }
            
            // When the live subscription already holds this port, the method waits for its next
            // scan. Timeout makes Wait throw TimeoutException if nothing arrives in time, and the
            // outer catch turns that into null.
            if (_serialPort?.IsOpen == true && _serialPort.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase))
            {
                return ScanReceived
                    .Timeout(scanWaitingDuration)
                    .FirstOrDefaultAsync()
                    .Wait();
            }
            
            using var serialPort = new SerialPort(portName, bps, parity, dataBits, stopBits);
            var scanReceived = new TaskCompletionSource<string>();
            var buffer = new StringBuilder();
            var bufferLock = new object();
            // Collects characters until the first CR or LF that ends a non-empty line, then
            // completes the task with that line. Leading line breaks are skipped, so "\r\nABC\r\n"
            // gives "ABC".
            SerialDataReceivedEventHandler dataReceivedHandler = (_, _) =>
            {
                try
                {
                    var data = serialPort.ReadExisting();
                    lock (bufferLock)
                    {
                        foreach (var ch in data)
                        {
                            if (ch is '\n' or '\r')
                            {
                                if (buffer.Length <= 0)
                                {
                                    continue;
                                }

                                scanReceived.TrySetResult(buffer.ToString());
                                return;
                            }

                            buffer.Append(ch);
                        }
                    }
                }
                catch (Exception)
                {
                    // A read failure completes the task with null instead of faulting it, so the
                    // Wait below returns true with a null result.
                    scanReceived.TrySetResult(null);
                }
            };

            serialPort.DataReceived += dataReceivedHandler;
            try
            {
                serialPort.Open();
                // Blocks the caller for up to scanWaitingDuration. If no line completes in that
                // time, the result is null.
                return scanReceived.Task.Wait(scanWaitingDuration)
                    ? scanReceived.Task.Result
                    : null;
            }
            finally
            {
                // The handler is detached on every exit, including when Open throws, before the
                // using statement disposes the port.
                serialPort.DataReceived -= dataReceivedHandler;
            }
        }
        catch (Exception e)
        {
            _logger.WithoutSentry().Warning(e, "Ошибка проверки сканера на порту [{port}]", portName);
            return null;
        }
    }

    public void UpdateScannerSubscription(
        string portName,
        int bps = 115200,
        Parity parity = Parity.None,
        int dataBits = 8,
        StopBits stopBits = StopBits.One)
    {
        // The same port already open keeps the existing subscription. bps, parity, data bits and
        // stop bits are not compared.
        if (_serialPort?.IsOpen == true && _serialPort.PortName.Equals(portName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        
        // The old subscription is disposed first, which closes its port before Connect opens the
        // new one.
        _scannerSubscription?.Dispose();
        // Subscribing runs Connect's setup at once on this thread, so the port is opened here.
        _scannerSubscription = Connect(portName, bps, parity, dataBits, stopBits)
            .Subscribe(OnScan, OnError);
    }

    private void OnError(Exception ex)
    {
        _logger.Error(ex, "[{service}] Scanner subscription error",nameof(DeviceService));
    }

    private void OnScan(string obj)
    {
        _scanReceived.OnNext(obj);
    }

    private IObservable<string> Connect(
        string portName,
        int bps = 115200,
        Parity parity = Parity.None,
        int dataBits = 8,
        StopBits stopBits = StopBits.One)
    {
        // Each subscription creates and opens its own SerialPort. Nothing is opened until
        // Subscribe is called.
        return Observable.Create<string>(observer =>
        {
            var serialPort = new SerialPort(portName, bps, parity, dataBits, stopBits);
            var buffer = new StringBuilder();
            var bufferLock = new object();

            // Splits on CR and LF and drops empty segments, so "A\r\nB\r" yields "A" then "B".
            // Text after the last break stays in the buffer for the next event.
            SerialDataReceivedEventHandler dataReceivedHandler = (_, _) =>
            {
                try
                {
                    var data = serialPort.ReadExisting();
                    var completedScans = new System.Collections.Generic.List<string>();
                    lock (bufferLock)
                    {
                        foreach (var ch in data)
                        {
                            if (ch switch
                            {
                                '\n'=>true,
                                '\r'=>true,
                                _=>false
                            })
                            {
                                if (buffer.Length > 0)
                                {
                                    completedScans.Add(buffer.ToString());
                                    buffer.Clear();
                                }
                            }
                            else
                            {
                                buffer.Append(ch);
                            }
                        }
                    }

                    // Scans are emitted after the lock is released, so subscriber code never runs
                    // while holding it.
                    foreach (var scan in completedScans)
                    {
                        _logger.Information("[{service}] Read scan: {data}", nameof(DeviceService), scan);
                        observer.OnNext(scan);
                    }
                }
                catch (Exception e)
                {
                    _logger.Error(e, "[{service}] Read data error: {error}", nameof(DeviceService), e.Message);
                    // A read error ends this subscription with the error, which OnError logs. No
                    // new subscription is started here.
                    observer.OnError(e);
                }
            };

            serialPort.DataReceived += dataReceivedHandler;
            try
            {
                serialPort.Open();
                // Recorded only after a successful Open, so ConnectedScannerPort never reports a
                // port that failed to open.
                _serialPort = serialPort;
                _logger.Information("[{service}] Connect to [{port}] port is success", nameof(DeviceService),
                    portName);
            }
            catch (Exception e)
            {
                serialPort.DataReceived -= dataReceivedHandler;
                serialPort.Dispose();
                _logger.Error(e, "[{service}] Connect to [{port}] port is error", nameof(DeviceService), portName);
                observer.OnError(e);
                // Nothing is left to release after a failed open, so an empty disposable is
                // returned.
                return Disposable.Empty;
            }

            return Disposable.Create(() =>
            {
                serialPort.DataReceived -= dataReceivedHandler;
                if (serialPort.IsOpen)
                {
                    serialPort.Close();
                    _logger.Information("[{service}] Close [{port}] port", nameof(DeviceService), portName);
                }

                serialPort.Dispose();
                // Clears the field only if no newer subscription has already replaced it.
                if (ReferenceEquals(_serialPort, serialPort))
                {
                    _serialPort = null;
                }
            });
        });
    }

    /// <summary>
    /// Проверяет,доступен ли порт
    /// </summary>
    /// <param name="portName">Наименование порта</param>
    /// <param name="bps">Скорость передачи данных (115200, 9600 и т.д.)</param>
    public bool IsPortAvailable(string portName, int bps = 115200)
    {
        try
        {
            // A port already held open by the live subscription counts as available without being
            // reopened.
            if (!string.IsNullOrEmpty(_serialPort?.PortName) &&
                _serialPort.PortName.Equals(portName, StringComparison.InvariantCultureIgnoreCase) &&
                _serialPort.IsOpen)
            {
                return true;
            }

            // Otherwise the port is opened and closed once with the given speed. Any exception is
            // logged and gives false.
            using var serialPort = new SerialPort(portName, bps);
            serialPort.Open();
            serialPort.Close();
            return true;
        }
        catch (Exception e)
        {
            _logger.WithoutSentry().Warning(e, "Не удалось открыть подключение к порту - [{0}]", portName);
            return false;
        }
    }

    public void Dispose()
    {
        // Disposing the subscription closes the port. The stream is then completed, so
        // ScanReceived subscribers receive OnCompleted before the subject is disposed.
        _scannerSubscription?.Dispose();
        _scanReceived.OnCompleted();
        _scanReceived.Dispose();
    }
}
