namespace Core.Application.Abstractions;

/// <summary>Writes import batch rows into Gestores; the CSV imports issue adds its members.</summary>
public interface IGestoresImportRepository
{
}
