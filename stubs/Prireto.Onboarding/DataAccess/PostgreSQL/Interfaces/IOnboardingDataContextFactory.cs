// Stand-in for the maker's library Prireto.Onboarding (not served by any registry).
namespace Prireto.Onboarding.DataAccess.PostgreSQL.Interfaces;

public interface IOnboardingDataContextFactory
{
}
