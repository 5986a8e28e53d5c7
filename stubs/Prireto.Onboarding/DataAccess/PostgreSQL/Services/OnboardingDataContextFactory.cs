// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): creates the onboarding data context.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Prireto.Onboarding.DataAccess.PostgreSQL.Interfaces;

namespace Prireto.Onboarding.DataAccess.PostgreSQL.Services;

/// <summary>
/// Creates a new OnboardingDataContext per call on the connection string <c>ConnectionStrings:Onboarding</c>. The first
/// context created for a connection string applies Schema/onboarding.sql (embedded) first, in one transaction under an
/// advisory lock, so two processes starting at once apply it one after the other.
/// </summary>
public class OnboardingDataContextFactory : IOnboardingDataContextFactory
{
    private const long AdvisoryLockKey = 0x4F4E424F415244; // "ONBOARD"
    private const string SchemaResourceName = "Prireto.Onboarding.onboarding.sql";

    private static readonly HashSet<string> AppliedConnectionStrings = [];
    private static readonly object SchemaLock = new();

    private readonly string _connectionString;

    public OnboardingDataContextFactory(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("Onboarding")!;
    }

    public OnboardingDataContext Create()
    {
        EnsureSchema();
        return new OnboardingDataContext(new DbContextOptionsBuilder<OnboardingDataContext>().UseNpgsql(_connectionString).Options);
    }

    private void EnsureSchema()
    {
        lock (SchemaLock)
        {
            if (AppliedConnectionStrings.Contains(_connectionString))
            {
                return;
            }

            using var stream = typeof(OnboardingDataContextFactory).Assembly.GetManifestResourceStream(SchemaResourceName)!;
            using var reader = new StreamReader(stream);
            using var connection = new NpgsqlConnection(_connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var command = new NpgsqlCommand(
                $"SELECT pg_advisory_xact_lock({AdvisoryLockKey});\n{reader.ReadToEnd()}", connection, transaction);
            command.ExecuteNonQuery();
            transaction.Commit();
            AppliedConnectionStrings.Add(_connectionString);
        }
    }
}
