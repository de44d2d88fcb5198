using Core.Domain.Settings;

namespace Core.Application.Abstractions;

public interface ICoreSettingsStore
{
    /// <summary>The saved settings with their secrets opened.</summary>
    Task<CoreSettings> GetCoreAsync(CancellationToken cancellationToken);

    /// <summary>The saved settings with the Gestores server read from its conexao.xml.</summary>
    Task<CoreSettings> GetAsync(CancellationToken cancellationToken);

    Task<CoreSettings> SaveAsync(CoreSettings settings, CancellationToken cancellationToken);
}

public interface ISefazGtinCertificateStore
{
    Task<SefazGtinCertificateStatus> GetStatusAsync(CancellationToken cancellationToken);

    Task<SefazGtinCertificateStatus> SaveAsync(
        string fileName,
        byte[] certificateBytes,
        string password,
        CancellationToken cancellationToken);

    Task RemoveAsync(CancellationToken cancellationToken);
}
