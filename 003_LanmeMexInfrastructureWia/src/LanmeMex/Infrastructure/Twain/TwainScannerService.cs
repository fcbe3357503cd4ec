/*
 * Scans documents through the TWAIN Data Source Manager and lists its sources. Discovery opens a
 * short-lived session on a pooled STA thread and builds one entry per source it can inspect. A
 * scan runs on its own STA thread that owns a hidden form, a Windows Forms synchronization context
 * and a message loop, so the session's events are raised on that thread. The handlers there record
 * the image bytes or a failure, and an idempotent cleanup closes the source and session and stops
 * the loop. The task is completed only after the loop returns.
 */
using System.Threading;
using System.Windows.Forms;
using LanmeMex.Application.Interfaces;
using LanmeMex.Domain.Enums;
using LanmeMex.Domain.Models;
using NTwain;
using NTwain.Data;
using TwainDataSource = NTwain.DataSource;

namespace LanmeMex.Infrastructure.Twain;

public sealed class TwainScannerService : ITwainScanner
{
    private readonly ILoggerService _logger;

    public TwainScannerService(ILoggerService logger)
    {
        _logger = logger;
    }

    public Task<IReadOnlyList<ScannerInfo>> DiscoverAsync(CancellationToken cancellationToken = default)
    {
        return StaThreadRunner.RunAsync<IReadOnlyList<ScannerInfo>>(() =>
        {
            var scanners = new List<ScannerInfo>();
            var session = CreateSession();
            ReturnCode rc;

            try
            {
                // A missing DSM library surfaces as DllNotFoundException at open time, and this is
                // reported as an empty list rather than an error.
                rc = session.Open();
            }
            catch (DllNotFoundException)
            {
                _logger.Info("TWAIN DSM (twaindsm.dll) não está instalado; nenhuma origem TWAIN será listada.");
                return scanners; // TWAIN Data Source Manager não instalado
            }

            if (rc != ReturnCode.Success)
            {
                _logger.Warn("Não foi possível abrir o TWAIN Data Source Manager (código {0}).", rc);
                return scanners;
            }

            try
            {
                // A source that throws while being inspected is logged and skipped, so one faulty
                // driver does not hide the others; the session is closed in the finally even if
                // enumeration itself throws.
                foreach (var source in session.GetSources())
                {
                    try
                    {
                        scanners.Add(BuildScannerInfo(source));
                    }
                    catch (Exception ex)
                    {
                        _logger.Warn("Falha ao inspecionar origem TWAIN '{0}': {1}", source.Name, ex.Message);
                    }
                }
            }
            finally
            {
                session.Close();
            }

            return scanners;
        }, cancellationToken);
    }

    public Task<ScanPage> ScanAsync(ScannerInfo scanner, ScanSettings settings, CancellationToken cancellationToken = default)
    {
        // RunContinuationsAsynchronously keeps awaiting code from running inline on the scan
        // thread while its message loop is still winding down.
        var completion = new TaskCompletionSource<ScanPage>(TaskCreationOptions.RunContinuationsAsynchronously);

        // A new thread per scan, not the shared runner, because this thread must pump a message
        // loop until the source reports the end of the transfer.
        var thread = new Thread(() => RunScanMessageLoop(scanner, settings, completion, cancellationToken))
        {
            IsBackground = true
        };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();

        return completion.Task;
    }

    private void RunScanMessageLoop(
        ScannerInfo scanner,
        ScanSettings settings,
        TaskCompletionSource<ScanPage> completion,
        CancellationToken cancellationToken)
    {
        // These locals are shared by the event handlers and read after Application.Run returns;
        // all of them are touched on this thread only.
        byte[]? capturedBytes = null;
        Exception? failure = null;
        bool completed = false;

        using var form = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized };
        // Reading Handle forces the window to be created; the handle is the parent passed to
        // Enable, so the form must outlive the loop.
        var hwnd = form.Handle;

        // Must be set before the session is created so the next line can hand this context to it
        // and its events are posted to this thread.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

        var session = CreateSession();
        session.SynchronizationContext = SynchronizationContext.Current;
        // The filter gives the session a look at every message of this thread's loop; TWAIN
        // sources signal transfer and close requests through window messages.
        var filter = new TwainMessageFilter(session);
        System.Windows.Forms.Application.AddMessageFilter(filter);

        void Cleanup()
        {
            // The completed flag makes repeated calls harmless, as an error, a disabled source and
            // a cancellation can each trigger it.
            if (completed) return;
            completed = true;
            System.Windows.Forms.Application.RemoveMessageFilter(filter);
            try { session.CurrentSource?.Close(); } catch (Exception ex) { _logger.Warn("Falha ao fechar a origem TWAIN: {0}", ex.Message); }
            try { session.Close(); } catch (Exception ex) { _logger.Warn("Falha ao fechar a sessão TWAIN: {0}", ex.Message); }
            // ExitThread ends the loop started by Application.Run, which lets the method go on to
            // complete the task.
            System.Windows.Forms.Application.ExitThread();
        }

        // Accepting every pending transfer; a later DataTransferred overwrites capturedBytes, so
        // with several pages the last one is kept.
        session.TransferReady += (_, e) => e.CancelCurrent = false;

