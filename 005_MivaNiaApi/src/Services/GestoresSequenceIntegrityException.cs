/*
 * Wraps a failure to read, fix or reserve a Gestores sequence in one exception. Its message names
 * the table, the branch and a reason chosen from the underlying cause. The original cause stays
 * attached as the inner exception.
 */
using Npgsql;

namespace MivaNia.Api.Services;

public sealed class GestoresSequenceIntegrityException : InvalidOperationException
{
    public GestoresSequenceIntegrityException(string table, int branch, Exception cause)
        : base(BuildMessage(table, branch, cause), cause)
    {
    }

    private static string BuildMessage(string table, int branch, Exception cause)
    {
        // Arms are tried top to bottom and the first match wins. The PostgreSQL SQLSTATE codes
        // mean insufficient privilege (42501), undefined table or column (42P01, 42703), unique
        // violation (23505) and numeric out of range (22003). Other InvalidOperationException
        // causes are matched by ordinal message prefix; any other cause falls to the generic
        // reason.
        var reason = cause switch
        {
            PostgresException { SqlState: "42501" } =>
                "O usuario do banco nao tem permissao para consultar ou corrigir a sequencia.",
            PostgresException { SqlState: "42P01" or "42703" } =>
                "A tabela ou uma coluna necessaria nao existe na estrutura do Gestores.",
            PostgresException { SqlState: "23505" } =>
                "O codigo reservado ja existe; a sequencia precisa ser conferida.",
            PostgresException { SqlState: "22003" } or OverflowException =>
                "A sequencia atingiu o limite de codigos suportado.",
            InvalidCastException =>
                "O valor da sequencia esta vazio ou em um formato invalido.",
            InvalidOperationException when cause.Message.StartsWith(
                "Nao existe linha em seg_tabela",
                StringComparison.Ordinal) => "Nao existe uma linha de seg_tabela para esta tabela e filial.",
            InvalidOperationException when cause.Message.StartsWith(
                "Foram encontradas sequencias concorrentes",
                StringComparison.Ordinal) => "Existe mais de uma sequencia correspondente; nao e seguro escolher automaticamente.",
            InvalidOperationException and { Message: var message }
                when message.StartsWith("Sequencia esgotada", StringComparison.Ordinal) =>
                "A sequencia atingiu o limite de codigos suportado.",
            _ => "O motor nao conseguiu consultar, corrigir ou reservar a sequencia com seguranca."
        };

        // For table "produto" and branch 2, the message is the fixed header line, then "Tabela:
        // produto", "Filial: 2", the Motivo line, and finally the fixed advice line.
        return
            "sequencia está corrompida, verifique a tabela\n" +
            $"Tabela: {table}\nFilial: {branch}\nMotivo: {reason}\n" +
            "Verifique a linha correspondente em seg_tabela e os codigos existentes na tabela indicada.";
    }
}
