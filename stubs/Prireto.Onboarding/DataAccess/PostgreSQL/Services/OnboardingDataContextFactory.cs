// Stand-in for the maker's library Prireto.Onboarding (not served by any registry): creates the onboarding data context.
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Prireto.Common.DataAccess.PostgreSQL;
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

    private readonly string _connectionString;

    public OnboardingDataContextFactory(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("Onboarding")!;
    }

    public OnboardingDataContext Create()
    {
        EmbeddedSchemaScript.EnsureApplied(_connectionString, typeof(OnboardingDataContextFactory).Assembly, SchemaResourceName, AdvisoryLockKey);
        return new OnboardingDataContext(new DbContextOptionsBuilder<OnboardingDataContext>().UseNpgsql(_connectionString).Options);
    }
}
