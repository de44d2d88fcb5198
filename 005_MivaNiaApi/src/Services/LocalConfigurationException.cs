namespace MivaNia.Api.Services;

/// <summary>
/// The saved settings could not be read or decrypted safely (support database, JSON or key ring).
/// </summary>
public sealed class LocalConfigurationException()
    : Exception("Nao foi possivel acessar as configuracoes salvas com seguranca.");
