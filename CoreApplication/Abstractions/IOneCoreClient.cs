namespace Core.Application.Abstractions;

/// <summary>Talks to Garrobex One; the One sign-in issue adds its members.</summary>
public interface IOneCoreClient
{
}
