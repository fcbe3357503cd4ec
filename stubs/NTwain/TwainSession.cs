// Stand-in do pacote NTwain, do TWAIN Data Source Manager e dos seus scanners, só com os membros
// que TwainScannerService chama. As origens são os arquivos .bmp da pasta indicada pela variável de
// ambiente NTWAIN_STANDIN_SOURCES, uma origem por arquivo, com o nome do arquivo sem extensão; a
// digitalização de uma origem transfere esse arquivo como imagem nativa. Sem a variável ou a pasta,
// abrir a sessão lança DllNotFoundException, como numa máquina sem o gerenciador TWAIN.
using NTwain.Data;

namespace NTwain;

public sealed class TwainSession
{
    public const string SourcesVariable = "NTWAIN_STANDIN_SOURCES";

    private string _folder;

    public TwainSession(TWIdentity appId)
    {
    }

    public SynchronizationContext SynchronizationContext { get; set; }

    public DataSource CurrentSource { get; private set; }

    public event EventHandler<TransferReadyEventArgs> TransferReady;
    public event EventHandler<DataTransferredEventArgs> DataTransferred;
    public event EventHandler<TransferErrorEventArgs> TransferError;
    public event EventHandler SourceDisabled;

    public ReturnCode Open()
    {
        var folder = Environment.GetEnvironmentVariable(SourcesVariable);
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
        {
            throw new DllNotFoundException("twaindsm.dll");
        }

        _folder = folder;
        return ReturnCode.Success;
    }

    public ReturnCode Close()
    {
        _folder = null;
        return ReturnCode.Success;
    }

    public IEnumerable<DataSource> GetSources() =>
        _folder is null
            ? Enumerable.Empty<DataSource>()
            : Directory.GetFiles(_folder, "*.bmp").OrderBy(f => f, StringComparer.Ordinal).Select(f => new DataSource(this, f)).ToList();

    public ReturnCode OpenSource(string sourceName)
    {
        var source = GetSources().FirstOrDefault(s => s.Name == sourceName);
        if (source is null || source.Open() != ReturnCode.Success)
        {
            return ReturnCode.Failure;
        }

        CurrentSource = source;
        return ReturnCode.Success;
    }

    /// <summary>As mensagens do stand-in chegam pelo SynchronizationContext, nunca pela fila do Windows.</summary>
    public bool IsTwainMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam) => false;

    internal void StartTransfer(DataSource source)
    {
        var context = SynchronizationContext ?? new SynchronizationContext();
        context.Post(_ =>
        {
            var ready = new TransferReadyEventArgs();
            TransferReady?.Invoke(this, ready);
            if (!ready.CancelCurrent)
            {
                byte[] data;
                try
                {
                    data = File.ReadAllBytes(source.FilePath);
                }
                catch (Exception ex)
                {
                    TransferError?.Invoke(this, new TransferErrorEventArgs(ex));
                    return;
                }

                DataTransferred?.Invoke(this, new DataTransferredEventArgs(data));
            }

            SourceDisabled?.Invoke(this, EventArgs.Empty);
        }, null);
    }
}

public sealed class DataSource
{
    private readonly TwainSession _session;

    internal DataSource(TwainSession session, string filePath)
    {
        _session = session;
        FilePath = filePath;
        Name = Path.GetFileNameWithoutExtension(filePath);
    }

    public string Name { get; }

    internal string FilePath { get; }

    public Capabilities Capabilities { get; } = new();

    public ReturnCode Open() => File.Exists(FilePath) ? ReturnCode.Success : ReturnCode.Failure;

    public ReturnCode Close() => ReturnCode.Success;

    public ReturnCode Enable(SourceEnableMode mode, bool modal, IntPtr windowHandle)
    {
        _session.StartTransfer(this);
        return ReturnCode.Success;
    }
}

public sealed class Capabilities
{
    public Capability<TWFix32> ICapXResolution { get; } = new();
    public Capability<TWFix32> ICapYResolution { get; } = new();
    public Capability<PixelType> ICapPixelType { get; } = new();
    public Capability<BoolType> CapFeederEnabled { get; } = new();
    public Capability<BoolType> CapDuplexEnabled { get; } = new();
}

/// <summary>Toda capability é suportada e guarda o valor definido.</summary>
public sealed class Capability<T>
{
    public bool IsSupported => true;

    public T Value { get; private set; }

    public ReturnCode SetValue(T value)
    {
        Value = value;
        return ReturnCode.Success;
    }
}

public sealed class TransferReadyEventArgs : EventArgs
{
    public bool CancelCurrent { get; set; }
}

public sealed class DataTransferredEventArgs : EventArgs
{
    private readonly byte[] _data;

    internal DataTransferredEventArgs(byte[] data) => _data = data;

    public Stream GetNativeImageStream() => new MemoryStream(_data, false);
}

public sealed class TransferErrorEventArgs : EventArgs
{
    internal TransferErrorEventArgs(Exception exception) => Exception = exception;

    public Exception Exception { get; }
}
