// Stand-in do pacote NTwain (namespace NTwain.Data): só os tipos que TwainScannerService usa.
namespace NTwain.Data;

public enum ReturnCode { Success, Failure, CheckStatus }

public enum DataGroups { Control = 1, Image = 2 }

public enum PixelType { BlackWhite, Gray, RGB }

public enum BoolType { False, True }

public enum SourceEnableMode { NoUI, ShowUI }

/// <summary>Número de ponto fixo do TWAIN; aqui guarda apenas o valor.</summary>
public struct TWFix32
{
    private readonly float _value;

    private TWFix32(float value) => _value = value;

    public static implicit operator TWFix32(float value) => new(value);
}

/// <summary>Identidade da aplicação perante o gerenciador TWAIN.</summary>
public sealed class TWIdentity
{
    public static TWIdentity Create(DataGroups supportedGroups, Version version, string manufacturer, string productFamily, string productName, string productDescription) =>
        new();
}