        session.DataTransferred += (_, e) =>
        {
            try
            {
                // The native stream is copied into an array because it is disposed when this
                // handler returns.
                using var nativeStream = e.GetNativeImageStream();
                if (nativeStream != null)
                {
                    using var ms = new MemoryStream();
                    nativeStream.CopyTo(ms);
                    capturedBytes = ms.ToArray();
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
        };

        session.TransferError += (_, e) =>
        {
            failure = e.Exception ?? new InvalidOperationException("Falha na transferência de imagem TWAIN.");
            Cleanup();
        };

        // A disabled source is the normal end of a scan, reached after the transfers, so the
        // result is decided from whatever the handlers recorded.
        session.SourceDisabled += (_, _) => Cleanup();

        // The callback is posted to this thread's message loop, as the session's events are, so
        // Cleanup and its ExitThread run on the scan thread and not on the thread that cancels.
        using var _ = cancellationToken.Register(() => session.SynchronizationContext.Post(state =>
        {
            // ??= keeps an earlier transfer error instead of replacing it with the cancellation.
            failure ??= new OperationCanceledException(cancellationToken);
            Cleanup();
        }, null));

        try
        {
            if (session.Open() != ReturnCode.Success)
            {
                throw new InvalidOperationException("Não foi possível abrir o TWAIN Data Source Manager.");
            }

            if (session.OpenSource(scanner.Id) != ReturnCode.Success)
            {
                throw new InvalidOperationException($"Não foi possível abrir o scanner '{scanner.Name}'.");
            }

            var source = session.CurrentSource;
            ConfigureSource(source, settings);

            var rc = source.Enable(SourceEnableMode.NoUI, true, hwnd);

            // CheckStatus means the source accepted the request with some values changed, so the
            // scan still goes ahead.
            switch (rc)
            {
                case ReturnCode.Success:
                case ReturnCode.CheckStatus:
                    break;
                default:
                    throw new InvalidOperationException($"Falha ao habilitar o scanner '{scanner.Name}' (código {rc}).");
            }
        }
        catch (Exception ex)
        {
            // Setup failures are completed here and the method returns without entering the loop.
            failure = ex;
            Cleanup();
            completion.TrySetException(failure);
            return;
        }

        System.Windows.Forms.Application.Run();

        // A recorded failure wins even when bytes were captured; no failure and no bytes means the
        // source closed without delivering an image.
        if (failure != null)
        {
            completion.TrySetException(failure);
        }
        else if (capturedBytes != null)
        {
            completion.TrySetResult(new ScanPage { ImageData = capturedBytes, Dpi = settings.Dpi });
        }
        else
        {
            completion.TrySetException(new InvalidOperationException("Nenhuma imagem foi recebida do scanner."));
        }
    }

    /// <summary>
    /// Each capability is set only when the source reports it as supported, so unsupported settings
    /// are silently ignored; for example AdfDuplex sets feeder True and duplex True, Flatbed sets
    /// both False.
    /// </summary>
    private static void ConfigureSource(TwainDataSource source, ScanSettings settings)
    {
        var capabilities = source.Capabilities;

        if (capabilities.ICapXResolution.IsSupported)
        {
            capabilities.ICapXResolution.SetValue((TWFix32)settings.Dpi);
        }

        if (capabilities.ICapYResolution.IsSupported)
        {
            capabilities.ICapYResolution.SetValue((TWFix32)settings.Dpi);
        }

        // Any mode other than Grayscale and BlackAndWhite falls back to RGB.
        var pixelType = settings.ColorMode switch
        {
            ColorMode.Grayscale => PixelType.Gray,
            ColorMode.BlackAndWhite => PixelType.BlackWhite,
            _ => PixelType.RGB
        };

        if (capabilities.ICapPixelType.IsSupported)
        {
            capabilities.ICapPixelType.SetValue(pixelType);
        }

        // "ADF vs Fixo" se materializa em duas capabilities que NTwain expõe em wrappers boolean.
        if (capabilities.CapFeederEnabled.IsSupported)
        {
            var feeder = settings.Source != ScanSource.Flatbed;
            capabilities.CapFeederEnabled.SetValue(feeder ? BoolType.True : BoolType.False);
        }

        if (capabilities.CapDuplexEnabled.IsSupported)
        {
            capabilities.CapDuplexEnabled.SetValue(settings.Source == ScanSource.AdfDuplex ? BoolType.True : BoolType.False);
        }
    }

    private static ScannerInfo BuildScannerInfo(TwainDataSource source)
    {
        var supportsAdf = false;
        var supportsDuplex = false;

        // Open/Close rápido necessário para inspecionar capabilities em origens TWAIN inativas.
        if (source.Open() == ReturnCode.Success)
        {
            try
            {
                var capabilities = source.Capabilities;
                supportsAdf = capabilities.CapFeederEnabled.IsSupported;
                supportsDuplex = capabilities.CapDuplexEnabled.IsSupported;
            }
            finally
            {
                source.Close();
            }
        }

        return new ScannerInfo
        {
            Id = source.Name,
            Name = source.Name,
            InterfaceType = ScannerInterfaceType.Twain,
            SupportsFlatbed = true,
            SupportsAdf = supportsAdf,
            SupportsAdfDuplex = supportsDuplex,
            SupportedResolutions = [75, 100, 150, 200, 300, 600, 1200]
        };
    }

    private static TwainSession CreateSession()
    {
        // The same identity is used for discovery and scanning and declares image data as the
        // group the application handles.
        var appId = TWIdentity.Create(
            DataGroups.Image,
            new Version(1, 0, 0),
            "LanmeMex",
            "LanmeMex",
            "LanmeMex",
            "LanmeMex - software de digitalização");

        return new TwainSession(appId);
    }
}

internal sealed class TwainMessageFilter : IMessageFilter
{
    private readonly TwainSession _session;

    public TwainMessageFilter(TwainSession session)
    {
        _session = session;
    }

    public bool PreFilterMessage(ref Message m)
    {
        // Returning true marks the message as consumed by TWAIN so Windows Forms does not dispatch
        // it further.
        return _session.IsTwainMessage(m.HWnd, m.Msg, m.WParam, m.LParam);
    }
}
